/*
 * Schedules and runs per-user contact imports from the federation provider, and queues background
 * refreshes of canonical contact numbers. Users enter a shared static sync list with a randomized
 * start time. The parameterless ImportContacts takes entries from that list, skips any whose delta
 * state was synced within the last interval, and imports the rest through the private overload.
 * That overload fetches contacts and people, stores them through FederationDataAdapter and
 * reschedules the user. Per-user delta links and read counters live in static dictionaries keyed
 * by object id. Canonical number updates pass through a concurrent queue that one task at a time
 * drains under a write lock.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Base;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Interfaces;
using Newtonsoft.Json;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.DalModel;
using SWConfigDataSharedLib.Tools;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Configuration;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Server.UserSync.ErrorHandling;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenviLix.Server.UserSync
{
    public class ContactSync
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.IpPbxSrvRcw, typeof(ContactSync));

        /// <summary>
        /// Delta state per user oid. An entry is created on the first fetch and dropped when the
        /// adapter reports deleteAll, or by RemoveUser or Reset.
        /// </summary>
        private static Dictionary<string, ContactsDelta> _contanctQueryDeltas = new Dictionary<string, ContactsDelta>();
        /// <summary>
        /// Counter per oid, raised by one whenever storing fetched data reports true. Reset does
        /// not clear it; GetLastSyncWithUpdateTimestamp reads it and returns 0 when it is absent.
        /// </summary>
        private static Dictionary<string, long> _lastReadTimeStampMap = new Dictionary<string, long>();
        /// <summary>
        /// Delta state shared by every fetch made with a null or empty oid; it is never stored in
        /// _contanctQueryDeltas.
        /// </summary>
        private static ContactsDelta _globalQueryDelta = new ContactsDelta();
        private static SortedSyncList _nextSyncList = new SortedSyncList();
        internal static FederationErrorHandler ErrorHandler { get; set; } = new ContactErrorHandling();
        
        /// <summary>
        /// One queued canonical-number request; a null UserId means the whole location is updated
        /// rather than a single user.
        /// </summary>
        private class UpdateContactNumberCanonical
        {
            public int? UserId { get; set; }
            public int LocationId { get; set; }
        }

        private static ConcurrentQueue<UpdateContactNumberCanonical> _updateContactNumberCanonicalQueue = new ConcurrentQueue<UpdateContactNumberCanonical>();
        /// <summary>
        /// Only the write side is used, as a try-lock so that at most one task drains the queue at
        /// a time.
        /// </summary>
        private static ReaderWriterLockSlim _updateContactNumberCanonicalLock = new ReaderWriterLockSlim();
        private static readonly int ImportIntervalInMinutes = 60;

        /// <summary>
        /// Clears delta state and the schedule, so the next fetch for each user starts from a new
        /// ContactsDelta; read counters in _lastReadTimeStampMap are kept.
        /// </summary>
        public static void Reset()
        {
            _contanctQueryDeltas.Clear();
            _nextSyncList.Clear();
        }

        public static void ResetNextSyncList()
        {
            _nextSyncList.SpeedUp(ImportIntervalInMinutes);
        }

        public static async Task<int> ImportContacts()
        {
            int count = 0;

            // While the feature is disabled, stored contacts are cleared and the error state is
            // reset on every call, so switching it off purges contact data on the next run.
            if (!FederatedIdentityImporter.ContactSyncEnabled)
            {
                ClassTrace.TraceInfo("ImportContacts", "Contact Sync is not enabled");
                if (await new FederationDataAdapter().ClearContacts(ClassTrace))
                {
                    ClassTrace.TraceInfo("ImportContacts", $"Existing Contacts removed");
                }
                ErrorHandler.ResetError();
                return count;
            }

            var syncEntries = _nextSyncList.GetNext(ImportIntervalInMinutes, 100);
            foreach (var entry in syncEntries)
            {
                ContactsDelta deltaQuery;
                if (_contanctQueryDeltas.TryGetValue(entry.Oid, out deltaQuery))
                {
                    // Example with the 60-minute interval: a user whose delta was synced 20
                    // minutes ago is skipped, while one synced 61 minutes ago is imported again.
                    if (deltaQuery.LastSyncAt > DateTimeOffset.Now.AddMinutes(-1 * ImportIntervalInMinutes))
                    {
                        ClassTrace.TraceInfo("ImportContact", $"Sync Contacts of user {entry.Oid}/{FederatedIdentityImporter.GetUpn(entry.Oid)} skipped NextSync after: {entry.LastSyncAt.AddMinutes(ImportIntervalInMinutes)}");
                        continue;
                    }
                }

                ClassTrace.TraceInfo("ImportContact", $"Sync Contacts of user {entry.Oid}/{FederatedIdentityImporter.GetUpn(entry.Oid)} Last Sync in: {entry.LastSyncAt}");
                count += await ImportContacts(FederatedIdentityImporter.GetUpn(entry.Oid), entry.Oid);
            }

            // Runs once per call after the loop, even when every entry was skipped or the list was
            // empty.
            RemoveContactNumbersDefinedInPbx();

            return count;
        }

        public static async Task<int> ImportContacts(UserInfoFromFederationIdProvider federatedIdentity)
        {
            // Identities without an assigned user id are not imported, and the result is 0.
            if (!federatedIdentity.AssignedVelvodexUserId.HasValue) return 0;
            return await ImportContacts(federatedIdentity.Name, federatedIdentity.Id);
        }

        public static async Task<int> ImportContacts(IUserSyncInfo userSyncInfo)
        {
            return await ImportContacts(userSyncInfo.UniquePrincipalName, userSyncInfo.Id);
        }

        public static void AddToSyncList(IUserSyncInfo userSyncInfo)
        {
            // The start time is backdated by a random 0–59 minutes, because the upper bound of
            // Next is exclusive. This spreads the first imports of many users added at once across
            // the interval.
            _nextSyncList.AddSync(userSyncInfo.Id, DateTimeOffset.Now.Subtract(TimeSpan.FromMinutes(SRandom.GetRandom().Next(0, ImportIntervalInMinutes))));
        }

        public static void AddToSyncList(FederatedIdentityListEntry userEntry)
        {
            _nextSyncList.AddSync(userEntry.Oid, DateTimeOffset.Now.Subtract(TimeSpan.FromMinutes(SRandom.GetRandom().Next(0, ImportIntervalInMinutes))));
        }

        private static async Task<int> ImportContacts(string name, string oid)
        {
            if (!FederatedIdentityImporter.ContactSyncEnabled)
            {
                ClassTrace.TraceInfo("ImportContacts", $"oid: {oid} Contact Sync is not enabled");
                return 0;
            }
            ClassTrace.TraceVerbose("ImportContacts", $"upn: {name}, oid: {oid} ");

            LoadContactsResult contacts = null;
            LoadContactsResult contactsFromMicrosoftPeopleApi = null;
            // Only the Microsoft endpoint loads anything; for other endpoint types both results
            // stay null and nothing is stored.
            if (FederatedIdentityImporter.FederationEndpointType == FederationEndpointType.Microsoft)
            {
                contacts = await LoadContactsFromMicrosoft(oid);
                contactsFromMicrosoftPeopleApi = await LoadPeopleFromMicrosoft(oid);
                if (contacts != null)
                {
                    // Reschedules the user at the sync time carried by the fetched delta; when the
                    // fetch returned null, the schedule is left unchanged.
                    _nextSyncList.AddSync(oid, contacts.DeltaQuery.LastSyncAt);
                }
            }

            long lastReadTimeStamp;
            // A missing counter starts at 0, so the first successful store sets it to 1.
            if (!_lastReadTimeStampMap.TryGetValue(oid, out lastReadTimeStamp))
            {
                lastReadTimeStamp = 0;
            }

            bool expected = false;
            var facade = new FederationDataAdapter();
            // The null-conditional makes a null result or an empty contact list skip storing.
            if (contacts?.Contacts.Count > 0)
            {
                expected |= facade.PutContacts(ClassTrace, oid, name, FederatedIdentityImporter.FederationEndpointType, contacts, out int userId, out bool deleteAll);
                // When the adapter reports deleteAll, the user's delta state is dropped so that
                // the next fetch starts from a new ContactsDelta.
                if (deleteAll)
                {
                    _contanctQueryDeltas.Remove(oid);
                }
            }
            if (contactsFromMicrosoftPeopleApi?.Contacts.Count > 0)
            {
                // People results are stored through the same call, but their deleteAll flag is not
                // acted on.
                expected |= facade.PutContacts(ClassTrace, oid, name, FederatedIdentityImporter.FederationEndpointType, contactsFromMicrosoftPeopleApi, out int userId, out bool deleteAll);
            }

            if (expected)
            {
                // Raised only once per call, even when both stores report true.
                _lastReadTimeStampMap[oid] = lastReadTimeStamp + 1;
            }

            return 0;
        }

        public static void ImportFederatedUsers(LoadFederatedIdentitiesResult result)
        {
        }

        private static void ProcessCanonicalNumberUpdates()
        {
            // Waits at most 10 ms. If another drain already holds the lock, this task returns and
            // leaves its entry to that drain, which keeps dequeuing until the queue is empty.
            if (!_updateContactNumberCanonicalLock.TryEnterWriteLock(10))
            {
                return;
            }
            try
            {
                var facade = new FederationDataAdapter();
                while (true)
                {
                    if (!_updateContactNumberCanonicalQueue.TryDequeue(out var updateArgs))
                    {
                        break;
                    }
                    // With a UserId, only that user's numbers in the location are updated;
                    // otherwise the whole location is updated.
                    if (updateArgs.UserId.HasValue)
                    {
                        facade.UpdateContactNumbers(updateArgs.UserId.Value, updateArgs.LocationId);
                    }
                    else
                    {
                        facade.UpdateContactNumbers(updateArgs.LocationId);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the drain, and the remaining entries stay queued until the
                // next enqueue starts a new drain.
                ClassTrace.TraceError("ProcessCanonicalNumberUpdates", "Error: " + ex.Message);
                ClassTrace.TraceException(ex, true);
            }
            finally
            {
                // The finally block is reached only after the lock was taken, because the early
                // return comes before the try.
                _updateContactNumberCanonicalLock.ExitWriteLock();
            }
        }

        public static void UpdateCanonicalContactNumbers(int locationId)
        {
            _updateContactNumberCanonicalQueue.Enqueue(new UpdateContactNumberCanonical { LocationId = locationId });
            // Fire-and-forget: the caller does not wait for the update or see its errors.
            Task.Run(new Action(ProcessCanonicalNumberUpdates));
        }

        public static void UpdateCanonicalContactNumbers(int userId, int locationId)
        {
            _updateContactNumberCanonicalQueue.Enqueue(new UpdateContactNumberCanonical { LocationId = locationId, UserId = userId });
            Task.Run(new Action(ProcessCanonicalNumberUpdates));
        }

        private static void RemoveContactNumbersDefinedInPbx()
        {
            try
            {
                // Errors are logged and swallowed, so a failure here does not fail the surrounding
                // ImportContacts run.
                new FederationDataAdapter().RemoveContactNumbersDefinedInPbx(ClassTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("RemoveContactNumbersDefinedInPbx", "Error: " + ex.Message);
                ClassTrace.TraceException(ex, true);
            }
        }

        private static async Task<LoadContactsResult> LoadContactsFromMicrosoft(string oid)
        {
            ContactsDelta deltaQuery;
            if (string.IsNullOrEmpty(oid))
            {
                deltaQuery = _globalQueryDelta;
            }
            else
            {
                if (!_contanctQueryDeltas.TryGetValue(oid, out deltaQuery))
                {
                    deltaQuery = new ContactsDelta();
                    // The entry is created before the fetch, so it exists even when the fetch
                    // returns null.
                    _contanctQueryDeltas[oid] = deltaQuery;
                }
            }
            var result = await FederatedIdentityImporter.MsGraphApi.FetchContactsAsync(deltaQuery.DeltaLink, oid, ErrorHandler);
            if (result == null)
            {
                return null;
            }
            // Only the delta link is copied back; the next call passes it in to resume from there.
            deltaQuery.DeltaLink = result.DeltaQuery.DeltaLink;
            return result;
        }

        private static async Task<LoadContactsResult> LoadPeopleFromMicrosoft(string oid)
        {
            // People have no delta state and report through FederatedIdentityImporter's error
            // handler rather than this class's ErrorHandler.
            return await FederatedIdentityImporter.MsGraphApi.FetchPeopleAsync(oid, FederatedIdentityImporter.ErrorHandler);
        }
        
        public static long GetLastSyncWithUpdateTimestamp(string oid)
        {
            // A null or empty oid and an unknown oid both give 0.
            if (string.IsNullOrEmpty(oid)) return 0;
            long stamp;
            if (_lastReadTimeStampMap.TryGetValue(oid, out stamp)) return stamp;
            return 0;
        }

        public static bool RemoveUser(string oid)
        {
            // The non-short-circuit & makes both removals always run; the result is true only if
            // the oid was present in both.
            return _contanctQueryDeltas.Remove(oid) & _nextSyncList.Remove(oid);
        }
    }
}
