/*
 * Holds the values an HTTP client needs to reach the licensing server, together with static
 * factories that fill them in. One factory takes the user and password from application settings.
 * Another takes them from the activation document and reads the base address and proxy from the
 * global configuration. In both, the client certificate comes from the activation document,
 * unlocked by the stored activation password. HttpClientFactory later reads BaseAddress and Proxy
 * to build the client.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using IpPbx.Cloud.RegistrationApi.Domain;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.Licensing;
using RenviLix.WebServices.Adapters;
using ProtectedData = System.Security.Cryptography.ProtectedData;

namespace RenviLix.Server.Config
{
  /// <summary>
  /// Defines server connection settings.
  /// </summary>
  public class ServerConnectionSettings
  {
    #region Factory methods

    /// <summary>
    /// Creates the server connection settings to PowerCloud.
    /// </summary>
    /// <param name="classTrace">An tracer instance to the caller class.</param>
    /// <param name="activationDocument">
    /// The activation document (optional).
    /// </param>
    /// <returns>
    /// A <see cref="ServerConnectionSettings" /> instance for PowerCloud.
    /// </returns>
    public static ServerConnectionSettings CreateServerConnectionSettingsPowerCloud(STraceInfo classTrace, ActivationDocument activationDocument)
    {
      // The stored setting is expected to be Base64 text of bytes protected with machine-scope
      // DPAPI.
      string licenseServerSystemPassword = null;
      try
      {
        // Text that is not Base64 throws FormatException here and ends up in the catch below.
        var pass = Convert.FromBase64String(Properties.Settings.Default.PowerCloud_LicensePassword);

        // 'pass' is encrypted:
        var decryptedPass = ProtectedData.Unprotect(pass, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);

        // get system password:
        licenseServerSystemPassword = System.Text.Encoding.UTF8.GetString(decryptedPass);
      }
      catch (Exception e)
      {
        // If decoding or unprotecting fails, the raw setting is used as the password, so a
        // plain-text value also works.
        classTrace.TraceWarning("LicenseServerAddress", "Encryption of password is not suitable, {0})", e.Message);
        licenseServerSystemPassword = Properties.Settings.Default.PowerCloud_LicensePassword;
      }

      string licenseServerAddress = Properties.Settings.Default.PowerCloud_LicenseServer;

      // Load client certificate if activation document is available:
      X509Certificate2 clientCert = null;
      // With no activation document, or no activation password, the settings carry no client
      // certificate.
      if (activationDocument != null)
      {
        DMGlobalConfig config = new DMGlobalConfig();
        string activationPassword = RemoteStatus.GetActivationPassword(classTrace, config, createIfNotExistsOrNoDecryptable: false);
        if (!string.IsNullOrEmpty(activationPassword))
        {
          clientCert = activationDocument.GetCertificate(activationPassword);
        }
      }

      // No proxy is set here, so Proxy stays null.
      return new ServerConnectionSettings
      {
        BaseAddress = licenseServerAddress,
        LicenseServerUsername = Properties.Settings.Default.PowerCloud_LicenseUser,
        LicenseServerPassword = licenseServerSystemPassword,
        CheckServerSslCertificate = false, // if the client certificate is present, the server will not ask for it but it is validated against the corresponding truststore.
        ClientCertificate = clientCert
      };
    }

    /// <summary>
    /// Tests whether we are in debug mode or not.
    /// </summary>
    /// <remarks>
    /// <b>Debug mode</b> means <b>no</b> Cirrus production server is used.
    /// </remarks>
    public static bool DebugMode
    {
      // Reads the configuration on every access; nothing is cached.
      get
      {
        // A missing entry yields the default URL, which makes DebugMode false.
        string address = (string)new DMGlobalConfig().ReadGlobalConfigItem(
          DMGlobalConfig.ServerSection,
          DMGlobalConfig.LicensingSubSection,
          "LicensingServerBaseAddress",
          RequestDocumentProvider.LicenseServerBaseUrl,
          false);

        return !RequestDocumentProvider.LicenseServerBaseUrl.Equals(address, StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// Creates the server connection settings from cloud licensed activation document.
    /// </summary>
    /// <param name="classTrace">An tracer instance to the caller class.</param>
    /// <param name="activationDocument">The activation document.</param>
    /// <returns>
    /// A <see cref="ServerConnectionSettings" /> instance.
    /// </returns>
    public static ServerConnectionSettings CreateServerConnectionSettingsCloudLicensed(STraceInfo classTrace, ActivationDocument activationDocument)
    {
      // A null document gives a null result, so callers must check before use.
      if (activationDocument == null)
      {
        classTrace.TraceWarning("CrSrvConSetCloudLicensed", "No valid activation document!");
        return null;
      }

      var configObj = new DMGlobalConfig();
      string activationPassword = RemoteStatus.GetActivationPassword(classTrace, configObj, createIfNotExistsOrNoDecryptable: false);

      // The certificate stays null when no activation password is stored; it is then passed to
      // GetPassword as null.
      X509Certificate2 clientCert = null;
      if (!string.IsNullOrEmpty(activationPassword))
      {
        clientCert = activationDocument.GetCertificate(activationPassword);
      }

      // Unlike LicensingServerConnectionSettingsProvider, this uses the stored address without
      // appending the API path.
      var baseAddress = (string)configObj.ReadGlobalConfigItem(
        DMGlobalConfig.ServerSection,
        DMGlobalConfig.LicensingSubSection,
        "LicensingServerBaseAddress",
        RequestDocumentProvider.LicenseServerBaseUrl,
        false);

      return new ServerConnectionSettings
      {
        ClientCertificate = clientCert,
        LicenseServerUsername = activationDocument.ServiceCredentials.LoginName,
        LicenseServerPassword = activationDocument.ServiceCredentials.GetPassword(new TraceAdapter(classTrace), clientCert),
        BaseAddress = baseAddress,
        CheckServerSslCertificate = true,
        Proxy = LicensingServerConnectionSettingsProvider.GetHttpOutBoundProxy(configObj)
      };
    }

    /// <summary>
    /// Gets the client certificate from cloud licensed activation document.
    /// </summary>
    /// <param name="classTrace">An tracer instance to the caller class.</param>
    /// <param name="activationDocument">The activation document.</param>
    /// <returns>The client certificate, or null if it cannot be loaded.</returns>
    public static X509Certificate2 GetClientCertificate(STraceInfo classTrace, ActivationDocument activationDocument)
    {
      // Null is returned when there is no document or no stored activation password; exceptions
      // from GetCertificate are not caught.
      if (activationDocument == null)
      {
        return null;
      }

      var configObj = new DMGlobalConfig();
      string activationPassword = RemoteStatus.GetActivationPassword(classTrace, configObj, createIfNotExistsOrNoDecryptable: false);
      if (string.IsNullOrEmpty(activationPassword))
      {
        return null;
      }

      return activationDocument.GetCertificate(activationPassword);
    }

    #endregion 

    /// <summary>
    /// Passed to new Uri by HttpClientFactory, so it must be an absolute URI; null or a relative
    /// value throws there.
    /// </summary>
    public string BaseAddress { get; set; }
    /// <summary>
    /// Null leaves the handler's own proxy setting unchanged.
    /// </summary>
    public IWebProxy Proxy { get; set; }
    public string LicenseServerUsername { get; set; }
    public string LicenseServerPassword { get; set; }
    public X509Certificate2 ClientCertificate { get; set; }
    public bool CheckServerSslCertificate { get; set; }
  }
}
