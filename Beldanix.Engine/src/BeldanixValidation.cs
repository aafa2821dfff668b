/*
 * Decides whether the stored BELDANIX and remote connector settings are consistent enough to go
 * on, or which step the user must take next. InitData keeps a snapshot taken at start, and
 * SetConfigurationCompleted sets a flag that a configuration run was finished.
 * ValidateBeldanixConfig and PreValidateFqdn compare against that snapshot, so InitData must come
 * first or they report NotInitialized. ValidateRemoteConnectorConfig looks only at the current
 * data. Every check returns a success carrying an outcome value, except the remote connector check
 * on missing data.
 */
using System;
using System.Threading;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Utility;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Compares the configuration read at start with the current one: a wizard run that changed
    /// the configuration must be finished, and the certificate must belong to the server name.
    /// </summary>
    public class BeldanixValidation : IBeldanixValidation
    {
        private readonly ILogger logger;
        /// <summary>
        /// Stays false until SetConfigurationCompleted(true) is called. While false, any change
        /// against the snapshot yields ConfigurationNotCompleted.
        /// </summary>
        private bool configurationCompleted;
        private ValidationData initialData;

        public BeldanixValidation(ILogger logger)
        {
            this.logger = logger;
        }

        public void InitData(ValidationData initialData, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("InitData");
            this.initialData = initialData;
        }

        public void SetConfigurationCompleted(bool completed)
        {
            configurationCompleted = completed;
        }

        public Result<BeldanixValidationResult> ValidateBeldanixConfig(ValidationData currentDataFromDb)
        {
            if (initialData?.BeldanixConfiguration == null || currentDataFromDb?.BeldanixConfiguration == null)
            {
                return Result.Ok(BeldanixValidationResult.NotInitialized);
            }

            // The checks run in a fixed order, and the first match wins: Transitional mode, then a
            // certificate mode without a thumbprint, then a renamed server still on the old
            // certificate, then any change without completion. Example: snapshot server 'host1'
            // with thumbprint AB; current ' HOST1' with thumbprint ab and the same modes. Nothing
            // counts as changed, and the result is Ok.
            var current = currentDataFromDb.BeldanixConfiguration;
            var initial = initialData.BeldanixConfiguration;
            if (current.TlsCertificateMode == CertificateMode.Transitional)
            {
                return Result.Ok(BeldanixValidationResult.RunConfigWizard);
            }

            var currentThumbprint = currentDataFromDb.CertificateInfo?.Thumbprint;
            var initialThumbprint = initialData.CertificateInfo?.Thumbprint;
            var certificateMode = current.TlsCertificateMode == CertificateMode.Automatic || current.TlsCertificateMode == CertificateMode.Manual;
            if (certificateMode && string.IsNullOrWhiteSpace(currentThumbprint))
            {
                return Result.Ok(BeldanixValidationResult.CertificateNotInstalled);
            }

            // A new server name needs a new certificate for that name.
            if (!SameName(current.Servername, initial.Servername) && !string.IsNullOrWhiteSpace(currentThumbprint) &&
                string.Equals(currentThumbprint, initialThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Ok(BeldanixValidationResult.FqdnChanged);
            }

            // Any difference in either mode, the name or the thumbprint counts. For example, a new
            // thumbprint for the same name is a change that needs SetConfigurationCompleted(true)
            // to pass.
            var changed = current.ServernameMode != initial.ServernameMode || current.TlsCertificateMode != initial.TlsCertificateMode ||
                          !SameName(current.Servername, initial.Servername) ||
                          !string.Equals(currentThumbprint, initialThumbprint, StringComparison.OrdinalIgnoreCase);
            if (changed && !configurationCompleted)
            {
                return Result.Ok(BeldanixValidationResult.ConfigurationNotCompleted);
            }

            return Result.Ok(BeldanixValidationResult.Ok);
        }

        public Result<RemoteConnectorValidationResult> ValidateRemoteConnectorConfig(ValidationData currentDataFromDb)
        {
            var remoteConnector = currentDataFromDb?.RemoteConnectorInfo;
            var configuration = currentDataFromDb?.BeldanixConfiguration;
            if (remoteConnector == null || configuration == null)
            {
                return Result.Fail<RemoteConnectorValidationResult>("Validation data is not initialized");
            }

            var host = remoteConnector.AuthenticationEndpointHost;
            // With a certificate for the server name, clients reach the authentication endpoint
            // under that name only.
            var nameCertificate = configuration.TlsCertificateMode == CertificateMode.Automatic || configuration.TlsCertificateMode == CertificateMode.Manual;
            // An invalid host is never correct. When the TLS mode is Automatic or Manual, a valid
            // host must also equal the server name, ignoring case and outer spaces. Example: mode
            // Manual, server 'srv1', host 'srv2' is incorrect; it gives ConfigureRc with remote
            // access enabled and ConfigureRcLater without.
            var hostCorrect = ValidationHelper.IsValidHost(host) && (!nameCertificate || SameName(host, configuration.Servername));
            if (hostCorrect)
            {
                return Result.Ok(RemoteConnectorValidationResult.Ok);
            }

            if (remoteConnector.EnableRemoteAccess)
            {
                return Result.Ok(RemoteConnectorValidationResult.ConfigureRc);
            }

            // A disabled connector with an empty host isn't configured at all, which counts as Ok.
            return Result.Ok(string.IsNullOrWhiteSpace(host) ? RemoteConnectorValidationResult.Ok : RemoteConnectorValidationResult.ConfigureRcLater);
        }

        public Result<BeldanixFqdnValidationResult> PreValidateFqdn(string fqdn, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Checks the proposed name against the snapshot, not the current store. Example:
            // snapshot 'host1' with a thumbprint and proposed 'host2' gives FqdnChanged; without a
            // stored thumbprint, any name is Ok.
            if (initialData?.BeldanixConfiguration == null)
            {
                return Result.Ok(BeldanixFqdnValidationResult.NotInitialized);
            }

            // A certificate stored for another name doesn't fit the new one.
            var certificateStored = !string.IsNullOrWhiteSpace(initialData.CertificateInfo?.Thumbprint);
            if (certificateStored && !SameName(fqdn, initialData.BeldanixConfiguration.Servername))
            {
                return Result.Ok(BeldanixFqdnValidationResult.FqdnChanged);
            }

            return Result.Ok(BeldanixFqdnValidationResult.Ok);
        }

        /// <summary>
        /// Null, empty and whitespace-only names are all equal. Otherwise the names match after
        /// trimming, ignoring case.
        /// </summary>
        private static bool SameName(string first, string second)
        {
            return string.Equals(first?.Trim() ?? string.Empty, second?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
    }
}
