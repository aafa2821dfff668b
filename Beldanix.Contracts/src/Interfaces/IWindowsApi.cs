/*
 * Declares the Windows-side operations the rest of the code relies on: MSI and app configuration
 * lookups, service checks, certificate store and private key access, URL and SSL bindings by port,
 * certificate file reading and self-signed generation, IIS checks, registry reads and writes, and
 * shortcut patching. Every method except the first two lookups returns a FluentResults Result;
 * those two return plain strings.
 */
namespace Beldanix.Contracts.Interfaces
{
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IWindowsApi
{
    #region Public Methods and Operators

    string GetMsiComponentPath(string upgradeCode, string componentId);

    string GetValueFromAppConfiguration(string configFilePath, string attribute);

    Result<bool> IsServiceInstalled(string serviceName);

    /// <summary>
    /// Gives the account the service runs as read access to the private key so that the service
    /// can use the certificate.
    /// </summary>
    Result AllowServiceAccountToAccessPrivateKey(X509Certificate2 certificate, string serviceName);

    Result<X509Store> GetServiceStore(string serviceName);

    /// <summary>
    /// Binds by base URL and port. RemoveUrlRegistration takes the same pair,
    /// DeleteSslCertificateBinding only the port, and bindingAccount defaults to None.
    /// </summary>
    Result UpdateCertificate(X509Certificate2 certificate, string baseUrl, int port, NetshBindingAccount bindingAccount = NetshBindingAccount.None);

    Result RemoveUrlRegistration(string baseUrl, int port);

    Result DeleteSslCertificateBinding(int port);

    Result<CertificateInfo> GetCertificateInfoFromFile(FileInfo certificateFile, SecureString certPassword);

    Result<X509Certificate2> GetCertificateFromFile(
        FileInfo certificateFilePath,
        SecureString certificateFilePassword);

    Result<bool> IsCertificatePasswordProtected(FileInfo certificateFile);

    Result<CertificateValidationResult> IsCertificateValid(FileInfo certificateFile, SecureString certificatePassword);

    Result<X509Certificate2> GenerateSelfSignedCertificate(
        string subjectName,
        string subjectAlternativeName,
        IPAddress subjectAlternativeIpAddress);

    Result<bool> IsIISWebsiteConfigured(string websiteName);

    /// <summary>
    /// Writes the thumbprint together with the per-service installation states, the same dictionary
    /// shape CertificateInfo and ICdsNotification use.
    /// </summary>
    Result WriteCertThumbprintToRegistry(string thumbprint, IDictionary<string, InstallationState> installationStates);

    Result WriteFqdnToRegistry(string fqdn);

    Result PatchShortcutTargetPath(string shortcutName, string targetPath);

    Result RemoveRegistryEntries();

    Result<string> ReadStringFromRegistry(string relativeSubkeyPath, string keyname);

    Result<string> GetCertificateThumbprint(int port);

    #endregion
}
}
