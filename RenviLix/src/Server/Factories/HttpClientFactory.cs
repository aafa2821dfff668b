/*
 * Creates HttpClient instances on top of LoggingWebRequestHandler from a ServerConnectionSettings
 * object and an optional bearer token. The two methods differ only in the server-certificate
 * callback. One accepts every certificate. The other rejects chain errors and missing
 * certificates, and it tolerates a host-name mismatch only for two fixed wildcard names. Each
 * client is built over its own handler, and disposing the client also disposes that handler.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.Config;
using RenviLix.Server.Controller.RestScimAccess;

namespace RenviLix.Server.Factories
{
  /// <summary>
  /// Provides functionality to create http clients
  /// </summary>
  public class HttpClientFactory : IHttpClientFactory
  {
    private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.TM_SERVER, typeof(HttpClientFactory));

    /// <summary>
    /// Creates a new http client with disabled certificate validation.
    /// </summary>
    /// <param name="settings">
    /// The server connection settings containing the server internet address.
    /// </param>
    /// <param name="accessToken">The access token.</param>
    /// <returns>A newly created instance of a <see cref="HttpClient"/>.</returns>
    public HttpClient MakeClientWithoutCertificateValidation(ServerConnectionSettings settings, string accessToken = null)
    {
      // The callback returns true for every certificate and every policy error.
      var customHandler = new LoggingWebRequestHandler
      {
        ServerCertificateValidationCallback =  delegate { return true; }
      };

      // The proxy is assigned only when present, so a null Proxy keeps the handler default.
      if (settings.Proxy != null)
      {
        customHandler.Proxy = settings.Proxy;
      }

      var client = new HttpClient(customHandler)
      {
        BaseAddress = new System.Uri(settings.BaseAddress)
      };

      // Blank or null tokens add no Authorization header; otherwise the "bearer" scheme is used on
      // every request.
      if (!string.IsNullOrWhiteSpace(accessToken))
      {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);
      }
      return client;
    }

    /// <summary>
    /// Builds the client the same way as the method above, with a callback that checks the server
    /// certificate.
    /// </summary>
    public HttpClient MakeClientWithCertificateValidation(ServerConnectionSettings settings, string accessToken = null)
    {
      var customHandler = new LoggingWebRequestHandler
      {
        ServerCertificateValidationCallback =
          (sender, certificate, chain, errors) =>
          {
            // Chain errors are checked first and reject the certificate whatever its name.
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            {
              ClassTrace.TraceError("Creating HTTP client failed, errors in certificate chain");
              return false;
            }
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            {
              ClassTrace.TraceError("Creating HTTP client failed, certificate not available");
              return false;
            }
            // False selects the subject name, not the issuer. A null certificate never reaches
            // this line, because that case sets RemoteCertificateNotAvailable and has already
            // returned.
            string certificateName = new X509Certificate2(certificate).GetNameInfo(X509NameType.SimpleName, false);
            // If the only error is RemoteCertificateNameMismatch and the simple name equals one of
            // the two listed wildcard names, the certificate is accepted; any other name is
            // rejected. With no errors the check is skipped and 386 returns true.
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) && 
                certificateName != "*.velvodex.net" && 
                certificateName != "*.velvodex.engineering")
            {
              ClassTrace.TraceError($"Creating HTTP client failed, certificate validation failed with {errors}");
              return false;
            }
            return true; // we accept the certificate since it matches velvodex.net or velvodex.engineering
          }
      };

      if (settings.Proxy != null)
      {
        customHandler.Proxy = settings.Proxy;
      }

      var client = new HttpClient(customHandler)
      {
        BaseAddress = new System.Uri(settings.BaseAddress)
      };

      if (!string.IsNullOrWhiteSpace(accessToken))
      {
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);
      }
      return client;
    }
  }
}
