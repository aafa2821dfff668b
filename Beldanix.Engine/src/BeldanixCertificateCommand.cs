/*
 * Puts a certificate in place across every local service and keeps the configuration store, the
 * registry and the change notification in line with it. InstallCertificateAsync validates and
 * loads a password-protected file, adds it to the machine store, provisions each service from the
 * provisioning provider, retires the certificate recorded before, then writes the registry, the
 * stored record and the notification in that order. RemoveCertificateAsync reverses this through
 * the shared RemoveFromServicesAsync. Generation and renewal are handed to the certificate
 * generator. Every failure path goes through Fail, which logs to the event-log logger and appends
 * a coded BeldanixError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Installs the BELDANIX certificate (a PFX file, or one from Let's Encrypt) for every service
    /// on this machine, records it in the configuration store and removes it again.
    /// </summary>
    public class BeldanixCertificateCommand : IBeldanixCertificateCommand
    {
        private readonly ICdsNotification cdsNotification;
        private readonly IBeldanixConfiguration configuration;
        private readonly IBeldanixCertificateGenerator certificateGenerator;
        /// <summary>
        /// Derived from logger in the constructor. Its events carry the property EventLog=true,
        /// which sets the event-log entries apart from the Verbose trace written through logger.
        /// </summary>
        private readonly ILogger eventLogger;
        private readonly ILogger logger;
        private readonly ICertificateProvisioningProvider provisioningProvider;
        private readonly IWindowsApi windowsApi;

        public BeldanixCertificateCommand(ILogger logger, IBeldanixConfiguration configuration, IWindowsApi windowsApi,
            ICertificateProvisioningProvider provisioningProvider, IBeldanixCertificateGenerator certificateGenerator,
            ICdsNotification cdsNotification)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.windowsApi = windowsApi;
            this.provisioningProvider = provisioningProvider;
            this.certificateGenerator = certificateGenerator;
            this.cdsNotification = cdsNotification;
            eventLogger = logger.ForContext("EventLog", true);
        }

        public async Task<Result<CertificateInfo>> InstallCertificateAsync(FileInfo certificateFilePath, SecureString certificateFilePassword,
            IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("InstallCertificateAsync {file}", certificateFilePath?.FullName);

            // The file is checked before it is loaded. A failed check ends here with
            // InstallCertificateFailed. A successful check returns a state that the switch below
            // sorts.
            var validationResult = windowsApi.IsCertificateValid(certificateFilePath, certificateFilePassword);
            if (validationResult.IsFailed)
            {
                return Fail(validationResult.ToResult(), ErrorCode.InstallCertificateFailed, "Install certificate failed");
            }

            // An almost expired certificate is installed; an expired one or one without private
            // key can't serve TLS.
            switch (validationResult.Value)
            {
                case CertificateValidationResult.Expired:
                    return Result.Fail(new BeldanixError(ErrorCode.CertificateExpired, "Certificate expired"));
                case CertificateValidationResult.PrivateKeyMissing:
                    return Result.Fail(new BeldanixError(ErrorCode.PrivateKeyNotFound, "Private key not found"));
            }

            // Loaded only after validation reported neither Expired nor PrivateKeyMissing.
            var certificateResult = windowsApi.GetCertificateFromFile(certificateFilePath, certificateFilePassword);
            if (certificateResult.IsFailed)
            {
                return Fail(certificateResult.ToResult(), ErrorCode.InstallCertificateFailed, "Install certificate failed");
            }

            var certificate = certificateResult.Value;
            // The previous record is read before anything changes, because its thumbprint decides
            // below which certificate to retire. A failed read aborts before the machine store is
            // touched.
            var previousInfo = await configuration.GetBeldanixCertificateInfoAsync(progress, cancellationToken);
            if (previousInfo.IsFailed)
            {
                return Fail(previousInfo.ToResult(), ErrorCode.InstallCertificateFailed, "Install certificate failed");
            }

            // The certificate enters the machine store before any service is provisioned with it.
            var storeResult = MachineCertificateStore.Add(certificate);
            if (storeResult.IsFailed)
            {
                return Fail(storeResult, ErrorCode.InstallCertificateFailed, "Install certificate failed");
            }

            // Keyed by each service's ToString() text. This map becomes both the registry entry
            // and the InstallationStates of the stored record, and ConfigDataStore's entry picks
            // the protocol below.
            var installationStates = new Dictionary<string, InstallationState>();
            foreach (var service in provisioningProvider.GetServices())
            {
                // A service without an adapter, or whose provisioning fails, is marked
                // InstallationFailed and the loop goes on. One broken service therefore doesn't
                // stop the install, and the method can still return success with some services
                // failed.
                var adapterResult = provisioningProvider.GetCertificateProvisioningAdapter(service);
                if (adapterResult.IsFailed)
                {
                    installationStates[service.ToString()] = InstallationState.InstallationFailed;
                    continue;
                }

                var provisionResult = await adapterResult.Value.ProvisionAsync(certificate, progress, cancellationToken);
                installationStates[service.ToString()] = provisionResult.IsSuccess ? provisionResult.Value : InstallationState.InstallationFailed;
            }

            // The certificate that was installed before is replaced everywhere.
            var previousThumbprint = previousInfo.Value.Thumbprint;
            // Compared case-insensitively, so reinstalling the same certificate (AB12 stored, ab12
            // installed) skips removal. Otherwise removal would take the just-added certificate
            // out of the machine store again. An empty stored thumbprint means nothing was
            // installed before.
            if (!string.IsNullOrWhiteSpace(previousThumbprint) &&
                !previousThumbprint.Equals(certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                // Passing false keeps DeprovisionAsync from running, so only the per-service store
                // removal and the machine-store removal run for the old thumbprint. The outcome
                // doesn't change the result of the install.
                await RemoveFromServicesAsync(previousThumbprint, false, progress, cancellationToken);
            }

            var certificateInfo = ToCertificateInfo(certificate, installationStates);
            // The registry, configuration store and notification steps run in this order, each
            // only if the step before succeeded. The first failure reaches Fail below, and the
            // later steps are skipped.
            var result = windowsApi.WriteCertThumbprintToRegistry(certificate.Thumbprint, installationStates);
            if (result.IsSuccess)
            {
                result = await configuration.SetCertificateInfoAsync(certificateInfo, progress, cancellationToken);
            }

            if (result.IsSuccess)
            {
                // Https only when ConfigDataStore is in the map with Installed. A missing entry,
                // InstallationFailed or any other state gives Http.
                var protocol = installationStates.TryGetValue(IpPbxServices.ConfigDataStore.ToString(), out var state) && state == InstallationState.Installed
                    ? LorveniaProvisioningProtocol.Https
                    : LorveniaProvisioningProtocol.Http;
                result = await cdsNotification.NotifyChangesAsync(protocol, installationStates, progress, cancellationToken);
            }

            if (result.IsFailed)
            {
                return Fail(result, ErrorCode.InstallCertificateFailed, "Install certificate failed");
            }

            eventLogger.Information("Installed certificate {name} ({thumbprint})", certificateInfo.Name, certificateInfo.Thumbprint);
            return Result.Ok(certificateInfo);
        }

        public async Task<Result> GenerateAndInstallCertificateAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GenerateAndInstallCertificateAsync");
            // The server name and Let's Encrypt e-mail address of the stored configuration are the
            // inputs to generation. Without a readable configuration, nothing is generated.
            var configurationResult = await configuration.GetBeldanixConfigurationAsync(progress, cancellationToken);
            if (configurationResult.IsFailed)
            {
                return Fail(configurationResult.ToResult(), ErrorCode.GenerateAndInstallCertificateFailed, "Generate certificate failed");
            }

            var result = await certificateGenerator.GenerateAndInstallCertificate(configurationResult.Value.Servername,
                configurationResult.Value.LetsEncryptEmailAddress, progress, cancellationToken);
            return result.IsFailed ? Fail(result, ErrorCode.GenerateAndInstallCertificateFailed, "Generate certificate failed") : result;
        }

        public async Task<Result> RenewCertificateAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RenewCertificateAsync");
            var result = await certificateGenerator.RenewCertificate(progress, cancellationToken);
            // Only a failure is wrapped with the coded error; a success from the generator passes
            // through unchanged.
            return result.IsFailed ? Fail(result, ErrorCode.RenewCertificateFailed, "Renew certificate failed") : result;
        }

        public async Task<Result> RemoveCertificateAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RemoveCertificateAsync");
            var certificateInfoResult = await configuration.GetBeldanixCertificateInfoAsync(progress, cancellationToken);
            if (certificateInfoResult.IsFailed)
            {
                return Fail(certificateInfoResult.ToResult(), ErrorCode.RemoveCertificateFailed, "Remove certificate failed");
            }

            // An empty or whitespace thumbprint means no certificate is recorded. Services are
            // left alone, but the stored info is still removed.
            var thumbprint = certificateInfoResult.Value.Thumbprint;
            var result = string.IsNullOrWhiteSpace(thumbprint)
                ? Result.Ok()
                : await RemoveFromServicesAsync(thumbprint, true, progress, cancellationToken);
            // The stored info is cleared only after the services and the machine store gave up the
            // certificate, so a failed removal keeps the thumbprint recorded for another attempt.
            if (result.IsSuccess)
            {
                result = await configuration.RemoveBeldanixCertificateInfoAsync(progress, cancellationToken);
            }

            if (result.IsFailed)
            {
                return Fail(result, ErrorCode.RemoveCertificateFailed, "Remove certificate failed");
            }

            eventLogger.Information("Removed certificate {thumbprint}", thumbprint);
            return Result.Ok();
        }

        public Result<CertificateInfo> GetCertificateInfoFromFile(FileInfo certificateFilePath, SecureString certificateFilePassword)
        {
            logger.Verbose("GetCertificateInfoFromFile {file}", certificateFilePath?.FullName);
            // Unlike the other methods here, a failure is not written to the event log; the coded
            // error is just appended after the errors from windowsApi.
            var result = windowsApi.GetCertificateInfoFromFile(certificateFilePath, certificateFilePassword);
            return result.IsFailed
                ? result.WithError(new BeldanixError(ErrorCode.GetCertificateInfoFromFileFailed, "Could not read the certificate file"))
                : result;
        }

        /// <summary>
        /// Walks the same services as the install. For each service with an adapter, it optionally
        /// deprovisions, then removes the thumbprint from that service's store. Errors are merged
        /// rather than returned early, so every service is tried and the result fails if any step
        /// failed. Services without an adapter are skipped without an error.
        /// </summary>
        private async Task<Result> RemoveFromServicesAsync(string thumbprint, bool deprovision, IProgress<int> progress, CancellationToken cancellationToken)
        {
            var result = Result.Ok();
            foreach (var service in provisioningProvider.GetServices())
            {
                var adapterResult = provisioningProvider.GetCertificateProvisioningAdapter(service);
                if (adapterResult.IsFailed)
                {
                    continue;
                }

                if (deprovision)
                {
                    result = Result.Merge(result, await adapterResult.Value.DeprovisionAsync(thumbprint, progress, cancellationToken));
                }

                result = Result.Merge(result, await adapterResult.Value.RemoveCertificateFromStore(thumbprint, progress, cancellationToken));
            }

            // The machine-store removal runs even when service steps failed, and its outcome joins
            // the merged result.
            return Result.Merge(result, MachineCertificateStore.Remove(thumbprint));
        }

        /// <summary>
        /// Builds the record kept in configuration. Name is the subject's simple name, the store is
        /// fixed as LocalMachine My, and ValidUntil is NotAfter. The states map is assigned as is,
        /// so the same dictionary goes to the registry write and the record.
        /// </summary>
        private static CertificateInfo ToCertificateInfo(X509Certificate2 certificate, Dictionary<string, InstallationState> installationStates)
        {
            return new CertificateInfo
            {
                Name = certificate.GetNameInfo(X509NameType.SimpleName, false),
                Thumbprint = certificate.Thumbprint,
                Issuer = certificate.Issuer,
                StoreName = StoreName.My,
                StoreLocation = StoreLocation.LocalMachine,
                ValidUntil = certificate.NotAfter,
                InstallationStates = installationStates
            };
        }

        private Result Fail(Result result, ErrorCode errorCode, string message)
        {
            // The :l format writes the strings without quotes. Only the first underlying error is
            // logged, and its message is null if the result carries no errors.
            eventLogger.Error("{message:l} with: {errorMessage:l}", message, result.Errors.FirstOrDefault()?.Message);
            // The coded error is appended after the existing ones, so callers keep the low-level
            // cause and see the BeldanixError last.
            return result.WithError(new BeldanixError(errorCode, message));
        }
    }
}
