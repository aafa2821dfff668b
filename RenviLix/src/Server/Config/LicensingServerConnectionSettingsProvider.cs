/*
 * Builds the connection settings for the licensing server from the global configuration and the
 * stored activation data. GetSettings opens one DMGlobalConfig and passes it to three helpers,
 * which read the outbound proxy, the base address and the login pair. The object is disposed as
 * soon as the settings object exists. Every helper degrades rather than throws: a missing or
 * unreadable proxy yields null, a missing address yields the built-in default, and missing
 * activation data yields empty credentials.
 */
using System;
using System.Net;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.Licensing;

namespace RenviLix.Server.Config
{
  /// <summary>
  /// Provides a licensing server connection settings.
  /// </summary>
  /// <seealso cref="IServerConnectionSettingsProvider"/>
  internal class LicensingServerConnectionSettingsProvider : IServerConnectionSettingsProvider
  {
    /// <summary>
    /// Shared tracer for all methods here, static ones included.
    /// </summary>
    private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.TM_SERVER, typeof(LicensingServerConnectionSettingsProvider));

    /// <summary>
    /// Gets the server connection settings.
    /// </summary>
    /// <returns>
    ///   <see cref="ServerConnectionSettings" />.
    /// </returns>
    public ServerConnectionSettings GetSettings()
    {
      // The using block disposes the configuration object after all three helpers have read from
      // it, so none of them may keep it.
      using (DMGlobalConfig configObj = new DMGlobalConfig())
      {
        // Credentials are read before the initializer so the tuple can be split into the two
        // credential properties.
        var (username, password) = GetLicenseServerCredentials(configObj);

        return new ServerConnectionSettings()
        {
          Proxy = GetHttpOutBoundProxy(configObj),
          BaseAddress = GetAddressFromGlobalConfig(configObj),
          LicenseServerUsername = username,
          LicenseServerPassword = password
        };
      }
    }

    /// <summary>
    /// Internal and static so ServerConnectionSettings can reuse it with its own configuration
    /// object. Null means no proxy should be set; callers then leave the handler's default in
    /// place.
    /// </summary>
    internal static IWebProxy GetHttpOutBoundProxy(DMGlobalConfig config)
    {
      try
      {
        string proxyAddress = (string)config.ReadGlobalConfigItem(
          DMGlobalConfig.ServerSection,
          DMGlobalConfig.LicensingSubSection,
          "OutboundHttpProxyAddress");

        // A blank or missing address returns null before the user and password are read at all.
        if (string.IsNullOrWhiteSpace(proxyAddress))
        {
          return null;
        }

        string proxyUsername = (string)config.ReadGlobalConfigItem(
          DMGlobalConfig.ServerSection,
          DMGlobalConfig.LicensingSubSection,
          "OutboundHttpProxyUser",
          string.Empty,
          false);

        string proxyPassword = (string)config.ReadGlobalConfigItem(
          DMGlobalConfig.ServerSection,
          DMGlobalConfig.LicensingSubSection,
          "OutboundHttpProxyPassword",
          string.Empty,
          false);

        // Only a non-blank password is unprotected; an empty one goes into the credential as it
        // is.
        if (!string.IsNullOrWhiteSpace(proxyPassword))
        {
          proxyPassword = IpPbx.Configuration.Controller.Common.ProtectionExtension.Unprotect(proxyPassword);
        }

        ClassTrace.TraceInfo(nameof(GetHttpOutBoundProxy), $"Found http outbound proxy '{proxyAddress}'.");

        // Credentials are attached even when the user name is empty.
        var proxyCredentials = new NetworkCredential(proxyUsername, proxyPassword);

        return new WebProxy
        {
          Address = new Uri($"http://{proxyAddress}"),
          Credentials = proxyCredentials
        };
      }
      catch (Exception e)
      {
        // Any failure, including one from Unprotect or a malformed URI, is logged and turned into
        // null, so a bad proxy entry never stops the settings from being built.
        ClassTrace.TraceError(nameof(GetHttpOutBoundProxy), $"Could not load configuration of out bound proxy: {e.Message}");
        return null;
      }
    }

    private static string GetAddressFromGlobalConfig(DMGlobalConfig config)
    {
      // The built-in base URL is the fallback when no value is stored.
      string address = (string)config.ReadGlobalConfigItem(
        DMGlobalConfig.ServerSection,
        DMGlobalConfig.LicensingSubSection,
        "LicensingServerBaseAddress",
        IpPbx.Cloud.RegistrationApi.Domain.RequestDocumentProvider.LicenseServerBaseUrl,
        false);

      // The comparison ignores case, so an explicitly stored value equal to the default is also
      // reported as the fallback.
      ClassTrace.TraceInfo(nameof(GetAddressFromGlobalConfig), string.Equals(address, IpPbx.Cloud.RegistrationApi.Domain.RequestDocumentProvider.LicenseServerBaseUrl, StringComparison.OrdinalIgnoreCase)
        ? $"No server address found. Using fallback address: '{IpPbx.Cloud.RegistrationApi.Domain.RequestDocumentProvider.LicenseServerBaseUrl}'."
        : $"Found server address: '{address}'.");

      return $"{address}/cirrus/api/";
    }

    private (string, string) GetLicenseServerCredentials(DMGlobalConfig config)
    {
      // Passing false for createIfNotExistsOrNoDecryptable keeps this read from producing a new
      // activation password.
      string activationPassword = RemoteStatus.GetActivationPassword(ClassTrace, createIfNotExistsOrNoDecryptable: false);

      // Without an activation password no document can be opened, so an empty pair is returned.
      if (string.IsNullOrWhiteSpace(activationPassword))
      {
        return (string.Empty, string.Empty);
      }

      var dataAdapter = new IpPbx.Configuration.Controller.LicenseDataAdapter();
      IpPbx.Cloud.RegistrationApi.Model.Licensing.ActivationDocument activationDocument = null;
      try
      {
        // The out value is discarded; only the document is used.
        activationDocument = dataAdapter.GetActivationDocument(activationPassword, out _);
      }
      catch (Exception e)
      {
        // A failed read is logged and swallowed, so the null check below handles it.
        ClassTrace.TraceError($"Could not read Activation Document: {e.Message}");
      }

      if (activationDocument == null)
      {
        return (string.Empty, string.Empty);
      }

      var credentials = activationDocument.ServiceCredentials;
      var traceAdapter = new RenviLix.WebServices.Adapters.TraceAdapter(ClassTrace);

      // The service password is obtained with the certificate from the activation document, which
      // the activation password unlocks.
      string licensingServicePassword = credentials.GetPassword(traceAdapter, activationDocument.GetCertificate(activationPassword));
      return (credentials.LoginName, licensingServicePassword);
    }
  }
}
