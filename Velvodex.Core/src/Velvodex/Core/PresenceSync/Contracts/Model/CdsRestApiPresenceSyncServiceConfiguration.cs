namespace Velvodex.Core.PresenceSync.Contracts.Model
{
    /// <summary>
    /// The presence sync settings of the identity federation, as the CDS sends them
    /// (instance/identityfederation/presencesyncconfig and the PresenceSyncServiceConfiguration
    /// notification).
    /// </summary>
    public class CdsRestApiPresenceSyncServiceConfiguration
    {
        public string ApplicationId { get; set; }

        public string DomainId { get; set; }

        public CdsRestApiPresenceStatusSyncMode PresenceSyncMode { get; set; }

        public CdsRestApiServiceCredentials ServiceCredentials { get; set; }
    }

    public class CdsRestApiServiceCredentials
    {
        public CredentialType CredentialType { get; set; }

        /// <summary>
        /// The client secret, or the password of the certificate file.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The PKCS#12 certificate file when CredentialType is Certificate.
        /// </summary>
        public byte[] CertificateData { get; set; }
    }

    public enum CdsRestApiPresenceStatusSyncMode
    {
        Off = 0,
        FromTeamsToVelvodex = 1,
        FromTeamsToVelvodexWithCallBidirectional = 2
    }

    public enum CredentialType
    {
        None = 0,
        Password = 1,
        Certificate = 2
    }
}
