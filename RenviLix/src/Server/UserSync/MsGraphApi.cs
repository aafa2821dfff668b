/*
 * Reads users, one user's contacts, the people around a user and a user's calendar events from
 * Microsoft Graph v1.0 through one shared BaseClient. Each fetch bumps a query counter, starts
 * from a stored delta link or a freshly built URL, then loops through Get, appending each page and
 * following its next link. If any page fails, the whole fetch returns null and the pages already
 * read are discarded. The last page's delta link is handed back so the caller can pass it in next
 * time and receive only changes. People have no delta link and are always reread in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Interfaces;
using Microsoft.Graph;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.UserSync.Entities;
using RenviLix.Server.UserSync.ErrorHandling;

namespace RenviLix.Server.UserSync
{
    /// <summary>
    /// The Microsoft Graph queries of the user sync: users (as a delta query), the contacts and people of a
    /// user and the events of a user's calendar in a time window (as delta queries). Pages are followed
    /// until the delta link of the next query; a failed page gives null (the error handler keeps the
    /// status).
    /// </summary>
    internal class MsGraphApi
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.FederatedSync, typeof(MsGraphApi));
        /// <summary>
        /// The same field list is used for the delta query and for the single-user lookup, so both
        /// return users with the same properties filled.
        /// </summary>
        private const string UserSelect = "id,displayName,mail,userPrincipalName,businessPhones,mobilePhone";
        private readonly BaseClient _client;

        public MsGraphApi(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            // The endpoint stores the Graph address without version (FederationDataAdapter's default https://graph.microsoft.com).
            _client = new BaseClient((string.IsNullOrEmpty(baseUrl) ? "https://graph.microsoft.com" : baseUrl).TrimEnd('/') + "/v1.0", authenticationProvider);
        }

        /// <summary>All users (changes since the delta link); the new delta link comes back with them.</summary>
        public async Task<Tuple<List<MsGraphUser>, string>> FetchUsersAsync(string deltaLink, FederationErrorHandler errorHandler)
        {
            // This counts one query per call, not one per page.
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfUserQueriesToday);
            var users = new List<MsGraphUser>();
            // A stored delta link is used exactly as given; only a first run without one builds
            // the URL with $select.
            string url = deltaLink ?? _client.BaseUrl + "/users/delta?$select=" + UserSelect;
            while (url != null)
            {
                MsGraphGetUsersReply reply = await Get<MsGraphGetUsersReply>(url, errorHandler);
                if (reply == null)
                {
                    return null;
                }
                users.AddRange(reply.Users ?? new List<MsGraphUser>());
                // Only the last page has no next link, and only that page carries the delta link
                // to store for the next run.
                if (reply.ODataNextLink == null)
                {
                    // The users-read counter gets the total across all pages, and only when the
                    // whole fetch succeeds.
                    FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfUsersReadToday, users.Count);
                    return Tuple.Create(users, reply.ODataDeltaLink);
                }
                url = reply.ODataNextLink;
            }
            return null;
        }

        public Task<MsGraphUser> FetchUserAsync(string oid, FederationErrorHandler errorHandler)
        {
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfUserQueriesToday);
            // The oid is escaped because it becomes a path segment. A failure yields null from
            // Get, as in the paged fetches.
            return Get<MsGraphUser>(_client.BaseUrl + "/users/" + Uri.EscapeDataString(oid) + "?$select=" + UserSelect, errorHandler);
        }

        public async Task<LoadContactsResult> FetchContactsAsync(string deltaLink, string oid, FederationErrorHandler errorHandler)
        {
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfContactQueriesToday);
            var contacts = new List<IContactSyncInfo>();
            string url = deltaLink ?? _client.BaseUrl + "/users/" + Uri.EscapeDataString(oid) + "/contacts/delta";
            while (url != null)
            {
                MsGraphContactsReply reply = await Get<MsGraphContactsReply>(url, errorHandler);
                if (reply == null)
                {
                    return null;
                }
                // Each Graph contact is converted to the sync's contact shape as its page arrives.
                contacts.AddRange((reply.Contacts ?? new List<MsGraphContact>()).Select(x => (IContactSyncInfo)x.ToLoadedContact()));
                if (reply.ODataNextLink == null)
                {
                    FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPersonalContactsReadToday, contacts.Count);
                    return new LoadContactsResult
                    {
                        Contacts = contacts,
                        FullSync = deltaLink == null,
                        Source = "contacts",
                        DeltaQuery = new ContactsDelta { DeltaLink = reply.ODataDeltaLink, LastSyncAt = DateTimeOffset.Now }
                    };
                }
                url = reply.ODataNextLink;
            }
            return null;
        }

        /// <summary>The people relevant to the user (always the whole list).</summary>
        public async Task<LoadContactsResult> FetchPeopleAsync(string oid, FederationErrorHandler errorHandler)
        {
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPeopleQueriesToday);
            var contacts = new List<IContactSyncInfo>();
            string url = _client.BaseUrl + "/users/" + Uri.EscapeDataString(oid) + "/people";
            while (url != null)
            {
                MsGraphPoepleReply reply = await Get<MsGraphPoepleReply>(url, errorHandler);
                if (reply == null)
                {
                    return null;
                }
                // People with no phone numbers are dropped, since they give nothing to sync.
                contacts.AddRange((reply.Peoples ?? new List<MsGraphPeople>()).Where(x => x.Phones != null && x.Phones.Any()).Select(x => (IContactSyncInfo)x.ToLoadedContact()));
                // With no delta link, the loop ends when a page has no next link.
                url = reply.ODataNextLink;
            }
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfPeopleContactsReadToday, contacts.Count);
            // An empty ContactsDelta leaves no delta link stored, so the next run reads the people
            // list in full again.
            return new LoadContactsResult { Contacts = contacts, FullSync = true, Source = "people", DeltaQuery = new ContactsDelta() };
        }

        public async Task<UserEvents> FetchCalendarEventsAsync(string deltaLink, string oid, DateTimeOffset start, DateTimeOffset end, FederationErrorHandler errorHandler)
        {
            FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfCalendarQueriesToday);
            var events = new List<UserEvent>();
            // The window bounds use the round-trip "o" format and are escaped because offsets such
            // as "+01:00" contain '+' and ':'. When a delta link is given, start and end do not
            // change the URL.
            string url = deltaLink ?? string.Format("{0}/users/{1}/calendarView/delta?startDateTime={2}&endDateTime={3}", _client.BaseUrl, Uri.EscapeDataString(oid),
                Uri.EscapeDataString(start.ToString("o")), Uri.EscapeDataString(end.ToString("o")));
            while (url != null)
            {
                MsGraphEventsReply reply = await Get<MsGraphEventsReply>(url, errorHandler);
                if (reply == null)
                {
                    return null;
                }
                events.AddRange((reply.Events ?? new List<MsGraphEvent>()).Select(x => x.ToUserEvent()));
                if (reply.ODataNextLink == null)
                {
                    FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.NumberOfCalendarEventsReadToday, events.Count);
                    return new UserEvents
                    {
                        Events = events,
                        FullSync = deltaLink == null,
                        DeltaQuery = new UserEventsDelta { DeltaLink = reply.ODataDeltaLink, StartDate = start }
                    };
                }
                url = reply.ODataNextLink;
            }
            return null;
        }

        private Task<T> Get<T>(string url, FederationErrorHandler errorHandler)
        {
            var request = new BaseRequest(url, _client);
            // This header asks Graph for up to 999 items per page. If the service honours it, 2500
            // users would arrive in three requests (999, 999, 502) instead of many smaller pages.
            request.AddHeader(ClassTrace, "odata.maxpagesize", "999");
            // There is no cancellation token, so a fetch runs until Graph answers or the request
            // fails. The error handler is passed through so a failed request is recorded there and
            // comes back to the callers as null.
            return request.SendAsyncNewtonsoft<T>(ClassTrace, null, errorHandler, CancellationToken.None);
        }
    }
}
