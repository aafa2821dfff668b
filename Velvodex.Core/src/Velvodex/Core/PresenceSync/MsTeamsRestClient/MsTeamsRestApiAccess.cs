/*
 * Wraps Microsoft Graph REST calls for presence sync. It reads the tenant's users through a paged
 * delta query, reads presence for a set of user ids in batches, and sets or clears presence for
 * individual users. Every public entry point first asks the authentication handler whether the
 * client is authenticated and stops early if not. Failures are logged and passed to HandleError on
 * the authentication handler. The only state kept between calls is the users delta link. Each
 * FetchUsersAsync call resumes from that link until ClearUserListDeltaLink resets it, which makes
 * the next call a full query again.
 */
using Microsoft.Extensions.Logging;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Velvodex.Core.PresenceSync.Contracts.Interfaces;
using Velvodex.Core.PresenceSync.Contracts.Model;

namespace Velvodex.Core.PresenceSync.MsTeamsRestClient
{
    /// <summary>
    /// Access to all MsTeams Rest API functionality
    /// </summary>
    public class MsTeamsRestApiAccess : IMsTeamsRestApiAccess
    {
        /// <summary>
        /// Access to global config
        /// </summary>
        private readonly IPresenceSyncConfiguration presenceSyncConfiguration;

        /// <summary>
        /// Access to logger
        /// </summary>
        private readonly ILogger<MsTeamsRestApiAccess> logger;

        /// <summary>
        /// Access to authentication facility
        /// </summary>
        private readonly IAuthenticationHandler authenticationHandler;

        /// <summary>
        /// Creates the MS Teams REST API access.
        /// </summary>
        /// <param name="aLogger">Logger Interface</param>
        /// <param name="aPresenceSyncConfiguration">Interface to the config</param>
        /// <param name="aAuthenticationHandler">Authentication Service</param>
        public MsTeamsRestApiAccess(ILogger<MsTeamsRestApiAccess> aLogger, IPresenceSyncConfiguration aPresenceSyncConfiguration, IAuthenticationHandler aAuthenticationHandler)
        {
            presenceSyncConfiguration = aPresenceSyncConfiguration;
            logger = aLogger;
            authenticationHandler = aAuthenticationHandler;
        }

