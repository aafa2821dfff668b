/*
 * Attaches a Microsoft Graph bearer token to each outgoing request, using one MSAL public client
 * that the constructor builds from the configured app id and authority. Each call first tries a
 * silent token for the first cached account. If there is none, it signs in interactively or with
 * the configured user name and password. Failures of the three caught MSAL exception types go to
 * the event logger, and the request is left without an Authorization header.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Velvodex.Core.PresenceSync.Cds;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace Velvodex.Core.PresenceSync.MsTeams.MsTeams
{
  /// <summary>
  /// Handles Delegated User authentication with Integrated Windows Authentication for Microsoft.Graph
  /// </summary>
  public class IntegratedWindowsAuthenticationProvider : IAuthenticationProvider
  {
    private readonly ILogger logger;
    private readonly ILogger<EventLog> eventLogger;
    private readonly IPublicClientApplication app;
    private readonly IServiceConfiguration serviceConfiguration;

    public IntegratedWindowsAuthenticationProvider(IServiceConfiguration config, ILogger aLogger, ILogger<EventLog> aEventLogger)
    {
      this.logger = aLogger;
      this.eventLogger = aEventLogger;
      this.serviceConfiguration = config;

      this.logger.LogTrace("Initializing Integrated Windows authentication against <" + config.MsTeamsAzureAdInstanceUrl + "> with appId=" + config.MsTeamsAppGuid);

      this.app = PublicClientApplicationBuilder
        .Create(config.MsTeamsAppGuid)
        .WithAuthority(new Uri(config.MsTeamsAzureAdInstanceUrl), true)
        .WithRedirectUri("http://localhost/")
        .Build();
    }

    public async Task AuthenticateRequestAsync(HttpRequestMessage request)
    {
      // The same four delegated scopes are requested on every path.
      var scopes = new string[] { "User.Read", "User.ReadBasic.All", "Presence.Read", "Presence.Read.All" };
      var accounts = (await this.app.GetAccountsAsync()).ToList();

      AuthenticationResult authResult = null;

      // Only the first cached account is used. The silent call is outside the try block, so any
      // exception it throws goes to the caller and is not written to the event log.
      if (accounts.Any())
      {
        authResult = await this.app.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync().ConfigureAwait(false);
        this.logger.LogTrace("Cached Token acquired");
      }
      else
      {
        try
        {
          // An empty or missing user name selects an interactive prompt. Otherwise the configured
          // user name and password are sent.
          if (String.IsNullOrEmpty(this.serviceConfiguration.MsTeamsUserName))
          {
            authResult = await this.app.AcquireTokenInteractive(scopes)
              .ExecuteAsync().ConfigureAwait(false);
          }
          else
          {
            authResult = await this.app.AcquireTokenByUsernamePassword(scopes, this.serviceConfiguration.MsTeamsUserName, this.serviceConfiguration.MsTeamsPassword)
              .ExecuteAsync().ConfigureAwait(false);
          }

          this.logger.LogTrace("Token acquired");
        }
        catch (MsalUiRequiredException ex)
        {
          this.eventLogger.LogError("Consent required from user or admin: " + ex.ErrorCode + ", " + ex.Message);
        }
        catch (MsalServiceException ex)
        {
          this.eventLogger.LogError("Please use tenant-specific endpoint: " + ex.ErrorCode + ", " + ex.Message);
        }
        catch (MsalClientException ex)
        {
          this.eventLogger.LogError("Could not identify logged-in user: " + ex.ErrorCode + ", " + ex.Message);
        }
      }

      // authResult stays null when one of the catch blocks ran.
      if (authResult != null)
      {
        request.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
      }
    }
  }
}
