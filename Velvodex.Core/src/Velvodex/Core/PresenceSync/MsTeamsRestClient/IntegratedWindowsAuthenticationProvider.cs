/*
 * Builds an MSAL confidential client from presence-sync configuration and uses it to attach
 * app-only bearer tokens to outgoing Microsoft Graph requests. The constructor picks a client
 * secret or a certificate according to the configured credential type and rejects any other value,
 * so the client exists before any request is handled. Each AuthenticateRequestAsync call asks that
 * client for a Graph token and writes it into the request's Authorization header. Token failures
 * go to the event logger and leave the request without a header instead of throwing.
 */
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Velvodex.Core.PresenceSync.Contracts.Interfaces;
using Velvodex.Core.PresenceSync.Contracts.Model;

namespace Velvodex.Core.PresenceSync.MsTeamsRestClient
{
    /// <summary>
    ///   An <see cref="IAuthenticationProvider" /> that authenticates with the configured client credentials.
    /// </summary>
    public class IntegratedWindowsAuthenticationProvider : IAuthenticationProvider
    {
        /// <summary>
        /// Built once in the constructor and shared by every request, so tokens come from this one
        /// client for the provider's lifetime.
        /// </summary>
        readonly IConfidentialClientApplication app;

        readonly IEventLogger eventLogger;
        readonly ILogger logger;

        /// <summary>
        ///   Creates a new <see cref="IntegratedWindowsAuthenticationProvider" /> instance.
        /// </summary>
        /// <param name="config">
        ///   The <see cref="IPresenceSyncConfiguration" /> containing the values needed to connect with the authentication
        ///   service.
        /// </param>
        /// <param name="aLogger">The logging system to use</param>
        /// <param name="aEventLogger">The event log that receives authentication failures</param>
        public IntegratedWindowsAuthenticationProvider(IPresenceSyncConfiguration config, ILogger aLogger, IEventLogger aEventLogger)
        {
            logger = aLogger;
            eventLogger = aEventLogger;
            logger.LogInformation(
                $"Initializing integrated Windows authentication write provider against <{config.MsTeamsAzureAdInstanceUrl}> with appId={config.MsTeamsAppGuid} and credential type : {config.MsTeamsCredentialType}");

            // Password and Certificate differ only in the credential attached to the builder;
            // authority and redirect URI are the same for both.
            switch (config.MsTeamsCredentialType)
            {
                case CredentialType.None:
                    throw new ArgumentException("Invalid credential type");

                case CredentialType.Password:
                    app = ConfidentialClientApplicationBuilder.Create(config.MsTeamsAppGuid)
                        .WithAuthority(new Uri(config.MsTeamsAzureAdInstanceUrl), true)
                        .WithRedirectUri("http://localhost/")
                        .WithClientSecret(config.MsTeamsClientSecret)
                        .Build();
                    break;

                case CredentialType.Certificate:
                    app = ConfidentialClientApplicationBuilder.Create(config.MsTeamsAppGuid)
                        .WithAuthority(new Uri(config.MsTeamsAzureAdInstanceUrl), true)
                        .WithRedirectUri("http://localhost/")
                        .WithCertificate(config.MsTeamsClientCertificate)
                        .Build();
                    break;

                // Catches any enum value added later, so the provider never ends up with a null
                // client.
                default:
                    throw new ArgumentException("Invalid credential type");
            }
        }

        public async Task AuthenticateRequestAsync(System.Net.Http.HttpRequestMessage request)
        {
            logger.LogTrace("AuthenticateRequestAsync");
            // The .default scope requests whatever application permissions the app registration
            // has been granted, as client-credential flows require.
            string[] scopes = {"https://graph.microsoft.com/.default"};
            AuthenticationResult authResult = null;
            try
            {
                // AcquireTokenForClient is the app-only flow: no user is involved.
                authResult = await app.AcquireTokenForClient(scopes)
                    .ExecuteAsync()
                    .ConfigureAwait(false);

                logger.LogTrace("Token acquired");
            }
            catch (MsalUiRequiredException e)
            {
                // MsalUiRequiredException derives from MsalServiceException, so this catch must
                // stay ahead of the next one to be reached.
                eventLogger.LogError("Consent required from user or admin: " + e.ErrorCode + ", " + e.Message);
            }
            catch (MsalServiceException e)
            {
                eventLogger.LogError("Please use tenant-specific endpoint: " + e.ErrorCode + ", " + e.Message);
            }
            catch (MsalClientException e)
            {
                eventLogger.LogError("Could not identify logged-in user: " + e.ErrorCode + ", " + e.Message);
            }


            // A null result means one of the handled MSAL errors occurred; the request still goes
            // out, just unauthenticated, and the caller sees the server's rejection.
            if (authResult != null)
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("bearer", authResult.AccessToken);
            }
        }
    }
}
