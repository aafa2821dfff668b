/*
 * Builds Microsoft Graph clients for reading and writing presence data, each bound to its own
 * MSAL-based authentication provider. GraphClientRead and GraphClientWrite each wrap a BaseClient
 * made from a base URL and a provider, and the Graph SDK calls that provider's
 * AuthenticateRequestAsync to put a bearer token on outgoing requests. The read provider uses a
 * public client with delegated scopes: it tries a cached account first, then username/password or
 * interactive sign-in. The write provider uses a confidential client with a client secret and the
 * client-credentials flow. In both providers, a caught MSAL failure is logged to the event logger
 * and the request goes out without an Authorization header.
 */
using Velvodex.Core.PresenceSync.Contracts.Interfaces;

namespace Velvodex.Core.PresenceSync.MsTeamsRestClient
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    using Microsoft.Graph;
    using Microsoft.Identity.Client;

    /// <summary>
    /// CreateAuthenticationProvider must run before Client is used, and ClearClient sets Client
    /// back to null, so it has to be created again before the next use.
    /// </summary>
    internal class GraphClientRead : IGraphClient
    {
        public IBaseClient Client { get; private set; }

        public bool CreateAuthenticationProvider(IPresenceSyncConfiguration presenceSyncConfiguration, ILogger logger, IEventLogger eventLogger, string baseUrl)
        {
            logger.LogTrace("SetAuthenticationProvider for GraphClientRead called.");
            var authenticationProvider = new IntegratedWindowsAuthenticationReadProvider(presenceSyncConfiguration, logger, eventLogger);
            Client = new BaseClient(baseUrl, authenticationProvider);

            // A constructor call never yields null, so this returns true whenever it returns; a
            // failure inside the provider or BaseClient surfaces as an exception instead.
            return Client != null;
        }

        public void ClearClient()
        {
            Client = null;
        }
    }

    /// <summary>
    /// Matches GraphClientRead except for the provider it builds, which authenticates as the
    /// application rather than as a user.
    /// </summary>
    internal class GraphClientWrite : IGraphClient
    {
        public IBaseClient Client { get; private set; }

        public bool CreateAuthenticationProvider(IPresenceSyncConfiguration presenceSyncConfiguration, ILogger logger, IEventLogger eventLogger, string baseUrl)
        {
            logger.LogTrace("SetAuthenticationProvider for GraphClientWrite called.");
            IAuthenticationProvider authenticationProvider = new IntegratedWindowsAuthenticationWriteProvider(presenceSyncConfiguration, logger, eventLogger);
            Client = new BaseClient(baseUrl, authenticationProvider);

            return Client != null;
        }

        public void ClearClient()
        {
            Client = null;
        }
    }

    public class IntegratedWindowsAuthenticationReadProvider : IAuthenticationProvider
    {
        // Initialize the Public Client application
        private readonly IPublicClientApplication app;

        private readonly IEventLogger eventLogger;

        private readonly ILogger logger;

        private readonly IPresenceSyncConfiguration serviceConfiguration;

        public IntegratedWindowsAuthenticationReadProvider(IPresenceSyncConfiguration config, ILogger aLogger, IEventLogger aEventLogger)
        {
            this.logger = aLogger;
            this.eventLogger = aEventLogger;
            this.serviceConfiguration = config;

            this.logger.LogInformation($"Initializing integrated Windows authentication read provider against <{config.MsTeamsAzureAdInstanceUrl}> with appId={config.MsTeamsAppGuid}");

            // The app is built once per provider, so its in-memory token cache and accounts last
            // across every request this provider authenticates.
            this.app = PublicClientApplicationBuilder.Create(config.MsTeamsAppGuid)
                .WithAuthority(new Uri(config.MsTeamsAzureAdInstanceUrl))
                .WithRedirectUri("http://localhost/")
                .Build();
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            this.logger.LogTrace("AuthenticateRequestAsync");

            // Delegated scopes for reading the signed-in user, basic profiles of all users, and
            // presence.
            string[] scopes = { "User.Read", "User.ReadBasic.All", "Presence.Read", "Presence.Read.All" };

            // The account list comes from this app's token cache, so it stays empty until a first
            // interactive or username/password sign-in succeeds.
            var accounts = (await this.app.GetAccountsAsync()).ToList();

            AuthenticationResult authResult = null;
            // The silent call sits outside the try block, so an MSAL exception here, such as one
            // that demands new user interaction, reaches the caller instead of being logged.
            if (accounts.Any())
            {
                // Get tokens from cache
                authResult = await this.app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync().ConfigureAwait(false);
                this.logger.LogTrace("Cached Token acquired");
            }
            else
            {
                try
                {
                    // An empty or null configured user name selects interactive sign-in; any other
                    // value is sent with the configured password.
                    if (string.IsNullOrEmpty(this.serviceConfiguration.MsTeamsUserName))
                    {
                        authResult = await this.app.AcquireTokenInteractive(scopes).ExecuteAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        authResult = await this.app.AcquireTokenByUsernamePassword(scopes, this.serviceConfiguration.MsTeamsUserName, this.serviceConfiguration.MsTeamsPassword).ExecuteAsync().ConfigureAwait(false);
                    }

                    this.logger.LogTrace("Token acquired");
                }
                catch (MsalUiRequiredException msalUiRequiredException)
                {
                    // Each handler only logs, leaving authResult null; exceptions of any other
                    // type still propagate.
                    eventLogger.LogError($"Consent required from user or admin: {msalUiRequiredException.ErrorCode}, {msalUiRequiredException.Message}");
                }
                catch (MsalServiceException msalServiceException)
                {
                    eventLogger.LogError($"Please use tenant-specific endpoint: {msalServiceException.ErrorCode}, {msalServiceException.Message}");
                }
                catch (MsalClientException msalClientException)
                {
                    eventLogger.LogError($"Could not identify logged-in user: {msalClientException.ErrorCode}, {msalClientException.Message}");
                }
            }

            // A null result means no Authorization header is set, and the request is still sent
            // unauthenticated.
            if (authResult != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
            }
        }
    }

    /// <summary>
    /// Authenticates as the application itself, using the client secret from configuration, with no
    /// user account involved.
    /// </summary>
    public class IntegratedWindowsAuthenticationWriteProvider : IAuthenticationProvider
    {
        private readonly IConfidentialClientApplication app;

        private readonly IEventLogger eventLogger;

        private readonly ILogger logger;

        public IntegratedWindowsAuthenticationWriteProvider(IPresenceSyncConfiguration config, ILogger aLogger, IEventLogger aEventLogger)
        {
            this.logger = aLogger;
            this.eventLogger = aEventLogger;

            this.logger.LogInformation($"Initializing integrated Windows authentication write provider against <{config.MsTeamsAzureAdInstanceUrl}> with appId={config.MsTeamsAppGuid}");

            this.app = ConfidentialClientApplicationBuilder.Create(config.MsTeamsAppGuid)
                .WithAuthority(new Uri(config.MsTeamsAzureAdInstanceUrl))
                .WithRedirectUri("http://localhost/")
                .WithClientSecret(config.MsTeamsClientSecret)
                .Build();
        }

        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            this.logger.LogTrace("AuthenticateRequestAsync");

            // The ".default" scope asks for every application permission already granted to the
            // app registration.
            string[] scopes = { "https://graph.microsoft.com/.default" };

            AuthenticationResult authResult = null;
            try
            {
                // The client-credentials flow; MSAL serves a cached app token from this app
                // instance until it nears expiry, then fetches a new one.
                authResult = await this.app.AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);
                this.logger.LogTrace("Token acquired");
            }
            catch (MsalUiRequiredException msalUiRequiredException)
            {
                eventLogger.LogError($"Consent required from user or admin: {msalUiRequiredException.ErrorCode}, {msalUiRequiredException.Message}");
            }
            catch (MsalServiceException msalServiceException)
            {
                eventLogger.LogError($"Please use tenant-specific endpoint: {msalServiceException.ErrorCode}, {msalServiceException.Message}");
            }
            catch (MsalClientException msalClientException)
            {
                eventLogger.LogError($"Could not identify logged-in user: {msalClientException.ErrorCode}, {msalClientException.Message}");
            }

            // As in the read provider, a failed acquisition leaves the request without a bearer
            // token.
            if (authResult != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
            }

        }
    }

}
