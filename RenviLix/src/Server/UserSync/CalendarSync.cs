/*
 * Keeps federated users' calendar appointments in step with the directory and hands them to
 * presence. ImportCalendars takes the users whose sync is due from a static SortedSyncList. The
 * private ImportCalendar then fetches each user's events through a per-oid delta state,
 * reschedules the user, stores the events through FederationDataAdapter and queues a presence
 * action. A user enters the schedule through AddToSyncList or a successful ImportCalendar, and
 * RemoveUser drops both the schedule entry and the delta state. All state is static and shared by
 * every caller.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Base;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Interfaces;
using Newtonsoft.Json.Linq;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Configuration;
using RenviLix.Server.PresMgrManager;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Server.UserSync.ErrorHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenviLix.Server.UserSync
{
    /// <summary>
    /// Pulls today's and tomorrow's appointments every 3 minutes and passes them to the presence
    /// manager.
    /// </summary>
    public class CalendarSync
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.IpPbxSrvRcw, typeof(CalendarSync));
        /// <summary>
        /// Delta state per oid, whose stored DeltaLink lets the next fetch return only the changes
        /// since the last one; LoadCalendarFromMicrosoft creates and updates entries and RemoveUser
        /// deletes them.
        /// </summary>
        private static Dictionary<string, UserEventsDelta> _queryDeltas = new Dictionary<string, UserEventsDelta>();
        /// <summary>
        /// Schedule of users by last sync time, read by ImportCalendars and written by
        /// ImportCalendar, AddToSyncList and RemoveUser.
        /// </summary>
        private static SortedSyncList _nextSyncList = new SortedSyncList();

        internal static FederationErrorHandler ErrorHandler { get; set; } = new CalendarErrorHandling();
        private static readonly int ImportIntervalInMinutes = 3;

        public static void Reset()
        {
            // Once cleared, each user's next fetch starts without a DeltaLink, and a user is
            // scheduled again only after AddToSyncList or a direct ImportCalendar call.
            _queryDeltas.Clear();
            _nextSyncList.Clear();
        }

        public static void ResetNextSyncList()
        {
            // Passes the 3-minute interval to SpeedUp, the same call ContactSync makes with its
            // own 60-minute interval.
            _nextSyncList.SpeedUp(ImportIntervalInMinutes);
        }

        public static async Task<int> ImportCalendars()
        {
            int count = 0;

            if (!FederatedIdentityImporter.CalendarSyncEnabled)
            {
                ClassTrace.TraceInfo("ImportCalendars", "Calendar Sync is not enabled");
                // With sync turned off, stored appointments are cleared and the error state is
                // reset on every run.
                if (await new FederationDataAdapter().ClearAppointments(ClassTrace))
                {
                    ClassTrace.TraceInfo("ImportCalendars", $"Existing appointments removed");
                }
                ErrorHandler.ResetError();
                return count;
            }

            // Takes at most 1000 due users per run.
            var syncEntries = _nextSyncList.GetNext(ImportIntervalInMinutes, 1000);
            // Each await finishes before the next user starts, so users are fetched one after
            // another, never in parallel.
            foreach (var entry in syncEntries)
            {
                ClassTrace.TraceInfo("ImportCalendars", $"Sync Calendar of user {entry.Oid}/{FederatedIdentityImporter.GetUpn(oid: entry.Oid)} LastSync was: {entry.LastSyncAt}");
                count += await ImportCalendar(entry.Oid, false);
            }

            return count;
        }

        public static void InitAllFederatedPresentityContext(bool calendarSyncEnabled)
        {
            foreach (var velvodexUserId in FederatedIdentityImporter.GetVelvodexUserIds())
            {
               // Sends each linked user an empty appointment set. This clears or initialises their
               // calendar state in presence.
               PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetAppointmentsAction(velvodexUserId, calendarSyncEnabled, new List<UserAppointment>(), new List<int>()));
            }
        }

        public static async Task<int> ImportCalendar(UserInfoFromFederationIdProvider federatedIdentity, bool firstSync)
        {
            // Identities without an assigned user are never fetched and count as 0.
            if (!federatedIdentity.AssignedVelvodexUserId.HasValue) return 0;
            return await ImportCalendar(federatedIdentity.Id, firstSync);
        }

        public static async Task<int> ImportCalendar(IUserSyncInfo federatedIdentity, bool firstSync)
        {
            return await ImportCalendar(federatedIdentity.Id, firstSync);
        }

        private static async Task<int> ImportCalendar(string oid, bool firstSync)
        {
            if (!FederatedIdentityImporter.CalendarSyncEnabled)
            {
                ClassTrace.TraceInfo("ImportCalendar", $"oid: {oid}. Calendar Sync is not enabled");
                return 0;
            }

            UserEvents calendar = null;
            // Only the Microsoft endpoint type is fetched; for any other type calendar stays null
            // and the method returns 0 just below.
            if (FederatedIdentityImporter.FederationEndpointType == FederationEndpointType.Microsoft)
            {
                calendar = await LoadCalendarFromMicrosoft(oid);
            }
            // A failed fetch returns 0 without rescheduling. The user keeps their old slot and
            // stays due.
            if (calendar == null) return 0;

            // The user is rescheduled from the fetch's LastSyncAt before storing, so the next slot
            // is set even when PutAppointments returns false.
            _nextSyncList.AddSync(oid, calendar.DeltaQuery.LastSyncAt);

            if (calendar.Events.Count > 0)
            {
                // The adapter returns the user id plus the appointment and deletion lists to send;
                // when it returns false, nothing is queued to presence.
                if (new FederationDataAdapter().PutAppointments(oid, FederatedIdentityImporter.FederationEndpointType,
                    calendar.FullSync, calendar.Events, out int velvodexUserId, out var fullSyncAppointments, out var fullSyncDeletions))
                {
                    // On a first sync for a user unknown to presence, the user is added instead
                    // and no appointments are sent.
                    if (firstSync && !PresMgrAPIManager.IsUserKnownInPresMgr(velvodexUserId))
                    {
                        PresMgrAPIManager.AddAction(new PresMgrAPIManager.AddOrUpdateUserAction(velvodexUserId));
                        return 0;
                    }
                    PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetAppointmentsAction(velvodexUserId, FederatedIdentityImporter.CalendarSyncEnabled, fullSyncAppointments, fullSyncDeletions));
                }
            }
            else if (firstSync || calendar.FullSync)
            {
                // With no events, only a first or full sync sends an empty set, and only for a
                // user presence already knows; an empty delta sync sends nothing.
                var velvodexUserId = FederatedIdentityImporter.GetUserId(oid);
                if (PresMgrAPIManager.IsUserKnownInPresMgr(velvodexUserId))
                {
                    PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetAppointmentsAction(velvodexUserId, FederatedIdentityImporter.CalendarSyncEnabled, new List<UserAppointment>(), new List<int>()));
                }
            }

            return 0;
        }


        private static async Task<UserEvents> LoadCalendarFromMicrosoft(string oid)
        {
            // The window runs from local midnight today to now plus 2 days. For example, at 10:00
            // on day D it covers D 00:00 to D+2 10:00.
            var start = new DateTimeOffset(DateTime.Today);
            UserEventsDelta deltaQuery;
            // The first fetch for an oid creates its delta state with today's midnight as start.
            if (!_queryDeltas.TryGetValue(oid, out deltaQuery))
            {
                deltaQuery = new UserEventsDelta { StartDate = start };
                _queryDeltas[oid] = deltaQuery;
            }
            else if (deltaQuery.StartDate < start)
            {
                // After midnight the stored start lies before today, so the start moves forward
                // and the DeltaLink is dropped; the next fetch then starts without a link over the
                // new window.
                deltaQuery.StartDate = start;
                deltaQuery.DeltaLink = null;
            }
            var result = await FederatedIdentityImporter.MsGraphApi.FetchCalendarEventsAsync(deltaQuery.DeltaLink, oid, start, DateTimeOffset.Now.AddDays(2), ErrorHandler);
            if (result == null)
            {
                return null;
            }
            // The new DeltaLink is stored only on success, so after a failed fetch the old link is
            // used again.
            deltaQuery.DeltaLink = result.DeltaQuery.DeltaLink;
            return result;
        }

        public static bool RemoveUser(string oid)
        {
            // Uses the non-short-circuit &, so both structures are always cleared.
            return _queryDeltas.Remove(oid) & _nextSyncList.Remove(oid);
        }

        public static void AddToSyncList(FederatedIdentityListEntry userEntry)
        {
            // Random.Next excludes its upper bound, so the back-date is 0, 1 or 2 minutes, which
            // spreads first syncs of users added together across the 3-minute interval.
            _nextSyncList.AddSync(userEntry.Oid, DateTimeOffset.Now.Subtract(TimeSpan.FromMinutes(SRandom.GetRandom().Next(0, ImportIntervalInMinutes))));
        }
    }
}
