/*
 * Lists the presence sync settings CdsSubsystem depends on. It reads ServiceEnabled for logging
 * and forwards each configuration notification to an ApplyChangedSettings overload.
 */
namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    using Velvodex.Core.CdsRestClient.Model;
    using Velvodex.Core.PresenceSync.Contracts.Enums;
    using Velvodex.Core.PresenceSync.Contracts.Model;

    /// <summary>
    /// Interface for the different configuration options.
    /// </summary>
    public interface IPresenceSyncConfiguration
    {
        MsTeamsStatusSyncMode MsTeamsStatusSyncMode { get; }

        bool ServiceEnabled { get; }

        string MsTeamsAppGuid { get; }

        string MsTeamsAzureAdInstanceUrl { get; }

        string MsTeamsClientSecret { get; }

        CredentialType MsTeamsCredentialType { get; }

        X509Certificate2 MsTeamsClientCertificate { get; }

        /// <summary>
        /// A true return from either overload means a stored value changed, and it triggers
        /// OnNotifyConfigurationChanged in CdsSubsystem.
        /// </summary>
        bool ApplyChangedSettings(IEnumerable<CdsRestApiServiceSetting> settings);

        bool ApplyChangedSettings(CdsRestApiPresenceSyncServiceConfiguration config);
    }
}