        #region IMsTeamsRestApiAccess interface
        /// <summary>
        /// Queries all known users in MS Teams tenant
        /// </summary>
        /// <param name="teamsUsersRaw">List with users to populate</param>
        /// <returns>Returns true if query was successful, otherwise false</returns>
        public async Task<bool> FetchUsersAsync(List<MsGraphUser> teamsUsersRaw)
        {
            // When the client is not authenticated, the method returns false at once. The list is
            // left untouched and HandleError is not called.
            if (!authenticationHandler.VerifyClientIsAuthenticated())
            {
                return false;
            }

            try
            {
                logger.LogTrace("Requesting MS Teams users");
                // The first request uses the stored delta link if there is one; otherwise it
                // starts a new delta query that selects only displayname and mail. Results are
                // only appended to teamsUsersRaw, so any entries the caller passed in stay in the
                // list.
                MsGraphGetUsersReply response = await MsGraphApiExtensions.SendAsyncNewtonsoft<MsGraphGetUsersReply>(
                                                    new BaseRequest(
                                                        string.IsNullOrEmpty(userListDeltaLink) 
                                                          ? authenticationHandler.BaseUrl + "/users/delta?$select=displayname,mail" : userListDeltaLink,authenticationHandler.GraphClient)
                                                    , logger).ConfigureAwait(false);
                logger.LogTrace("MS Teams users next: " + response.ODataNextLink);
                logger.LogTrace("MS Teams users delta: " + response.ODataDeltaLink);
                // Each page is appended in turn. The loop ends when a reply or its Users is null,
                // or when a page carries no next link.
                while (response?.Users != null)
                {
                    logger.LogTrace($"Received response with {response.Users.Count} users");
                    teamsUsersRaw.AddRange(response.Users);
                    // Graph puts the delta link on the final page of a delta query. The link is
                    // stored only when non-empty, so intermediate pages without one do not erase
                    // the link saved on an earlier call.
                    if (!string.IsNullOrEmpty(response.ODataDeltaLink))
                    {
                        userListDeltaLink = response.ODataDeltaLink;
                    }
                    if (string.IsNullOrEmpty(response.ODataNextLink))
                    {
                        break;
                    }
                    // The next link is a complete URL that already carries the query, so it is
                    // sent as-is.
                    response = await MsGraphApiExtensions.SendAsyncNewtonsoft<MsGraphGetUsersReply>(new BaseRequest(response.ODataNextLink, authenticationHandler.GraphClient), logger).ConfigureAwait(false);
                    logger.LogTrace("MS Teams users next: " + response.ODataNextLink);
                    logger.LogTrace("MS Teams users delta: " + response.ODataDeltaLink);
                }

            }
            catch (Exception e)
            {
                // Any exception ends paging and the method returns false. Pages already added stay
                // in teamsUsersRaw, and a delta link stored earlier in this call is kept.
                logger.LogWarning($"Failed to fetch MS Teams users: {e}");
                await authenticationHandler.HandleError();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries MS Teams Presence for given User Ids
        /// </summary>
        /// <param name="userIdsToFetch">User Ids to query presence for</param>
        /// <param name="presenceUpdateQ">Output - Where queried presence information will be stored to</param>
        /// <returns>Returns true if query was successful, otherwise false</returns>
        public async Task<bool> FetchPresenceAsync(ICollection<string> userIdsToFetch, ConcurrentQueue<MsGraphPresence> presenceUpdateQ)
        {
            if (!authenticationHandler.VerifyClientIsAuthenticated())
            {
                return false;
            }

            try
            {
                // Batches use 1-based inclusive bounds. For example, with 1400 ids the batches are
                // 1-650, 651-1300 and 1301-1400, taken as Skip(0).Take(650), Skip(650).Take(650)
                // and Skip(1300).Take(100). With no ids the loop never runs and the method returns
                // true.
                int totalKeys = userIdsToFetch.Count;
                int firstPageItem = 1;
                while (firstPageItem <= totalKeys)
                {
                    int lastPageItem = Math.Min(totalKeys, firstPageItem + MsGraphPresencesPerRequest - 1);

                    logger.LogTrace($"Requesting MS Teams presence for matches {firstPageItem}-{lastPageItem} of {totalKeys}");

                    // Batches are awaited one after another. UpdatePresenceBatch has no catch of
                    // its own, so an exception in any batch skips the remaining batches. Presences
                    // queued by earlier batches stay in the queue.
                    await UpdatePresenceBatch(userIdsToFetch.Skip(firstPageItem - 1).Take(lastPageItem - firstPageItem + 1),
                        presenceUpdateQ);
                    firstPageItem = firstPageItem + MsGraphPresencesPerRequest;
                }
            }
            catch (Exception e)
            {
                logger.LogWarning($"Failed to fetch MS Teams presence: {e}");
                await authenticationHandler.HandleError();
                return false;
            }

            return true;

        }
        #endregion

        /// <summary>
        /// Delta link saved from the last users query. Null means the next FetchUsersAsync call
        /// issues a fresh full delta query.
        /// </summary>
        private string userListDeltaLink = null;

        // MsTeams seems to start to have troubles with json documents > 4,5 mb. Therefore we limit the number of presences per request.
        private const int MsGraphPresencesPerRequest = 650;
        /// <summary>
        /// Dropping the stored link makes the next FetchUsersAsync call list all users again
        /// instead of continuing from the saved delta link.
        /// </summary>
        public void ClearUserListDeltaLink()
        {
            userListDeltaLink = null;
        }

        #region Presence Publication
        /// <summary>
        /// Publishes all presences to MS Graph
        /// </summary>
        /// <param name="publications">Teams Presences to publish</param>
        /// <returns></returns>
        public async Task PostManyPresencePublicationsAsync(IEnumerable<MsTeamsPresencePublication> publications)
        {
            logger.LogDebug("PostManyPresencePublicationsAsync");
            // Unauthenticated calls return without sending anything and without calling
            // HandleError.
            if (!authenticationHandler.VerifyClientIsAuthenticated())
            {
                return;
            }

#pragma warning disable IDE0017 // Simplify object initialization
            // The input is materialised once, so it can be counted for the log and then iterated
            // without being enumerated twice.
            var publicationsAsList = publications.ToList();
            logger.LogDebug($"Posting MS Teams presence publications. Count: {publicationsAsList.Count}");

            // Publications are sent one at a time, in order. Both helpers catch their own
            // exceptions, so one failed user does not stop the rest.
            foreach (MsTeamsPresencePublication publication in publicationsAsList)
            {
                if (publication.ToBeCleared)
                {
                    await ClearMsTeamsPresence(publication.UserId);
                }
                else
                {
                    await SetTeamsPresence(publication.UserId, publication.Presence);
                }
            }
#pragma warning restore IDE0017 // Simplify object initialization
        }

        /// <summary>
        /// Helper API to set MS Teams presence. 
        /// </summary>
        /// <param name="userId">User Id to publish presence for</param>
        /// <param name="userPresence">user Presence</param>
        /// <returns></returns>
        private async Task SetTeamsPresence(string userId, MsTeamsPresence userPresence)
        {            
            // Logging reads userPresence.Activity before the try block, so a null presence throws
            // here rather than being caught below.
            logger.LogDebug("Set MS Teams presence: UserId=" + userId + ", Activity: " + userPresence.Activity + ", Availability=" + userPresence.Availability);

            try
            {
                // The session id comes from the configured app GUID, and ClearMsTeamsPresence
                // sends the same id. The five-minute expiration means Graph lets this presence
                // lapse unless it is set again within that time.
                var body = new MSGraphCloudPresenceSetPresenceRequestBody
                {
                    activity = userPresence.Activity,

                    availability = userPresence.Availability,
                    sessionId = presenceSyncConfiguration.MsTeamsAppGuid,
                    expirationDuration = new Duration(TimeSpan.FromMinutes(5))
                };

                // The response is only logged at trace level. Only an exception leads to the
                // warning and HandleError below.
                HttpResponseMessage response = await new BaseRequest(authenticationHandler.BaseUrl + $"/users/{userId}/presence/setPresence", authenticationHandler.GraphClient)
                {
                    Method = HttpMethods.POST,
                    ContentType = "application/json"
                }
                .SendRequestAsync(body, CancellationToken.None, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

                logger.LogTrace($"Response status code is: {response.StatusCode}");
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so PostManyPresencePublicationsAsync continues
                // with the next publication.
                logger.LogWarning($"Failed to set MS Teams presence: {e}");
                await authenticationHandler.HandleError();
            }
        }

        /// <summary>
        /// Helper API to clear MS Teams presence. 
        /// </summary>
        /// <param name="userId">UserId to clear Presence for</param>
        /// <returns></returns>
        private async Task ClearMsTeamsPresence(string userId)
        {
            logger.LogDebug("Clear MS Teams Presence: UserId=" + userId);

            try
            {
                // Only the session id is sent. It matches the one used when setting presence, so
                // the clear applies to that same session.
                var body = new MSGraphCloudPresenceClearPresenceRequestBody
                {
                    sessionId = presenceSyncConfiguration.MsTeamsAppGuid
                };

                // As with setting, the status code is only traced. Only an exception reaches the
                // catch block.
                HttpResponseMessage response = await new BaseRequest(authenticationHandler.BaseUrl + $"/users/{userId}/presence/clearPresence", authenticationHandler.GraphClient)
                {
                    Method = HttpMethods.POST,
                    ContentType = "application/json"
                }
                .SendRequestAsync(body, CancellationToken.None, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

                logger.LogTrace($"Response status code is: {response.StatusCode}");
            }
            catch (Exception e)
            {
                logger.LogWarning($"Failed to clear MS Teams presence: {e}");
                await authenticationHandler.HandleError();
            }
        }
        #endregion

        /// <summary>
        /// Helper API to fetch batch of presence states
        /// </summary>
        /// <param name="ids">List of UserIDs of the group the batch is requested for</param>
        /// <param name="presenceUpdateQ">Queue to store MS Teams presence information queried by this api into</param>
        /// <returns></returns>
        private async Task UpdatePresenceBatch(IEnumerable<string> ids, ConcurrentQueue<MsGraphPresence> presenceUpdateQ)
        {
            // The body is built once and sent again with each next-link request below.
            MsGraphCloudCommunicationsGetPresencesByUserIdRequestBody requestBody = new MsGraphCloudCommunicationsGetPresencesByUserIdRequestBody()
            {
                Ids = ids
            };

            // This first call has no catch here; exceptions propagate to FetchPresenceAsync, which
            // logs them and returns false.
            MsGraphGetPresencesByUserIdsResponse response =
                await MsGraphApiExtensions.SendAsyncNewtonsoft<MsGraphGetPresencesByUserIdsResponse>(new BaseRequest(
                    authenticationHandler.BaseUrl + "/communications/getPresencesByUserId",
                    authenticationHandler.GraphClient)
                {
                    Method = HttpMethods.POST,
                    ContentType = "application/json"
                }, logger, requestBody).ConfigureAwait(false);

            // The loop follows pages until a reply or its Presences is null, or until no next link
            // is returned.
            while (response?.Presences != null)
            {
                foreach (MsGraphPresence presence in response.Presences)
                {
                    // Entries that are null or have an empty id are skipped with a warning and
                    // never reach the queue.
                    if (string.IsNullOrEmpty(presence?.Id))
                    {
                        logger.LogWarning("Got MS Teams presence with null userId");
                        continue;
                    }

                    logger.LogTrace("Ms Teams presence: UserId=" + presence.Id + " Activity=" + presence.Activity + ", Availability=" + presence.Availability);
                    // ConcurrentQueue allows consumers on other threads to dequeue while batches
                    // are still being added.
                    presenceUpdateQ.Enqueue(presence);
                }

                if (string.IsNullOrEmpty(response.ODataNextLink))
                {
                    break;
                }

                // A next page is requested again as a POST with the same body. It has no explicit
                // content type, unlike the first request.
                response = await MsGraphApiExtensions.SendAsyncNewtonsoft<MsGraphGetPresencesByUserIdsResponse>(new BaseRequest(response.ODataNextLink,
                    authenticationHandler.GraphClient)
                { Method = HttpMethods.POST }, logger, requestBody).ConfigureAwait(false);
            }
        }
        

    }
}
