/*
 * Keeps this service in step with the CDS: it opens a websocket to the CDS, and it reloads the
 * local site's employees into the user cache at a fixed period. Each websocket notification is
 * routed by its Type string to a handler. The handler deserializes the JSON in Data and raises one
 * of the three events, or passes the data to the presence sync configuration. LocalSiteId is
 * shared by the employee filter and the presence filter. It stays 0 until StartUserSync has
 * resolved it, so presence notifications handled before then are compared against 0.
 */
namespace Velvodex.Core.PresenceSync.Cds
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Logging;

    using Newtonsoft.Json;

    using Velvodex.Core.CdsRestClient;
    using Velvodex.Core.CdsRestClient.Model;
    using Velvodex.Core.PresenceSync.Contracts.Interfaces;
    using Velvodex.Core.PresenceSync.Contracts.Model;

    /// <summary>
    /// The cds api communication subsystem implementation
    /// </summary>
    public class CdsSubsystem : ICdsSubsystem
    {
        /// <summary>
        /// Configuration key for the CDS host name; when it is absent the constructor falls back to
        /// "localhost".
        /// </summary>
        private const string KeyVelvodexWareServer = "CdsServer";

        /// <summary>
        /// Configuration key for the user list reload period; when it is absent the constructor
        /// uses 30 seconds.
        /// </summary>
        private const string KeyVelvodexUserListReloadPeriodInSeconds = "CdsUserListReloadPeriodInSeconds";

        private readonly ICdsRestApiAccess cdsRestApiAccess;

        private readonly CdsWebSockets cdsWebSockets;

        private readonly ILogger<CdsSubsystem> logger;

        private readonly IPresenceSyncConfiguration presenceSyncConfiguration;

        private readonly IUserCache syncUserCache;

        /// <summary>
        /// Reload period in seconds, handed to the looper in StartUserSync.
        /// </summary>
        private readonly int userListPeriodSeconds;

        public CdsSubsystem(
            ILogger<CdsSubsystem> aLogger,
            IConfiguration configuration,
            IUserCache aSyncUserCache,
            ICdsRestApiAccess aCdsRestApiAccess,
            IPresenceSyncConfiguration aPresenceSyncConfiguration)
        {
            this.logger = aLogger;
            this.syncUserCache = aSyncUserCache;
            this.cdsRestApiAccess = aCdsRestApiAccess;
            this.presenceSyncConfiguration = aPresenceSyncConfiguration;

            this.logger.LogTrace("Initializing the CDS subsystem");

            string velvodexWareHostname = configuration.GetValue(KeyVelvodexWareServer, "localhost");
            this.userListPeriodSeconds = configuration.GetValue(KeyVelvodexUserListReloadPeriodInSeconds, 30);

            CdsRestApiConfiguration apiConfiguration = new CdsRestApiConfiguration(configuration);
            // The websocket URI is built from the REST API configuration and the configured host
            // name.
            this.cdsWebSockets = new CdsWebSockets(this.logger, apiConfiguration.GetUriWebSocket(velvodexWareHostname), cdsRestApiAccess);
            // The handler is attached here, in the constructor, so it is already in place before
            // Connect starts the socket.
            this.cdsWebSockets.OnNotifyCallback += this.CdsWebSockets_OnNotifyCallback;

            this.logger.LogTrace($"CDS subsystem initialization is done: ServiceEnabled = {this.presenceSyncConfiguration.ServiceEnabled}");
        }

        /// <summary>
        /// Written only by GetLocalSiteId, which sets the REST value or falls back to 1; it is 0
        /// before that runs.
        /// </summary>
        private int LocalSiteId { get; set; }

        public event NotifyVelvodexPresenceChangedCallback OnNotifyVelvodexPresenceChanged;

        public event System.EventHandler OnNotifyConfigurationChanged;

        public event System.EventHandler OnNotifyIpPbxServerStarted;

        public void Connect(CancellationToken stoppingToken)
        {
            this.cdsWebSockets.ConnectAsync(stoppingToken);
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await and runs on in the
        /// background. The site id is resolved before the first fetch because FetchEmployeesAsync
        /// filters on it. Cancellation is only logged as a stop when the token was actually
        /// cancelled; any other failure is logged as an error. In every case the finally block
        /// clears the Velvodex users from the cache.
        /// </summary>
        public async void StartUserSync(CancellationToken stoppingToken)
        {
            try
            {
                await this.GetLocalSiteId();
                // Repeats FetchEmployeesAsync under the name "CdsUserList" at the configured
                // period until the token is cancelled.
                await Common.Looper.LoopAsync(this.FetchEmployeesAsync, "CdsUserList", this.userListPeriodSeconds, 0, this.logger, stoppingToken);
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                this.logger.LogTrace("CDS user sync has been stopped");
            }
            catch (System.Exception e)
            {
                this.logger.LogError(e, "CDS user sync has ended with a failure");
            }
            finally
            {
                this.syncUserCache.ClearVelvodexUsers();
            }
        }

        private async System.Threading.Tasks.Task FetchEmployeesAsync()
        {
            // Requests the whole employee range and keeps only employees of the local site with
            // EmployeeId > 0. A null EmployeeId fails that lifted comparison, so
            // GetValueOrDefault(-1) never yields -1 here. Where and Select are deferred, so the
            // filter runs when the cache enumerates the sequence.
            System.Collections.Generic.IEnumerable<VelvodexWareUser> velvodexUsers = (await this.cdsRestApiAccess.GetEmployeesAsync(0, int.MaxValue).ConfigureAwait(false))
                .Where(employee => employee.SiteId == this.LocalSiteId && employee.EmployeeId > 0)
                .Select(user => new VelvodexWareUser { UserId = user.EmployeeId.GetValueOrDefault(-1), Name = user.Name, Mail = CdsRestApiHelper.Email(user) });

            this.syncUserCache.AddOrUpdateVelvodexUsers(velvodexUsers);
        }

        /// <summary>
        /// Dispatches on an exact, case-sensitive match of the Type string, and any type not listed
        /// is only logged. Exceptions from deserialization, from configuration updates or from
        /// event subscribers are logged here instead of reaching the websocket code.
        /// </summary>
        private void CdsWebSockets_OnNotifyCallback(CdsWebSockets sender, CdsRestApiNotificationEvent notify)
        {
            try
            {
                this.logger.LogInformation("OnNotifyCallback: " + notify.Type);
                if (notify.Type.Equals("ServiceSetting[]"))
                {
                    this.HandleServiceSettingsChanged(notify);
                }
                else if (notify.Type.Equals("PresenceSyncServiceConfiguration"))
                {
                    this.HandleConfigurationChanged(notify);
                }
                else if (notify.Type.Equals("UserPresence"))
                {
                    this.HandleUserPresenceChanged(notify);
                }
                else if (notify.Type.Equals("ServerStatus"))
                {
                    this.HandleServerStatusChanged(notify);
                }
            }
            catch (System.AggregateException aggEx)
            {
                // Flatten lifts nested inner exceptions to a single level, so the log shows them
                // all.
                this.logger.LogError(aggEx.Flatten(), "Failure on processing CdsRestApiNotificationEvent " + notify.Event + " " + notify.Type);
            }
            catch (System.Exception e)
            {
                this.logger.LogError(e, "Failure on processing CdsRestApiNotificationEvent " + notify.Event + " " + notify.Type);
            }
        }

        private void HandleServerStatusChanged(CdsRestApiNotificationEvent notify)
        {
            CdsRestApiServerStatus serverStatus = JsonConvert.DeserializeObject<CdsRestApiServerStatus>(notify.Data);
            // Only an active status raises OnNotifyIpPbxServerStarted; an inactive one is dropped
            // without a log entry.
            if (!serverStatus.Active)
            {
                return;
            }

            this.logger.LogDebug("IpPbxServer has been started");
            this.OnNotifyIpPbxServerStarted?.Invoke(this, System.EventArgs.Empty);
        }

        private void HandleUserPresenceChanged(CdsRestApiNotificationEvent notify)
        {
            CdsRestApiUserPresence userPresence = JsonConvert.DeserializeObject<CdsRestApiUserPresence>(notify.Data);
            // Presence for another site is ignored. While LocalSiteId is still 0, a presence with
            // siteId 1 is dropped here.
            if (userPresence.SiteId != this.LocalSiteId)
            {
                this.logger.LogTrace($"Received Velvodex presence for user with siteId {userPresence.SiteId} does not match local siteId {this.LocalSiteId} -> do not handle");
                return;
            }

            this.logger.LogDebug($"Receiving Velvodex user presence: UserId={userPresence.UserId}, Presence Status: {userPresence.PresenceStatus}");
            // The delegate takes a sequence, so the single presence is wrapped in a one-element
            // list.
            this.OnNotifyVelvodexPresenceChanged?.Invoke(new List<CdsRestApiUserPresence> { userPresence });
        }

        private void HandleServiceSettingsChanged(CdsRestApiNotificationEvent notify)
        {
            CdsRestApiServiceSetting[] serviceSettings = JsonConvert.DeserializeObject<CdsRestApiServiceSetting[]>(notify.Data);
            // In PresenceSyncConfiguration this overload always returns false, so this
            // notification type never raises OnNotifyConfigurationChanged.
            if (this.presenceSyncConfiguration.ApplyChangedSettings(serviceSettings))
            {
                this.OnNotifyConfigurationChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        private void HandleConfigurationChanged(CdsRestApiNotificationEvent notify)
        {
            CdsRestApiPresenceSyncServiceConfiguration presenceSyncSettings =
                JsonConvert.DeserializeObject<CdsRestApiPresenceSyncServiceConfiguration>(notify.Data);

            // The event is raised only when at least one stored value differed and was replaced.
            if (this.presenceSyncConfiguration.ApplyChangedSettings(presenceSyncSettings))
            {
                this.OnNotifyConfigurationChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        private async System.Threading.Tasks.Task GetLocalSiteId()
        {
            try
            {
                int localSiteId = await this.cdsRestApiAccess.GetLocalSiteIdAsync();
                this.LocalSiteId = localSiteId;
            }
            catch (System.Exception)
            {
                // Any failure of the REST call leads to site 1. Only the message is logged; the
                // exception itself is not passed to the logger.
                this.logger.LogError($"Cannot determine the local site id. Using default '1'.");
                this.LocalSiteId = 1;
            }
        }
    }
}
