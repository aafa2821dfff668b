/*
 * Implements IWindowsApi as an adapter over Windows facilities: Windows Installer COM, .config and
 * JSON files, the service control manager and WMI, the HKLM registry, Windows Script Host
 * shortcuts, IIS ServerManager and file ACLs. Certificate store, binding and file-loading work is
 * passed to one CertificateHelper created in the constructor, which shares the same logger. Most
 * methods catch exceptions and return a FluentResults Result, so callers check IsFailed.
 * GetMsiComponentPath, the delegating certificate calls and the ServerManager construction do not
 * catch. Granting a service access to a private key goes through three steps: look up the
 * service's logon account via WMI, find the key's file on disk, then add an ACL entry for that
 * account.
 */
namespace Beldanix.Adapter.WindowsApi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceProcess;
    using System.Configuration;

    using Serilog;

    using WindowsInstaller;

    using FluentResults;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;

    using Beldanix.Contracts.Interfaces;
    using Beldanix.Contracts.Models;

    public class WindowsApi : IWindowsApi
    {
        /// <summary>
        /// Compared against COMException.ErrorCode in GetWebsite; a match means IIS is absent and
        /// is reported as "no site" rather than as a failure.
        /// </summary>
        private const uint IisInterfaceNotInstalled = 0x80040154;

        /// <summary>
        /// HKLM path that the FQDN and thumbprint writers and RemoveRegistryEntries use directly.
        /// ReadStringFromRegistry builds its own path from the configured OEM name, so it reaches
        /// this key only when that name and the relative path combine to the same path.
        /// </summary>
        private const string BeldanixRegistryKeyPathCommon = @"SOFTWARE\Velvodex\BELDANIX";

        private readonly IAppSettings appSettings;

        /// <summary>
        /// Created once per instance; every store, netsh binding and certificate-file operation
        /// below delegates to it.
        /// </summary>
        private readonly CertificateHelper certificateHelper;

        private readonly ILogger logger;

        public WindowsApi(ILogger logger, IAppSettings appSettings)
        {
            this.logger = logger;
            this.appSettings = appSettings;

            this.certificateHelper = new CertificateHelper(logger);
        }

        /// <summary>
        /// Looks up products installed under the upgrade code through the Windows Installer
        /// automation object, then asks where the component is installed for the first of them.
        /// Returns an empty string when no product is installed under that code. COM errors are not
        /// caught and reach the caller.
        /// </summary>
        public string GetMsiComponentPath(string upgradeCode, string componentId)
        {
            this.logger.Verbose("GetMsiComponentPath");

            var installer = (Installer)Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
            var products = installer.RelatedProducts[upgradeCode];

            if (products.Count == 0)
            {
                return string.Empty;
            }

            // If several products share the upgrade code, only the first one the installer lists
            // is used.
            var productCode = products[0];

            var componentPath = installer.ComponentPath[productCode, componentId];
            return componentPath;
        }

        /// <summary>
        /// Returns an empty string for every failure (missing file, wrong extension, missing key,
        /// load error), so an empty result cannot be told apart from a setting whose value is
        /// empty.
        /// </summary>
        public string GetValueFromAppConfiguration(string configFilePath, string attribute)
        {
            this.logger.Verbose("GetValueFromAppConfiguration");

            try
            {
                if (!File.Exists(configFilePath))
                {
                    this.logger.Warning("Please pass a valid path for the configuration file.");
                    return string.Empty;
                }

                // string.EndsWith is case-sensitive here, so a file ending in ".CONFIG" is
                // rejected.
                if (!configFilePath.EndsWith(".config"))
                {
                    this.logger.Warning("Please pass a valid configuration file.");
                    return string.Empty;
                }

                // OpenExeConfiguration expects the executable path and appends ".config" itself,
                // so the suffix is stripped first: "C:\app\Tool.exe.config" becomes
                // "C:\app\Tool.exe", which maps back to the same file.
                var filemap = new ExeConfigurationFileMap
                              {
                                  ExeConfigFilename = configFilePath.Replace(".config", string.Empty)
                              };
                var appConfig = ConfigurationManager.OpenExeConfiguration(filemap.ExeConfigFilename);
                // A key that is not in appSettings makes the indexer return null, so .Value throws
                // and the catch below returns an empty string.
                var value = appConfig.AppSettings.Settings[attribute].Value;

                this.logger.Verbose("Attribute {Attribute} set to {Value}", attribute, value);

                return value;
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with exception: {ExMessage}", ex.Message);

                return string.Empty;
            }
        }

        /// <summary>
        /// jsonPath is a Json.NET SelectToken path. For example, a file containing
        /// {"Api":{"Port":"8080"}} with jsonPath "Api.Port" gives Ok("8080"). A missing token or an
        /// empty value gives Fail. Read and parse errors also give Fail, with the exception message
        /// included.
        /// </summary>
        public Result<string> GetValueFromJsonAppConfiguration(string configFilePath, string jsonPath)
        {
            try
            {
                this.logger.Verbose("GetValueFromJsonAppConfiguration, configFilePath {0}, jsonPath {1}", configFilePath, jsonPath);
                
                var jobject = JObject.Parse(File.ReadAllText(configFilePath));
                string value = jobject.SelectToken(jsonPath)?.Value<string>();

                // An empty string is reported as "not found", the same as a token that does not
                // exist.
                if (!string.IsNullOrEmpty(value))
                {
                    return Result.Ok(value);
                }

                this.logger.Warning("Value for jsonPath {JsonPath} not found", jsonPath);

                return Result.Fail("Value for jsonPath " + jsonPath + " not found");
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Failed with exception: {0}", e.Message);

                return Result.Fail("Failed with exception: " + e.Message);
            }
        }

        public Result<bool> IsServiceInstalled(string serviceName)
        {
            this.logger.Verbose("IsServiceInstalled");

            try
            {
                // The == comparison is exact and case-sensitive and is made against the service
                // key name, not the display name.
                var installed = ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
                this.logger.Verbose("Service {Name} installed: {Installed}", serviceName, installed);

                return Result.Ok(installed);
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed to get service '{ServiceName}' from service controller: {ErrorMessage}", serviceName, ex.Message);

                return Result.Fail("Failed to get service '" + serviceName + "' from service controller: " + ex.Message);
            }
        }

        /// <summary>
        /// The account lookup has to succeed before the ACL step runs; a lookup failure is passed
        /// back unchanged as a plain Result.
        /// </summary>
        public Result AllowServiceAccountToAccessPrivateKey(
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            string serviceName)
        {
            this.logger.Verbose("AllowServiceAccountToAccessPrivateKey for service {ServiceName}", serviceName);

            var accountNameResult = this.GetServiceAccount(serviceName);
            
            if (accountNameResult.IsFailed)
            {
                return accountNameResult.ToResult();
            }

            return this.AllowAccountToAccessPrivateKey(certificate, accountNameResult.Value);
        }

        public Result<System.Security.Cryptography.X509Certificates.X509Store> GetServiceStore(string serviceName)
        {
            this.logger.Verbose("GetServiceStore");
            return this.certificateHelper.GetServiceStore(serviceName);
        }

        public Result UpdateCertificate(
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
            string baseUrl,
            int port,
            NetshBindingAccount bindingAccount = NetshBindingAccount.None)
        {
            this.logger.Information("Update certificate for port {Port}", port);
            return this.certificateHelper.UpdateCertificate(certificate, baseUrl, port, bindingAccount);
        }

        /// <summary>
        /// Returns Ok whenever the helper call returns; this method has no catch, so an exception
        /// from the helper reaches the caller.
        /// </summary>
        public Result RemoveUrlRegistration(string baseUrl, int port)
        {
            this.logger.Verbose("RemoveUrlRegistration");
            this.certificateHelper.RemoveUrlRegistration(baseUrl, port);

            return Result.Ok();
        }

        /// <summary>
        /// Whatever string the helper returns is wrapped in Ok, including an empty or null one.
        /// </summary>
        public Result<string> GetCertificateThumbprint(int port)
        {
            this.logger.Verbose("GetCertificateThumbprint");

            return Result.Ok(this.certificateHelper.GetSslThumbprint(port));
        }

        public Result DeleteSslCertificateBinding(int port)
        {
            this.logger.Verbose("DeleteSslCertificateBinding");
            this.certificateHelper.DeleteSslCertificate(port);

            return Result.Ok();
        }

        public Result<CertificateInfo> GetCertificateInfoFromFile(FileInfo certificateFile, System.Security.SecureString certPassword)
        {
            this.logger.Verbose("GetCertificateInfoFromFile");

            return this.certificateHelper.GetCertificateInfoFromFile(certificateFile, certPassword);
        }

        public Result<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificateFromFile(
            FileInfo certificateFilePath,
            System.Security.SecureString certificateFilePassword)
        {
            this.logger.Verbose("GetCertificateFromFile");
            return this.certificateHelper.GetCertificateFromFile(certificateFilePath, certificateFilePassword);
        }

        /// <summary>
        /// On failure, adds a coded InvalidCertificateFile error to the helper's own errors, so the
        /// caller sees the original reason and the user-facing code together.
        /// </summary>
        public Result<bool> IsCertificatePasswordProtected(FileInfo certificateFile)
        {
            this.logger.Verbose("IsCertificatePasswordProtected");
            var result = this.certificateHelper.IsCertificatePasswordProtected(certificateFile);

            if (result.IsFailed)
            {
                return result.WithError(new BeldanixError(ErrorCode.InvalidCertificateFile, "The selected file is not a valid certificate."));
            }

            return result;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins: a load failure gives Fail,
        /// then MissingPrivateKey, then Expired, then NearExpiration, and otherwise Ok. An expired
        /// certificate without a private key therefore reports MissingPrivateKey. The validity
        /// start date is not examined.
        /// </summary>
        public Result<CertificateValidationResult> IsCertificateValid(FileInfo certificateFile, System.Security.SecureString certificatePassword)
        {
            this.logger.Verbose("IsCertificateValid");

            var newCertificateResult = this.GetCertificateFromFile(certificateFile, certificatePassword);

            if (newCertificateResult.IsFailed)
            {
                return newCertificateResult.ToResult();
            }

            // Check if private key is available
            var x509Cert2 = newCertificateResult.Value;
            if (!x509Cert2.HasPrivateKey)
            {
                return Result.Ok(CertificateValidationResult.MissingPrivateKey);
            }

            // Check if certificate is expired or near expiration
            var certRemainingDays = x509Cert2.NotAfter - DateTimeOffset.Now;
            // NotAfter is a local DateTime and is implicitly converted to a DateTimeOffset for the
            // subtraction. Negative ticks mean the certificate has already expired. A remaining
            // span of exactly zero falls through to NearExpiration.
            if (certRemainingDays.Ticks < 0)
            {
                return Result.Ok(CertificateValidationResult.Expired);
            }

            // Example: with 3.5 days left, TotalDays is 3.5 and the result is NearExpiration; with
            // 10 days left the result is Ok.
            if (certRemainingDays.TotalDays < 7.0)
            {
                return Result.Ok(CertificateValidationResult.NearExpiration);
            }

            return Result.Ok(CertificateValidationResult.Ok);
        }

        public Result<System.Security.Cryptography.X509Certificates.X509Certificate2> GenerateSelfSignedCertificate(
            string subjectName,
            string subjectAlternativeName,
            System.Net.IPAddress subjectAlternativeIpAddress)
        {
            this.logger.Verbose("GenerateSelfSignedCertificate");

            return this.certificateHelper.GenerateSelfSignedCertificate(subjectName, subjectAlternativeName, subjectAlternativeIpAddress);
        }

        /// <summary>
        /// The installationStates keys are matched against the IpPbxServices enum names produced by
        /// ToString(). A service with no entry counts as not installed.
        /// </summary>
        public Result WriteCertThumbprintToRegistry(string thumbprint, IDictionary<string, InstallationState> installationStates)
        {
            // If neither IpPbx-MgmtApi nor IpPbx-SCC are installed, then just skip writing the thumbprint to registry, because it won't be needed anymore.
            bool isApiCertProvisioned = IsCertificateProvisioned(IpPbxServices.IpPbxManagementApi, installationStates);
            this.logger.Verbose("IsMgmtCertProvisioned: {IsProvisioned}", isApiCertProvisioned);

            bool isSccCertProvisioned = IsCertificateProvisioned(IpPbxServices.IpPbxScc, installationStates);
            this.logger.Verbose("IsSccCertProvisioned: {IsProvisioned}", isSccCertProvisioned);

            // One installed service is enough to write the thumbprint.
            if (isApiCertProvisioned || isSccCertProvisioned)
            {
                return this.WriteCertThumbprintToRegistry(thumbprint);
            }

            this.logger.Verbose("MgmtApi and/or SCC not installed -> Thumbprint must not be written to registry.");
            return Result.Ok();
        }

        /// <summary>
        /// Looks for the shortcut in a subfolder of the all-users Start Menu Programs folder.
        /// shortcutName is used as the file name exactly as given, so it must include its extension
        /// for File.Exists to find it. A shortcut that is not there is treated as nothing to patch.
        /// </summary>
        public Result PatchShortcutTargetPath(string shortcutName, string targetPath)
        {
            this.logger.Verbose("PatchShortcutTargetPath");
            this.logger.Information("Try to patch shortcut target path for shortcut '{AhortcutName}'", shortcutName);

            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            // GetFolderPath can return an empty string, and Directory.Exists("") is false, so that
            // case also ends here.
            if (!Directory.Exists(path))
            {
                return Result.Fail("Directory '" + path + "' does not exist.");
            }

            var linkFileName = Path.Combine(path, "VelvodexWare", shortcutName);
            if (!File.Exists(linkFileName))
            {
                this.logger.Information("Shortcut for {ShortcutName} is not configured -> Skip", shortcutName);
                return Result.Ok();
            }

            try
            {
                this.logger.Information("Set shortcut target path for shortcut '{ShortcutName}' to '{Path}'", shortcutName, targetPath);

                // On an existing .lnk path, CreateShortcut loads that shortcut, so Save rewrites
                // it with only TargetPath changed.
                var shell = new IWshRuntimeLibrary.WshShell();

                // Just to make sure we're getting a single interface
                var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkFileName);

                link.TargetPath = targetPath;
                link.Save();
                
                return Result.Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with exception: {ExMessage}", ex.Message);
                return Result.Fail("Failed with exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the 64-bit registry view explicitly, so even a 32-bit process writes to the native
        /// key and not the WOW6432Node copy. CreateSubKey creates any missing keys along the path
        /// and opens the key writable. An existing FQDN value is overwritten.
        /// </summary>
        public Result WriteFqdnToRegistry(string fqdn)
        {
            this.logger.Verbose("Write FQDN '{Fqdn}' to '{RegPath}'", fqdn, BeldanixRegistryKeyPathCommon);

            try
            {
                RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64)
                    .CreateSubKey(
                        BeldanixRegistryKeyPathCommon,
                        true)
                    .SetValue("FQDN", fqdn, RegistryValueKind.String);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with: {ExMessage}", ex.Message);

                return Result.Fail("Could not write FQDN to registry");
            }
        }

        /// <summary>
        /// Deletes the whole key tree from the 64-bit view, including FQDN and CertThumbprint. The
        /// false argument makes an absent key a no-op, so repeated calls still return Ok.
        /// </summary>
        public Result RemoveRegistryEntries()
        {
            this.logger.Verbose("Remove registry key {RegPath}", BeldanixRegistryKeyPathCommon);

            try
            {
                RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64)
                    .DeleteSubKeyTree(BeldanixRegistryKeyPathCommon, false);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with: {ExMessage}", ex.Message);

                return Result.Fail("Could not remove registry key");
            }
        }

        /// <summary>
        /// Builds SOFTWARE\&lt;OemName&gt;\&lt;relativeSubkeyPath&gt;, for example
        /// "SOFTWARE\Acme\Server" for OEM name "Acme" and relative path "Server". It tries the
        /// 64-bit view first and then the 32-bit view, which finds values written by 32-bit
        /// installers. Any value kind is returned through ToString, so a DWORD of 5 comes back as
        /// "5".
        /// </summary>
        public Result<string> ReadStringFromRegistry(string relativeSubkeyPath, string keyname)
        {
            var oemName = this.appSettings.GetConfiguration().OemName;

            var basePath = @"SOFTWARE\" + oemName;
            var beldanixRegKeyPath = string.Join("\\", basePath, relativeSubkeyPath);

            this.logger.Verbose("Read string for key name {KeyName} from registry path {SubKeyPath}", keyname, beldanixRegKeyPath);

            try
            {
                object value = RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64)
                    .OpenSubKey(beldanixRegKeyPath, false)
                    ?.GetValue(keyname);

                // null covers both a missing subkey (the ?. short-circuits) and a missing value
                // under an existing subkey.
                if (value != null)
                {
                    return Result.Ok(value.ToString());
                }

                value = RegistryKey.OpenBaseKey(
                            RegistryHive.LocalMachine,
                            RegistryView.Registry32)
                        .OpenSubKey(beldanixRegKeyPath, false)
                        ?.GetValue(keyname);
                if (value != null)
                {
                    return Result.Ok(value.ToString());
                }

                this.logger.Verbose(
                    "Could not read string for key name {KeyName} from registry path {SubKeyPath}",
                    keyname,
                    beldanixRegKeyPath);

                return Result.Fail(
                    "Could not read string for key name " + keyname + " from registry path " + beldanixRegKeyPath);
            }
            catch (Exception ex)
            {
                this.logger.Error(
                    "Could not read string for key name {KeyName} from registry path {SubKeyPath}: Failed with: {ExMessage}",
                    keyname,
                    beldanixRegKeyPath,
                    ex.Message);

                return Result.Fail(
                    "Could not read string for key name " + keyname + " from registry path " + beldanixRegKeyPath + ": Failed with: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the private key's file on disk from the provider type of the RSA key and adds an
        /// Allow ReadAndExecute entry for accountName to that file's ACL. If no key name can be
        /// found, the path is empty, FileInfo throws, and the catch returns Fail.
        /// </summary>
        public Result AllowAccountToAccessPrivateKey(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string accountName)
        {
            this.logger.Verbose("AllowAccountToAccessPrivateKey for account {AccountName}", accountName);

            try
            {
                string privateKeyFile;

                // must be disposed for file handle release
                using (var rsa = certificate.GetRSAPrivateKey())
                {
                    // CryptoAPI keys expose their file name as UniqueKeyContainerName and CNG keys
                    // expose it as Key.UniqueName. A certificate without an RSA private key gives
                    // null, which matches neither type pattern and reaches default.
                    switch (rsa)
                    {
                        case System.Security.Cryptography.RSACryptoServiceProvider rsaCsp:
                            privateKeyFile = this.GetPrivateKeyFullPath(rsaCsp.CspKeyContainerInfo.UniqueKeyContainerName);
                            break;
                        case System.Security.Cryptography.RSACng rsaCng:
                            privateKeyFile = this.GetPrivateKeyFullPath(rsaCng.Key?.UniqueName);
                            break;

                        default:
                            this.logger.Error("Could not grant rights to access private key");
                            return Result.Fail("Could not grant rights to access private key");
                    }
                }

                // Only the path string is carried out of the using block; the key object is
                // already disposed by the time the ACL is changed.
                var privateKeyFileInfo = new FileInfo(privateKeyFile);
                var accessControl = privateKeyFileInfo.GetAccessControl();
                // AddAccessRule adds to the existing rules rather than replacing them. An account
                // name that cannot be resolved to a Windows identity throws and ends in the catch.
                accessControl.AddAccessRule(
                    new System.Security.AccessControl.FileSystemAccessRule(
                        accountName,
                        System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                        System.Security.AccessControl.AccessControlType.Allow));
                privateKeyFileInfo.SetAccessControl(accessControl);

                this.logger.Information("Granted private key access to account {AccountName}", accountName);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error(
                    "Could not grant rights to access private key for account {AccountName}. Failed with: {ErrorMessage}",
                    accountName,
                    ex.Message);

                return Result.Fail(
                    "Could not grant rights to access private key for account " + accountName + ". Failed with: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns Ok(true) when the site exists. Returns Ok(false) when the site is missing or IIS
        /// is not installed. Returns Fail for other errors from the lookup.
        /// </summary>
        public Result<bool> IsIISWebsiteConfigured(string websiteName)
        {
            this.logger.Verbose("IsIISWebsiteConfigured");

            // Constructed outside any try block, so an exception from the ServerManager
            // constructor reaches the caller.
            var serverManager = new Microsoft.Web.Administration.ServerManager();
            var websiteResult = this.GetWebsite(serverManager, websiteName);

            if (websiteResult.IsFailed)
            {
                return websiteResult.ToResult();
            }

            return Result.Ok(websiteResult.Value != null);
        }

        /// <summary>
        /// Catch order matters: the filtered "not installed" COMException has to come before the
        /// general COMException, and both before Exception, or it would never be reached.
        /// </summary>
        private Result<Microsoft.Web.Administration.Site> GetWebsite(Microsoft.Web.Administration.ServerManager serverManager, string websiteName)
        {
            this.logger.Verbose("GetWebsite");

            try
            {
                return Result.Ok(serverManager.Sites[websiteName]);
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)IisInterfaceNotInstalled))
            {
                this.logger.Information("IIS is not installed.");
                return Result.Ok((Microsoft.Web.Administration.Site)null);
            }
            catch (COMException ex)
            {
                this.logger.Error("Failed with unexpected exception: {ExMessage} and error code: {ErrorCode}", ex.Message, ex.ErrorCode);
                return Result.Fail(string.Format("Failed with unexpected exception: {0} and error code: {1}", ex.Message, ex.ErrorCode));
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with unexpected exception: {ExMessage}", ex.Message);
                return Result.Fail("Failed with unexpected exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the CryptoAPI machine key folder under ProgramData first. Otherwise it returns
        /// the CNG machine key folder path without checking that the file exists. Only
        /// machine-level key folders are considered, not per-user ones. An empty name yields an
        /// empty path.
        /// </summary>
        private string GetPrivateKeyFullPath(string privateKeyFileName)
        {
            this.logger.Verbose("GetPrivateKeyFullPath");

            if (string.IsNullOrEmpty(privateKeyFileName))
            {
                return string.Empty;
            }

            var machineKeyFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Crypto\RSA\MachineKeys",
                privateKeyFileName);
            if (File.Exists(machineKeyFile))
            {
                return machineKeyFile;
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Crypto\Keys",
                privateKeyFileName);
        }

        /// <summary>
        /// Example: {"IpPbxScc": Installed} makes IpPbxScc provisioned; an absent key or any other
        /// state does not.
        /// </summary>
        private static bool IsCertificateProvisioned(IpPbxServices ipPbxService, IDictionary<string, InstallationState> installationStates)
        {
            return installationStates.TryGetValue(ipPbxService.ToString(), out var state) && state == InstallationState.Installed;
        }

        private Result WriteCertThumbprintToRegistry(string thumbprint)
        {
            this.logger.Verbose("Write certificate thumbprint '{Thumbprint}' to '{RegPath}'", thumbprint, BeldanixRegistryKeyPathCommon);

            try
            {
                RegistryKey.OpenBaseKey(
                        RegistryHive.LocalMachine,
                        RegistryView.Registry64)
                    .CreateSubKey(
                        BeldanixRegistryKeyPathCommon,
                        true)
                    .SetValue("CertThumbprint", thumbprint, RegistryValueKind.String);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error("Failed with: {ExMessage}", ex.Message);

                return Result.Fail("Could not write cert thumbprint to registry");
            }
        }

        /// <summary>
        /// Example: ".\svcuser" becomes "svcuser", while "DOMAIN\svc" and "LocalSystem" come back
        /// unchanged. Null or whitespace input is returned as it is.
        /// </summary>
        private static string NormalizeAccountName(string accountName)
        {
            if (string.IsNullOrWhiteSpace(accountName))
            {
                return accountName;
            }
            
            // Remove .\ prefix (local machine account format)
            if (accountName.StartsWith(@".\"))
            {
                return accountName.Substring(2);
            }
            
            // Remove .\\ prefix (double backslash variant)
            if (accountName.StartsWith(@".\\"))
            {
                return accountName.Substring(3);
            }
            
            // Domain\User and other formats are kept as-is
            return accountName;
        }

        /// <summary>
        /// Escapes the value for a single-quoted WQL literal. Backslashes are doubled before quotes
        /// are prefixed, so the backslash added before a quote is not doubled again. Example: "a'b"
        /// becomes "a\'b". Null stays null.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Queries the service's StartName, the logon account, through WMI and returns the first
        /// non-empty one after normalization. No matching service, or an empty StartName, gives
        /// Fail. Query errors give Fail with the exception message.
        /// </summary>
        private Result<string> GetServiceAccount(string serviceName)
        {
            try
            {
                // The service name is escaped because it is concatenated into the WQL text inside
                // single quotes.
                using (var searcher = new ManagementObjectSearcher("SELECT StartName FROM Win32_Service WHERE Name = '" + EscapeWqlString(serviceName) + "'"))
                {
                    foreach (ManagementObject serviceObject in searcher.Get())
                    {
                        var startNameValue = serviceObject["StartName"]?.ToString();
                        if (!string.IsNullOrEmpty(startNameValue))
                        {
                            // Remove .\ prefix from local machine accounts
                            var normalizedAccount = NormalizeAccountName(startNameValue);
                            this.logger.Verbose(
                                "Service {ServiceName} runs under account: {ServiceAccount} (normalized from: {OriginalAccount})",
                                serviceName,
                                normalizedAccount,
                                startNameValue);
                            return Result.Ok(normalizedAccount);
                        }
                    }
                }
                
                this.logger.Warning("Could not determine service account for {ServiceName} via WMI", serviceName);
                return Result.Fail<string>("Service account not found for " + serviceName);
            }
            catch (Exception ex)
            {
                this.logger.Error(
                    "Could not get service account for service {ServiceName} via WMI. Failed with: {ErrorMessage}",
                    serviceName,
                    ex.Message);
                
                return Result.Fail<string>("Could not get service account for service " + serviceName + ". Failed with: " + ex.Message);
            }
        }
    }
}
