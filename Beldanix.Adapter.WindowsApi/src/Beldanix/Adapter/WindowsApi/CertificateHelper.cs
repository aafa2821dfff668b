/*
 * Handles the TLS certificate the services use: loading or generating certificates with
 * machine-wide, persisted, exportable keys, opening a service's personal certificate store through
 * Crypt32, and binding a certificate to a port in HTTP.sys by running netsh. Every netsh action
 * goes through RunNetsh, which returns the command's output as a result, so binding, URL
 * reservation and thumbprint lookup share one failure path. UpdateCertificate is the main
 * sequence: drop the old binding, add the new one by thumbprint, then optionally replace the URL
 * reservation for a service account. Errors are logged and returned as failed results rather than
 * thrown.
 */
namespace Beldanix.Adapter.WindowsApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;

    using FluentResults;

    using Serilog;

    using Beldanix.Contracts.Models;
    using Beldanix.Utility;

    using VelbeNo.Certificate;

    /// <summary>
    /// Certificate files, the service certificate stores and the HTTP.sys bindings (netsh http) of
    /// the certificate that the services use.
    /// </summary>
    public class CertificateHelper
    {
        // Application id that the HTTP.sys certificate bindings are registered with.
        private const string BindingAppId = "{5b1e1c39-58a4-4c4c-9fa2-4b2d2c1bd2a1}";

        /// <summary>
        /// Keys go into the machine key set rather than the current user's profile and are
        /// persisted beyond the object's lifetime. Exportable allows the private key to be exported
        /// again later.
        /// </summary>
        private const X509KeyStorageFlags MachineKeyFlags =
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;

        private readonly ILogger logger;

        public CertificateHelper(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Opens the personal store ("My") of the named Windows service with the highest access
        /// granted to the process. The returned X509Store wraps the native handle, and the caller
        /// disposes it.
        /// </summary>
        public Result<X509Store> GetServiceStore(string serviceName)
        {
            try
            {
                var storeHandle = Crypt32.CertOpenStore(
                    Crypt32.CertStoreProvSystem,
                    0,
                    IntPtr.Zero,
                    Crypt32.CertSystemStoreServices | Crypt32.CertStoreMaximumAllowedFlag,
                    serviceName + "\\My");
                // CertOpenStore reports failure through a zero handle, not through an exception,
                // so this check is the only sign that the open failed.
                if (storeHandle == IntPtr.Zero)
                {
                    return Result.Fail("Could not open certificate store of service " + serviceName);
                }

                // Keeps the store in sync with changes made by other processes.
                Crypt32.CertControlStore(storeHandle, 0, Crypt32.CertStoreCtrlAutoResync, IntPtr.Zero);
                return Result.Ok(new X509Store(storeHandle));
            }
            catch (Exception ex)
            {
                this.logger.Error("Could not open certificate store of service {ServiceName}: {ErrorMessage}", serviceName, ex.Message);
                return Result.Fail("Could not open certificate store of service " + serviceName + ": " + ex.Message);
            }
        }

        public Result UpdateCertificate(X509Certificate2 certificate, string baseUrl, int port, NetshBindingAccount bindingAccount)
        {
            // The old binding is removed first; a missing binding is no error.
            this.DeleteSslCertificate(port);

            var result = RunNetsh($"http add sslcert ipport=0.0.0.0:{port} certhash={certificate.Thumbprint} appid={BindingAppId} certstorename=My");
            if (result.IsFailed)
            {
                return result.ToResult();
            }

            // With None only the binding is made, and any URL reservation already present for this
            // URL is left as it is.
            if (bindingAccount == NetshBindingAccount.None)
            {
                return Result.Ok();
            }

            // The old reservation is removed first and its result is ignored, so a port without a
            // reservation does not stop the new one from being added.
            this.RemoveUrlRegistration(baseUrl, port);
            return RunNetsh($"http add urlacl url={GetUrl(baseUrl, port)} user=\"{GetAccountName(bindingAccount)}\"").ToResult();
        }

        public Result RemoveUrlRegistration(string baseUrl, int port)
        {
            return RunNetsh($"http delete urlacl url={GetUrl(baseUrl, port)}").ToResult();
        }

        /// <summary>
        /// Reads the thumbprint bound to the port from netsh's text output and upper-cases it so it
        /// compares directly with X509Certificate2.Thumbprint. A failed netsh call, or output
        /// without a "Certificate Hash" line, gives an empty string and not an error.
        /// </summary>
        public string GetSslThumbprint(int port)
        {
            var result = RunNetsh($"http show sslcert ipport=0.0.0.0:{port}");
            if (result.IsFailed)
            {
                return string.Empty;
            }

            var match = Regex.Match(result.Value, @"Certificate Hash\s*:\s*([0-9a-fA-F]+)");
            return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// Fails when the port has no binding; UpdateCertificate ignores this result.
        /// </summary>
        public Result DeleteSslCertificate(int port)
        {
            return RunNetsh($"http delete sslcert ipport=0.0.0.0:{port}").ToResult();
        }

        /// <summary>
        /// A null password opens the file without one. Only crypto, I/O and access errors become
        /// the InvalidCertificateFile error, and any other exception propagates. Through
        /// MachineKeyFlags the key lands in the machine key set.
        /// </summary>
        public Result<X509Certificate2> GetCertificateFromFile(FileInfo certificateFile, SecureString certificatePassword)
        {
            try
            {
                var password = certificatePassword == null ? null : PasswordHelper.SecureStringToString(certificatePassword);
                return Result.Ok(new X509Certificate2(certificateFile.FullName, password, MachineKeyFlags));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                this.logger.Error("Could not read certificate file {File}: {ErrorMessage}", certificateFile?.FullName, ex.Message);
                return Result.Fail(new BeldanixError(ErrorCode.InvalidCertificateFile, "The selected file is not a valid certificate or the password is wrong."));
            }
        }

        /// <summary>
        /// Loads the certificate only to describe it; the loaded object is not kept.
        /// </summary>
        public Result<CertificateInfo> GetCertificateInfoFromFile(FileInfo certificateFile, SecureString certificatePassword)
        {
            var certificateResult = this.GetCertificateFromFile(certificateFile, certificatePassword);
            if (certificateResult.IsFailed)
            {
                return certificateResult.ToResult();
            }

            return Result.Ok(ToCertificateInfo(certificateResult.Value));
        }

        /// <summary>
        /// Decides by trial. The file must be PKCS#12, and if it opens with no password the answer
        /// is false. Any error reading the file is returned as a failure instead of an answer.
        /// </summary>
        public Result<bool> IsCertificatePasswordProtected(FileInfo certificateFile)
        {
            try
            {
                var content = File.ReadAllBytes(certificateFile.FullName);
                if (X509Certificate2.GetCertContentType(content) != X509ContentType.Pkcs12)
                {
                    return Result.Fail("The file is no PFX file.");
                }

                try
                {
                    // The certificate is opened and disposed at once, because only whether the
                    // load throws matters here.
                    new X509Certificate2(content).Dispose();
                    return Result.Ok(false);
                }
                catch (CryptographicException)
                {
                    // A PFX that can't be opened without a password is protected by one.
                    return Result.Ok(true);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("Could not read certificate file {File}: {ErrorMessage}", certificateFile?.FullName, ex.Message);
                return Result.Fail("Could not read certificate file: " + ex.Message);
            }
        }

        /// <summary>
        /// The alternative names are the given name plus, when an IP address is given, that address
        /// in text form. So one or two entries are passed to the generator.
        /// </summary>
        public Result<X509Certificate2> GenerateSelfSignedCertificate(string subjectName, string subjectAlternativeName, IPAddress subjectAlternativeIpAddress)
        {
            try
            {
                var alternativeNames = new List<string> { subjectAlternativeName };
                if (subjectAlternativeIpAddress != null)
                {
                    alternativeNames.Add(subjectAlternativeIpAddress.ToString());
                }

                var generator = new X509CertGenerator();
                generator.SetDistinguishedNames(subjectName, null, null, null, null, null, alternativeNames);
                return Result.Ok(generator.CreateSelfSignedCert(MachineKeyFlags));
            }
            catch (Exception ex)
            {
                this.logger.Error("Could not generate self-signed certificate: {ErrorMessage}", ex.Message);
                return Result.Fail("Could not generate self-signed certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Describes the certificate as installed in LocalMachine\My, whatever store it came from.
        /// InstallationStates starts empty so that callers can fill it in.
        /// </summary>
        public static CertificateInfo ToCertificateInfo(X509Certificate2 certificate)
        {
            return new CertificateInfo
            {
                Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                Thumbprint = certificate.Thumbprint,
                Issuer = certificate.Issuer,
                StoreName = StoreName.My,
                StoreLocation = StoreLocation.LocalMachine,
                ValidUntil = certificate.NotAfter,
                InstallationStates = new Dictionary<string, InstallationState>()
            };
        }

        private static string GetUrl(string baseUrl, int port)
        {
            var path = baseUrl?.Trim('/');
            return string.IsNullOrEmpty(path) ? $"https://+:{port}/" : $"https://+:{port}/{path}/";
        }

        /// <summary>
        /// Maps the enum to the account names netsh expects. Every value other than the two service
        /// accounts, None included, falls to SYSTEM, but UpdateCertificate returns before calling
        /// this with None.
        /// </summary>
        private static string GetAccountName(NetshBindingAccount account)
        {
            switch (account)
            {
                case NetshBindingAccount.NetworkService:
                    return "NT AUTHORITY\\NETWORK SERVICE";
                case NetshBindingAccount.LocalService:
                    return "NT AUTHORITY\\LOCAL SERVICE";
                default:
                    return "NT AUTHORITY\\SYSTEM";
            }
        }

        /// <summary>
        /// Runs netsh without a window and waits for it to exit. A nonzero exit code fails with the
        /// trimmed output; otherwise the full output is returned for parsing, as GetSslThumbprint
        /// does. Standard output is read to the end before WaitForExit so that a full pipe buffer
        /// cannot keep netsh blocked. Failed exits are logged only at Verbose level, while a
        /// failure to start netsh is logged as an error.
        /// </summary>
        private Result<string> RunNetsh(string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        this.logger.Verbose("netsh {Arguments} failed: {Output}", arguments, output);
                        return Result.Fail("netsh " + arguments + " failed: " + output.Trim());
                    }

                    return Result.Ok(output);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("netsh {Arguments} failed: {ErrorMessage}", arguments, ex.Message);
                return Result.Fail("netsh " + arguments + " failed: " + ex.Message);
            }
        }
    }
}
