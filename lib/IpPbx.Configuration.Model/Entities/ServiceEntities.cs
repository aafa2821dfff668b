using System;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Model.Entities
{
    /// <summary>A service's report that it loaded its configuration.</summary>
    [DataContract]
    public class ServiceConfigurationLoadedConfirmation
    {
        [DataMember] public string ServiceName { get; set; }
        [DataMember] public string DateTime { get; set; }
        [DataMember] public bool WithoutErrors { get; set; }
    }

    /// <summary>
    /// Whether the product rating and ideas links are offered; the reseller of the tenant
    /// decides. CachedInstance holds the values the last reseller information set.
    /// </summary>
    [DataContract]
    public class ProductNetPromoterScoreConfiguration
    {
        public static ProductNetPromoterScoreConfiguration CachedInstance { get; set; }

        [DataMember] public bool ResellerAllowsProductRating { get; set; }
        [DataMember] public bool ResellersAllowsIdeas { get; set; }
    }

    /// <summary>The contact person of the reseller of the tenant.</summary>
    [DataContract]
    public class ResellerContact
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string EMail { get; set; }
        [DataMember] public string CompanyName { get; set; }
    }

    /// <summary>Where the technical contact of the tenant comes from.</summary>
    [DataContract]
    public enum TechnicalContactSourceType
    {
        [EnumMember] ResellerInfo,
        [EnumMember] UserStaticContact,
        [EnumMember] VelvodexWareUser,
    }

    /// <summary>
    /// The configured source of the technical contact (stored as JSON): the reseller, a contact
    /// typed in, or a user of the system.
    /// </summary>
    [DataContract]
    public class TechnicalContactConfiguration
    {
        [DataMember] public TechnicalContactSourceType Type { get; set; }
        [DataMember] public TechnicalContact DirectContact { get; set; }
        [DataMember] public int? UserId { get; set; }
    }

    /// <summary>The kind of token the identity provider hands the login page.</summary>
    [DataContract]
    public enum AuthorizationTokenType
    {
        [EnumMember] IdToken,
        [EnumMember] JsonWebToken,
    }

    /// <summary>How the users of an identity federation endpoint are synchronized.</summary>
    public enum UserSyncType
    {
        Automatic = 0,
        Manual = 1,
    }

    /// <summary>The state of a phone at the vendor's redirect provisioning service (stored as an int).</summary>
    public enum VelvodexRpsDeviceState
    {
        None = 0,
        Success = 1,
        Failed = 2,
        Deleted = 3,
    }

    /// <summary>
    /// The settings of an identity federation endpoint: the identity provider, what is synced
    /// from it and the credentials the service signs in with.
    /// </summary>
    public class FederationEndpointConfiguration
    {
        public string ApplicationId { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public bool CalendarSyncEnabled { get; set; }
        public bool ContactSyncEnabled { get; set; }
        public string DisplayName { get; set; }
        public string DomainId { get; set; }
        public bool Enabled { get; set; }
        public FederationEndpointType EndpointType { get; set; }
        public string GraphApiUrl { get; set; }
        public string MetadataDocument { get; set; }
        public PresenceStatusSyncMode PresenceSyncMode { get; set; }
        public ServiceTelemetry PresenceSyncServiceTelemetry { get; set; }
        public CredentialsConfiguration ServiceCredentials { get; set; }
        public CredentialsConfigurationInfo ServiceCredentialsInfo { get; set; }
        public SyncConfiguration SyncConfiguration { get; set; }
        public bool SyncFederatedDisplayNames { get; set; }
        public UserSyncType UserSynchronization { get; set; }
    }

    /// <summary>The configuration of the presence sync service, as it is pushed to it.</summary>
    public class PresenceSyncServiceConfiguration
    {
        public FederationEndpointType EndpointType { get; set; }
        public bool Enabled { get; set; }
        public string ApplicationId { get; set; }
        public string DomainId { get; set; }
        public string MetadataDocument { get; set; }
        public string GraphApiUrl { get; set; }
        public PresenceStatusSyncMode PresenceSyncMode { get; set; }
        public CredentialsConfiguration ServiceCredentials { get; set; }
    }
}
