/*
 * Supplies Graph requests with an app-only bearer token obtained through the MSAL
 * client-credentials flow, using either a client secret or a certificate. Each constructor builds
 * the confidential client app through Create and records in a performance counter how many days
 * the credential stays valid. AuthenticateRequestAsync runs once per request: it acquires a token,
 * updates the importer's shared credential status and login counters, and sets the Authorization
 * header only when a token was obtained. If acquisition fails with an MSAL error, the request goes
 * out without that header.
 */
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security;
using RenviLix.Security.OpenIdConnect;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;

namespace RenviLix.Server.UserSync
{
	public class ServiceUserAuthenticationProvider : IAuthenticationProvider
	{
		/// <summary>
		/// Built once per instance, and every token request goes through it.
		/// </summary>
		private readonly IConfidentialClientApplication _app;

		private readonly Credentials _credentials;

		private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.FederatedSync, typeof(ServiceUserAuthenticationProvider));

		/// <summary>
		/// Expiry of the last token acquired, used to tell a new token from one already seen; it is
		/// null until the first success.
		/// </summary>
		private DateTimeOffset? _expires;

		/// <summary>
		/// Decrypts the stored secret or certificate with the default encryption certificate and
		/// chooses the MSAL credential by type; any type other than password or certificate throws
		/// SecurityException.
		/// </summary>
		public ServiceUserAuthenticationProvider(FederationEndpoint endpoint, Credentials credentials)
		{
			string authorizationEndpoint = OpenIdConnectConfigurationProvider.GetOpenIdConnectConfiguration(endpoint.MetadataDocument).AuthorizationEndpoint;
			ClassTrace.Trace("()", "Initializing app authentication against <" + authorizationEndpoint + "> with appId=" + endpoint.ApplicationId);
			_credentials = credentials;
			if (credentials.CredentialType == CredentialType.Password)
			{
				string password = credentials.GetPassword(EncryptionCertificateProvider.GetDefault());
				_app = Create(endpoint.ApplicationId, endpoint.DomainId).WithClientSecret(password)
					.WithRedirectUri("http://localhost/")
					.Build();
				// A secret has no expiry date here, so the days counter is pinned to int.MaxValue.
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginCertificateDays, int.MaxValue);
				return;
			}
			if (credentials.CredentialType == CredentialType.Cert)
			{
				System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = credentials.GetCertificate(EncryptionCertificateProvider.GetDefault());
				_app = Create(endpoint.ApplicationId, endpoint.DomainId).WithCertificate(certificate)
					.WithRedirectUri("http://localhost/")
					.Build();
				// Days left until the certificate's NotAfter, counted from midnight today and
				// truncated: 30.6 days gives 30, and an expired certificate gives a negative
				// value.
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginCertificateDays, (int)certificate.NotAfter.Subtract(DateTime.Today).TotalDays);
				return;
			}
			throw new SecurityException("Invalid credential type");
		}

		/// <summary>
		/// Behaves like the password case of the first constructor, but takes the secret already in
		/// plain text.
		/// </summary>
		public ServiceUserAuthenticationProvider(IpPbx.Configuration.Model.Entities.FederationEndpointConfiguration config, string clientSecret)
		{
			string authorizationEndpoint = OpenIdConnectConfigurationProvider.GetOpenIdConnectConfiguration(config.MetadataDocument).AuthorizationEndpoint;
			ClassTrace.Trace("()", "Initializing app authentication against <" + authorizationEndpoint + "> with appId=" + config.ApplicationId);
			_app = Create(config.ApplicationId, config.DomainId).WithClientSecret(clientSecret)
				.WithRedirectUri("http://localhost/")
				.Build();
			FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginCertificateDays, int.MaxValue);
		}

		/// <summary>
		/// Behaves like the certificate case of the first constructor, but takes the certificate
		/// directly.
		/// </summary>
		public ServiceUserAuthenticationProvider(IpPbx.Configuration.Model.Entities.FederationEndpointConfiguration config, System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate)
		{
			string authorizationEndpoint = OpenIdConnectConfigurationProvider.GetOpenIdConnectConfiguration(config.MetadataDocument).AuthorizationEndpoint;
			ClassTrace.Trace("()", "Initializing app authentication against <" + authorizationEndpoint + "> with appId=" + config.ApplicationId);
			_app = Create(config.ApplicationId, config.DomainId).WithCertificate(clientCertificate)
				.WithRedirectUri("http://localhost/")
				.Build();
			FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginCertificateDays, (int)clientCertificate.NotAfter.Subtract(DateTime.Today).TotalDays);
		}

		/// <summary>
		/// The client signs in at the tenant's Microsoft sign-in address, or at the OpenID Connect authority that the
		/// setting EntraIdAuthorityUrl names when it is set.
		/// </summary>
		private static ConfidentialClientApplicationBuilder Create(string applicationId, string tenantId)
		{
			string authority = Properties.Settings.Default.EntraIdAuthorityUrl;
			var builder = ConfidentialClientApplicationBuilder.Create(applicationId);
			// An empty setting counts as unset, the same as a missing one.
			return string.IsNullOrEmpty(authority) ? builder.WithTenantId(tenantId) : builder.WithOidcAuthority(authority);
		}

		public async Task AuthenticateRequestAsync(HttpRequestMessage request)
		{
			// The .default scope asks for the Graph application permissions already granted to the
			// app rather than for named scopes.
			string[] scopes = new string[1] { "https://graph.microsoft.com/.default" };
			AuthenticationResult authResult = null;
			try
			{
				authResult = await _app.AcquireTokenForClient(scopes).ExecuteAsync();
				// CredentialsStatus is shared static state on the importer, so a success here
				// overrides an error set by an earlier call.
				FederatedIdentityImporter.CredentialsStatus = CredentialsStatus.Ok;
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginErrors, 0);
				DateTimeOffset expiresOn = authResult.ExpiresOn;
				DateTimeOffset? expires = _expires;
				// The token counter grows only when the new expiry is later than the last one
				// seen, so a token returned again with the same expiry is not counted twice.
				if (!expires.HasValue || expiresOn > expires.GetValueOrDefault())
				{
					FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginGotTokenCount);
				}
				ClassTrace.TraceVerbose(nameof(AuthenticateRequestAsync), $"Acquired token expires at: {authResult.ExpiresOn}");
				_expires = authResult.ExpiresOn;
			}
			catch (MsalUiRequiredException ex)
			{
				// This handler must stay ahead of the MsalServiceException handler, because
				// MsalServiceException is the base type of MsalUiRequiredException.
				ClassTrace.TraceWarning(nameof(AuthenticateRequestAsync), "Consent required from user or admin: " + ex.ErrorCode + ", " + ex.Message);
				FederatedIdentityImporter.CredentialsStatus = CredentialsStatus.ConsentRequired;
				SEventLog.Log(SEventLog.IpPbxService.FederatedSync, EventLogEntryType.Warning, "FederatedSync ServiceUserAuthenticationProvider: Consent required from user or admin: " + ex.ErrorCode + ", " + ex.Message);
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginGotTokenCount, 0);
				FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginErrors);
			}
			catch (MsalServiceException ex2)
			{
				FederatedIdentityImporter.CredentialsStatus = CredentialsStatus.Error;
				ClassTrace.TraceWarning(nameof(AuthenticateRequestAsync), "Please use tenant-specific endpoint: " + ex2.ErrorCode + ", " + ex2.Message);
				SEventLog.Log(SEventLog.IpPbxService.FederatedSync, EventLogEntryType.Warning, "FederatedSync ServiceUserAuthenticationProvider: Please use tenant-specific endpoint: " + ex2.ErrorCode + ", " + ex2.Message);
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginGotTokenCount, 0);
				FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginErrors);
			}
			catch (MsalClientException ex3)
			{
				ClassTrace.TraceWarning(nameof(AuthenticateRequestAsync), "Could not identify logged-in client: " + ex3.ErrorCode + ", " + ex3.Message);
				SEventLog.Log(SEventLog.IpPbxService.FederatedSync, EventLogEntryType.Warning, "FederatedSync ServiceUserAuthenticationProvider: Could not identify logged-in client: " + ex3.ErrorCode + ", " + ex3.Message);
				FederatedIdentityImporter.CredentialsStatus = CredentialsStatus.Error;
				FederatedIdentityImporter.SetPerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginGotTokenCount, 0);
				FederatedIdentityImporter.IncreasePerformanceCounterValue(SPerformanceCounterManager.FederationCounterName.FederatedMsLoginErrors);
			}
			// Each failure path resets the token counter, raises the error counter and leaves
			// authResult null, so no header is set; exceptions of other types propagate to the
			// caller.
			if (authResult != null)
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("bearer", authResult.AccessToken);
			}
		}
	}
}
