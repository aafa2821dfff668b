/*
 * Keeps VelvodexWare presence in step with Microsoft Teams by running two loops side by side. One
 * pulls the Graph user list through delta queries and matches those users to local-site employees
 * by email. The other posts batched presence queries to Graph and sends the resulting publications
 * to CDS. The loops share the Graph client, the cached Graph users and the match dictionary, and
 * the presence loop does nothing until the user loop has produced a non-empty match. A Graph
 * failure in either loop drops the client so the next pass rebuilds it, and once both loops end a
 * final tracker update with no matched users is posted.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Velvodex.Core.CdsRestClient;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Cds;
using Velvodex.Core.PresenceSync.Common;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams.Entities;
using Velvodex.Core.RestHttpClientInternalExtension;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams
{
    public class MsTeamsSubsystem : IPresenceSyncSubsystem
    {
        public const string ServiceNameInCdsApi = "MsTeamsPresenceSync";

        private const string KeyMsTeamsGraphApiUrl = "MsTeamsGraphApiUrl";
        private const string KeyMsTeamsUserListReloadPeriodInSeconds = "MsTeamsUserListReloadPeriodInSeconds";
        private const string KeyMsTeamsPresencePeriodInSeconds = "MsTeamsPresencePeriodInSeconds";
        private const string KeyMsTeamsMatchFileName = "MsTeamsMatchFileName";
        /// <summary>
        /// Number of Graph user ids sent in one getPresencesByUserId request; UpdatePresenceAsync
        /// slices the matched ids into batches of this size.
        /// </summary>
        private const int MsGraphPresencesPerRequest = 650;
        private readonly ILogger<MsTeamsSubsystem> logger;
        private readonly ILogger<EventLog> eventLogger;
        private readonly ICdsCache cdsCache;
        private readonly int userListPeriodSeconds;
        private readonly int presencePeriodSeconds;
        private readonly string graphUrl;
        private BaseClient graphClient;
        /// <summary>
        /// Graph users keyed by Graph id, built up across delta rounds: each round adds, replaces
        /// or drops only the users that appear in that round's changes.
        /// </summary>
        private readonly ConcurrentDictionary<string, MsGraphUser> graphUsers = new ConcurrentDictionary<string, MsGraphUser>();
        private readonly IUserMatchProviderVelvodexToMsTeams matchProvider;
        private readonly VelvodexPresenceTracker presenceTracker;
        /// <summary>
        /// Maps each Graph user id to a VelvodexWare user. FetchUsersAsync assigns a new dictionary
        /// here and never edits an existing one, so UpdatePresenceAsync can safely hold on to one
        /// snapshot.
        /// </summary>
        private Dictionary<string, VelvodexWareUserId> matchDict;
        /// <summary>
        /// Delta link from the last user listing; null means the next fetch asks for the full list.
        /// </summary>
        private string userListDeltaLink;

        /// <summary>
        /// Entries in these three sets are matched as substrings of the lowercased activity, and
        /// the sets are checked in the order speaking, do-not-disturb, away.
        /// </summary>
        private static readonly HashSet<string> SpeakingActivities = new HashSet<string>
        {
            // https://docs.microsoft.com/en-us/graph/api/resources/presence?view=graph-rest-beta#properties
            "presenting",
            "inacall",
            "inaconferencecall"
        };

        private static readonly HashSet<string> DoNotDisturbActivities = new HashSet<string>
        {
            // https://docs.microsoft.com/en-us/graph/api/resources/presence?view=graph-rest-beta#properties
            "donotdisturb"
        };

        private static readonly HashSet<string> AwayActivities = new HashSet<string>
        {
            // https://docs.microsoft.com/en-us/graph/api/resources/presence?view=graph-rest-beta#properties
            "away",
            "berightback",
            "busy",
            "inameeting",
            "offwork",
            "urgentinterruptionsonly"
        };

        /// <summary>
        /// Every dependency is required, and a null one throws ArgumentNullException. Configuration
        /// values are read only here, so the periods and the Graph URL stay fixed for the life of
        /// the instance.
        /// </summary>
        public MsTeamsSubsystem(ILogger<MsTeamsSubsystem> aLogger, ILogger<EventLog> aEventLogger, IConfiguration aConfiguration, ICdsCache aCdsCache)
        {
            logger = aLogger ?? throw new ArgumentNullException(nameof(aLogger));
            eventLogger = aEventLogger ?? throw new ArgumentNullException(nameof(aEventLogger));
            IConfiguration configuration = aConfiguration ?? throw new ArgumentNullException(nameof(aConfiguration));
            cdsCache = aCdsCache ?? throw new ArgumentNullException(nameof(aCdsCache));

            logger.LogTrace("Initializing the MS Teams subsystem");

            // Defaults: the user list is reloaded every 30 seconds, presence is polled every 3
            // seconds, and the Graph beta endpoint is used.
            userListPeriodSeconds = configuration.GetValue(KeyMsTeamsUserListReloadPeriodInSeconds, 30);
            presencePeriodSeconds = configuration.GetValue(KeyMsTeamsPresencePeriodInSeconds, 3);
            graphUrl = configuration.GetValue(KeyMsTeamsGraphApiUrl, "https://graph.microsoft.com/beta");

            // An empty file name turns off the match report; otherwise environment variables such
            // as %TEMP% in the path are expanded.
            string matchFileName = configuration.GetValue(KeyMsTeamsMatchFileName, string.Empty);
            if (!string.IsNullOrEmpty(matchFileName))
                matchFileName = Environment.ExpandEnvironmentVariables(matchFileName);

            matchProvider = new UserMatchProviderVelvodexToMsTeamsByEmail
            {
                Logger = logger,
                MatchFileName = matchFileName
            };

            presenceTracker = new VelvodexPresenceTracker(logger, configuration);

            logger.LogTrace("MS Teams subsystem initialization is done");
        }

        public async Task GetMainTask(CancellationToken stoppingToken)
        {
            try
            {
                // Both loops run at the same time on this instance and share graphUsers, matchDict
                // and graphClient; the await ends only when both have finished.
                await Task.WhenAll(
                    Looper.LoopAsync(FetchUsersAsync, "MsTeamsUserList", userListPeriodSeconds, 5, logger, stoppingToken),
                    Looper.LoopAsync(async () => await UpdatePresenceAsync(), "MsTeamsPresence", presencePeriodSeconds, 10, logger, stoppingToken)
                );
            }
            finally
            {
                // Runs even when the loops end by cancellation or an exception, so previously
                // published presence gets one clean-up round.
                await CleanUpPresenceAsync();
            }
        }

        public async Task FetchUsersAsync()
        {
            logger.LogTrace("MsTeams: FetchUsersAsync called");

            try
            {
                // With the service disabled, the cached users and matches are dropped, which makes
                // the presence loop skip its passes.
                if (!cdsCache.ServiceConfiguration.ServiceEnabled)
                {
                    logger.LogTrace("Requesting MS Teams users skipped because service is not enabled");

                    graphUsers.Clear();
                    matchDict = new Dictionary<string, VelvodexWareUserId>();

                    // Telemetry with an empty status is still sent, carrying the disabled flag to
                    // CDS.
                    await PublishTelemetryDataAsync("").ConfigureAwait(false);

                    // Start over with full list the next time the service is enabled.
                    userListDeltaLink = null;

                    return;
                }

                // Rebuilds the Graph client if an earlier failure set it to null or the Teams
                // configuration has changed.
                EnsureGraphClientReady();

                List<MsGraphUser> teamsUsersRaw = new List<MsGraphUser>();

                logger.LogTrace("Requesting MS Teams users");
                // The first round lists every user with only displayName and mail selected; later
                // rounds start from the stored delta link and receive only what changed since
                // then.
                var request = new BaseRequest
                (
                    string.IsNullOrEmpty(userListDeltaLink) ? graphClient.BaseUrl + "/users/delta?$select=displayname,mail" : userListDeltaLink,
                    graphClient,
                    null
                );
                MsGraphGetUsersReply reply = await request.SendAsyncNewtonsoft<MsGraphGetUsersReply>(logger).ConfigureAwait(false);
                logger.LogTrace("MS Teams users next: " + reply.ODataNextLink);
                logger.LogTrace("MS Teams users delta: " + reply.ODataDeltaLink);

                // Follows nextLink page by page and collects the users; a null reply or a missing
                // user list ends the loop.
                while (reply?.Users != null)
                {
                    teamsUsersRaw.AddRange(reply.Users);

                    // The delta link is kept whenever a page carries one, so the next round
                    // resumes from it.
                    if (!string.IsNullOrEmpty(reply.ODataDeltaLink))
                    {
                        userListDeltaLink = reply.ODataDeltaLink;
                    }

                    if (string.IsNullOrEmpty(reply.ODataNextLink))
                        break;

                    request = new BaseRequest
                    (
                        reply.ODataNextLink,
                        graphClient,
                        null
                    );
                    reply = await request.SendAsyncNewtonsoft<MsGraphGetUsersReply>(logger).ConfigureAwait(false);
                    logger.LogTrace("MS Teams users next: " + reply.ODataNextLink);
                    logger.LogTrace("MS Teams users delta: " + reply.ODataDeltaLink);
                }

                // MS doc: Remember to check to see if the user was removed, and if so, ignore the data included for that user.
                teamsUsersRaw.ForEach(u =>
                {
                    // Entries flagged as removed, or with neither display name nor mail, are taken
                    // out of graphUsers if present; every other entry replaces the cached user
                    // with the same id.
                    if (u.Removed != null || (u.DisplayName == null && u.Mail == null))
                    {   // This is a removed user or an updated user with nothing relevant for us to update: skip.
                        if (graphUsers.TryRemove(u.Id, out MsGraphUser removedUser))
                            logger.LogTrace("MS Teams user removed " + removedUser.DisplayName + " : " + removedUser.Mail);
                    }
                    else
                    {
                        graphUsers[u.Id] = u;
                        logger.LogTrace("MS Teams user added or updated " + u.DisplayName + " : " + u.Mail);
                    }
                });

                logger.LogTrace($"MS Teams users fetched: {graphUsers.Count}");

                logger.LogTrace($"Users fetched: {cdsCache.Employees.Length}");
                logger.LogTrace($"Local site users fetched: {cdsCache.LocalSiteEmployees.Length}");

                // Matching is redone over the whole cache every round and uses only local-site
                // employees; the result replaces matchDict.
                matchDict = matchProvider.GetMatchingUserIds(cdsCache.LocalSiteEmployees, graphUsers.Values);

                logger.LogTrace($"Total users matched: {matchDict.Count}");
            }
            catch (Exception ex)
            {
                logger.LogWarning($"Failed to fetch MS Teams users: {ex}");
                // Setting the client to null makes the next EnsureGraphClientReady call build a
                // new one. matchDict and the delta link are left as they are, so presence polling
                // goes on with the last match.
                graphClient = null;

                await PublishTelemetryDataAsync("Failed to fetch users from MS Teams.").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Posts one batch of Graph user ids and follows any nextLink by posting the same body to
        /// it. Every presence that has an id is queued onto the shared queue, and exceptions pass
        /// up to UpdatePresenceAsync.
        /// </summary>
        private async Task UpdatePresenceBatch(IEnumerable<string> ids, ConcurrentQueue<MsGraphPresence> presenceUpdateQ)
        {
            var requestBody = new MsGraphCloudCommunicationsGetPresencesByUserIdRequestBody()
            {
                Ids = ids
            };
            var request = new BaseRequest(graphClient.BaseUrl + "/communications/getPresencesByUserId", graphClient, null)
            {
                Method = HttpMethods.POST,
                ContentType = "application/json"
            };

            MsGraphGetPresencesByUserIdsResponse reply = await request.SendAsyncNewtonsoft<MsGraphGetPresencesByUserIdsResponse>(logger, requestBody).ConfigureAwait(false);
            while (reply?.Presences != null)
            {
                foreach (var presence in reply.Presences)
                {
                    // A presence without an id cannot be tied to a matched user, so it is logged
                    // and dropped.
                    if (string.IsNullOrEmpty(presence?.Id))
                        logger.LogWarning("Got Graph presence with null userId");
                    else
                    {
                        logger.LogTrace($"Graph Presence: UserId={presence.Id} Activity={presence.Activity}, Availability={presence.Availability}");
                        presenceUpdateQ.Enqueue(presence);
                    }
                }

                if (string.IsNullOrEmpty(reply.ODataNextLink))
                    break;

                request = new BaseRequest(reply.ODataNextLink, graphClient, null)
                {
                    Method = HttpMethods.POST
                };
                reply = await request.SendAsyncNewtonsoft<MsGraphGetPresencesByUserIdsResponse>(logger, requestBody).ConfigureAwait(false);
            }
        }

        private async Task UpdatePresenceAsync()
        {
            logger.LogTrace("MsTeams: UpdatePresenceAsync called");

            // Reads the field once so the whole pass works on one match dictionary even if
            // FetchUsersAsync assigns a new one in the meantime.
            var localMatchDict = matchDict;
            if (localMatchDict == null || localMatchDict.Count < 1)
            {
                logger.LogTrace("User matching list is not ready or empty, skipping Graph presence update");
                return;
            }

            ConcurrentQueue<MsGraphPresence> presenceUpdateQ = new ConcurrentQueue<MsGraphPresence>();
            try
            {
                EnsureGraphClientReady();

                string[] matchingKeys = localMatchDict.Keys.ToArray();
                int totalKeys = matchingKeys.Length;
                // Batches use 1-based positions. With 1400 matched ids and a batch size of 650,
                // the requests cover 1-650, 651-1300 and 1301-1400, and Skip(ix - 1) turns each
                // start into a 0-based offset.
                for (int ix = 1; ix <= totalKeys; ix += MsGraphPresencesPerRequest)
                {
                    int ixLast = Math.Min(totalKeys, ix + MsGraphPresencesPerRequest - 1);
                    logger.LogTrace($"Requesting Graph presence for matches {ix}-{ixLast} of {totalKeys}");
                    await UpdatePresenceBatch(matchingKeys.Skip(ix - 1).Take(ixLast - ix + 1), presenceUpdateQ);
                }
            }
            catch (Exception ex)
            {
                // A failed batch abandons the whole pass, including presences already queued, and
                // nothing is sent to CDS.
                logger.LogWarning($"Failed to fetch MS Teams presence: {ex}");
                graphClient = null;

                await PublishTelemetryDataAsync("Failed to fetch presence from MS Teams").ConfigureAwait(false);
                return;
            }

            logger.LogTrace("Converting into VelvodexWare presence publications");

            // Presences are keyed by Graph user id and mapped to a nullable VelvodexWare value.
            // The tracker receives them together with the match dictionary and returns the
            // publications to send.
            CdsRestApiLocalUserPresencePublication[] publications = presenceTracker
                .Update(localMatchDict, presenceUpdateQ.ToDictionary(qi => qi.Id, qi => VelvodexPresenceFromTeamsPresence(qi)))
                .ToArray();

            if (publications.Length < 1)
            {
                logger.LogTrace("Nothing to publish to VelvodexWare");

                await PublishTelemetryDataAsync("No changes").ConfigureAwait(false);
                return;
            }

            logger.LogTrace("Publishing presence to VelvodexWare");
            try
            {
                await cdsCache.RestApiAccess.PostManyPresencePublicationsAsync(publications).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Exception while sending presence to CDS: " + ex.Message + "\nResetting the CDS cache.");
                // After a failed post the tracker is reset, and the telemetry line below still
                // reports how many publications were attempted.
                presenceTracker.ResetCache();
            }

            await PublishTelemetryDataAsync($"{publications.Length} publications sent").ConfigureAwait(false);
        }

        /// <summary>
        /// Update publications with empty presence, clearing up presence from MS Teams.
        /// </summary>
        private async Task CleanUpPresenceAsync()
        {
            // Passing empty match and presence dictionaries asks the tracker for publications with
            // no users matched. A failed post is only logged, since this runs at the end of
            // GetMainTask.
            CdsRestApiLocalUserPresencePublication[] publications = presenceTracker
                .Update(new Dictionary<string, VelvodexWareUserId>(), new Dictionary<string, int?>())
                .ToArray();

            if (publications.Length < 1)
            {
                logger.LogTrace("No clean-ups to publish to VelvodexWare");
                return;
            }

            logger.LogTrace("Publishing presence clean-ups to VelvodexWare");
            try
            {
                await cdsCache.RestApiAccess.PostManyPresencePublicationsAsync(publications).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Exception while sending presence clean-ups to CDS: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Reports the status message together with the current service-enabled flag and the local
        /// time. Exceptions are logged and swallowed so that telemetry never breaks a loop pass.
        /// </summary>
        private async Task PublishTelemetryDataAsync(string statusMessage)
        {
            try
            {
                await cdsCache.RestApiAccess.PostTelemetryAsync(cdsCache.ServiceConfiguration.ServiceEnabled, DateTimeOffset.Now, statusMessage).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning("Exception while sending telemetry data to CDS: " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Maps a Teams activity to a VelvodexWare presence code using case-insensitive substring
        /// tests: speaking first, then do-not-disturb, then away. For example, "InAConferenceCall"
        /// contains a speaking entry and gives 2, "Busy" matches only the away set and gives 3, and
        /// "Available" matches none and gives null.
        /// </summary>
        private static int? VelvodexPresenceFromTeamsPresence(MsGraphPresence teamsPresence)
        {
            // https://docs.microsoft.com/en-us/graph/api/resources/presence?view=graph-rest-beta#properties

            string activity = teamsPresence.Activity.ToLower(CultureInfo.InvariantCulture);

            if (SpeakingActivities.Any(sa => activity.Contains(sa)))
            {
                return 2;   // LP_TALKING
            }
            if (DoNotDisturbActivities.Any(sa => activity.Contains(sa)))
            {
                return 4;   // LP_BUSY
            }
            if (AwayActivities.Any(sa => activity.Contains(sa)))
            {
                return 3;   // LP_AWAY
            }
            return null;    // LP_NORMAL
        }

        private void EnsureGraphClientReady()
        {
            if (cdsCache.ServiceConfiguration.MsTeamsConfigChanged && graphClient != null)
                // MS Teams config changed. Make sure the graph client is created with the latest settings.
                graphClient = null;

            if (graphClient != null)
                return;

            var authProvider = new IntegratedWindowsAuthenticationProvider(cdsCache.ServiceConfiguration, logger, eventLogger);
            graphClient = new BaseClient(graphUrl, authProvider);
            // Clearing the flag here means one configuration change leads to exactly one rebuild,
            // not a rebuild on every call.
            cdsCache.ServiceConfiguration.MsTeamsConfigChanged = false;
        }
    }
}
