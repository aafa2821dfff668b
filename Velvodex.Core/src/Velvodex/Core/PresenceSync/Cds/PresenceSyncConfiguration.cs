/*
 * Holds the presence sync settings: the application id, the authority URL, the credential type,
 * the secret, the certificate and the sync mode. It loads them from the CDS once, when it is
 * constructed. Afterwards CdsSubsystem calls ApplyChangedSettings with each configuration
 * notification. That method compares every value with the incoming one and replaces those that
 * differ. It returns true if any changed, and the caller then raises OnNotifyConfigurationChanged.
 */
namespace Velvodex.Core.PresenceSync.Cds
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    using Microsoft.Extensions.Logging;

    using Velvodex.Core.CdsRestClient;
    using Velvodex.Core.CdsRestClient.Model;
    using Velvodex.Core.PresenceSync.Contracts.Enums;
    using Velvodex.Core.PresenceSync.Contracts.Interfaces;
    using Velvodex.Core.PresenceSync.Contracts.Model;

    public class PresenceSyncConfiguration : IPresenceSyncConfiguration
    {
        private readonly ILogger<PresenceSyncConfiguration> logger;

        private readonly ICdsRestApiAccess restApiAccess;

        public PresenceSyncConfiguration(ILogger<PresenceSyncConfiguration> logger, ICdsRestApiAccess restApiAccess)
        {
            this.logger = logger;
            this.restApiAccess = restApiAccess;

            // Result blocks the constructor until the REST call completes; a failed call surfaces
            // here as an AggregateException, so no instance is created.
            CdsRestApiPresenceSyncServiceConfiguration config =
                this.restApiAccess.GetPresenceSyncServiceConfiguration().Result;

            this.MsTeamsAppGuid = config.ApplicationId;
            // If ServiceCredentials is null, the secret is null, the credential type is None and
            // no certificate is loaded.
            this.MsTeamsClientSecret = config.ServiceCredentials?.Password;
            // Concatenation treats a null DomainId as empty, which leaves only the fixed prefix.
            this.MsTeamsAzureAdInstanceUrl = "https://login.microsoftonline.com/" + config.DomainId;
            this.MsTeamsStatusSyncMode = MapSyncMode(config.PresenceSyncMode);
            this.MsTeamsCredentialType = config.ServiceCredentials?.CredentialType ?? CredentialType.None;
            // The certificate is built from the raw data and the password; Exportable allows its
            // private key to be exported later.
            this.MsTeamsClientCertificate = config.ServiceCredentials?.CertificateData != null ? new X509Certificate2(config.ServiceCredentials.CertificateData, config.ServiceCredentials.Password, X509KeyStorageFlags.Exportable) : null;

            this.logger.LogInformation($"Config Loaded with mode: {this.MsTeamsStatusSyncMode} and credential type: {this.MsTeamsCredentialType}");
        }

        public MsTeamsStatusSyncMode MsTeamsStatusSyncMode { get; private set; }

        /// <summary>
        /// False whenever the mapped mode is Unknown, which covers both Off and any unrecognised
        /// CDS mode.
        /// </summary>
        public bool ServiceEnabled => this.MsTeamsStatusSyncMode != MsTeamsStatusSyncMode.Unknown;

        public string MsTeamsAppGuid { get; private set; }

        public string MsTeamsAzureAdInstanceUrl { get; private set; }

        public string MsTeamsClientSecret { get; private set; }

        public CredentialType MsTeamsCredentialType { get; private set; }

        public X509Certificate2 MsTeamsClientCertificate { get; private set; }

        public bool ApplyChangedSettings(IEnumerable<CdsRestApiServiceSetting> settings)
        {
            // Ignores its input and returns false, so callers never raise a change event through
            // this overload.
            this.logger.LogWarning("ApplyChangedSettings called with old configuration mechanism.");
            return false;
        }

        /// <summary>
        /// Each value is compared with an ordinal comparison and replaced only if it differs.
        /// Unlike the constructor, a null ServiceCredentials leaves the credential type, the
        /// certificate and the secret unchanged instead of resetting them.
        /// </summary>
        public bool ApplyChangedSettings(CdsRestApiPresenceSyncServiceConfiguration config)
        {
            var modified = false;
            if (string.CompareOrdinal(this.MsTeamsAppGuid, config.ApplicationId) != 0)
            {
                modified = true;
                this.MsTeamsAppGuid = config.ApplicationId;
                this.logger.LogInformation("Config updated MsTeamsAppGuid: " + this.MsTeamsAppGuid);
            }

            if (config.ServiceCredentials != null && this.MsTeamsCredentialType != config.ServiceCredentials.CredentialType)
            {
                modified = true;
                this.MsTeamsCredentialType = config.ServiceCredentials.CredentialType;
                this.logger.LogInformation($"Config updated CredentialType: {this.MsTeamsCredentialType}");
            }

            // The check reads the credential type as just updated above. While it is Certificate,
            // a new X509Certificate2 is built on every call, even when nothing has changed.
            if (config.ServiceCredentials != null && this.MsTeamsCredentialType == CredentialType.Certificate)
            {
                var cert = new X509Certificate2(config.ServiceCredentials.CertificateData, config.ServiceCredentials.Password, X509KeyStorageFlags.Exportable);

                // Certificates are compared by Thumbprint. With no current certificate the right
                // side is null, so any loaded certificate counts as a change.
                if (string.CompareOrdinal(cert.Thumbprint, this.MsTeamsClientCertificate?.Thumbprint) != 0)
                {
                    modified = true;
                    this.MsTeamsClientCertificate = cert;
                    this.logger.LogInformation("Config updated certificate: " + this.MsTeamsClientCertificate.Thumbprint);
                }
            }

            if (config.ServiceCredentials != null)
            {
                if (string.CompareOrdinal(this.MsTeamsClientSecret, config.ServiceCredentials?.Password) != 0)
                {
                    modified = true;
                    this.MsTeamsClientSecret = config.ServiceCredentials?.Password;
                    // The secret itself is masked in the log.
                    this.logger.LogInformation("Config updated MsTeamsClientSecret: " + "****");
                }
            }

            // The authority is rebuilt exactly as in the constructor, so an unchanged DomainId
            // compares equal.
            if (string.CompareOrdinal(this.MsTeamsAzureAdInstanceUrl, "https://login.microsoftonline.com/" + config.DomainId) != 0)
            {
                modified = true;
                this.MsTeamsAzureAdInstanceUrl = "https://login.microsoftonline.com/" + config.DomainId;
                this.logger.LogInformation("Config updated MsTeamsAzureAdInstanceUrl: " + this.MsTeamsAzureAdInstanceUrl);
            }

            // Mapped modes are compared, so a switch from Off to an unrecognised mode is not a
            // change, since both map to Unknown.
            if (this.MsTeamsStatusSyncMode != MapSyncMode(config.PresenceSyncMode))
            {
                modified = true;
                this.MsTeamsStatusSyncMode = MapSyncMode(config.PresenceSyncMode);
                this.logger.LogInformation($"Config updated MsTeamsStatusSyncMode: {this.MsTeamsStatusSyncMode}");
            }

            return modified;
        }

        /// <summary>
        /// Only the two sync directions map through; Off and every other value become Unknown,
        /// which disables the service.
        /// </summary>
        private static MsTeamsStatusSyncMode MapSyncMode(CdsRestApiPresenceStatusSyncMode syncMode)
        {
            switch (syncMode)
            {
                case CdsRestApiPresenceStatusSyncMode.Off:
                    return MsTeamsStatusSyncMode.Unknown;
                case CdsRestApiPresenceStatusSyncMode.FromTeamsToVelvodex:
                    return MsTeamsStatusSyncMode.FromTeamsToVelvodex;
                case CdsRestApiPresenceStatusSyncMode.FromTeamsToVelvodexWithCallBidirectional:
                    return MsTeamsStatusSyncMode.FromTeamsToVelvodexWithCallBidirectional;
                default:
                    return MsTeamsStatusSyncMode.Unknown;
            }
        }
    }
}
