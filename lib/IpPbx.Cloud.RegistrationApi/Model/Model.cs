using System;
using System.Collections.Generic;

namespace IpPbx.Cloud.RegistrationApi.Model
{
    /// <summary>
    /// The reseller of a tenant as the registration service knows it (stored as JSON): the
    /// contact the licence alerts go to and what the reseller allows the tenant's users.
    /// </summary>
    public class TenantPbxInstanceResellerInfo
    {
        public string TenantName { get; set; }
        public string CompanyName { get; set; }
        public string ContactName { get; set; }
        public string EMail { get; set; }
        public bool AllowProductRating { get; set; }
        public bool AllowIdeas { get; set; }
    }

    /// <summary>What a hosted PBX instance reports when it registers and asks for its licence document.</summary>
    public class TenantPbxInstanceRegisterParametersV2
    {
        public string TenantName { get; set; }
        public string Address { get; set; }
        public string PbxVersion { get; set; }
        public DateTime StartTime { get; set; }
        public string DatabaseConnection { get; set; }
        public int NumberConfiguredDevices { get; set; }
        public int NumberConfiguredUsers { get; set; }
        public int NumberConfiguredConferenceRooms { get; set; }
        public int NumberConfiguredFaxChannels { get; set; }
        public List<TenantFeatureProfileUsage> FeatureProfileUsages { get; set; } = new List<TenantFeatureProfileUsage>();
        public DateTimeOffset? LastDocumentFrom { get; set; }
        public string MachineHash { get; set; }
    }

    public class TenantFeatureProfileUsage
    {
        public string Name { get; set; }
        public int UserCount { get; set; }
    }

    /// <summary>
    /// The answer to a registration: the signed licence document, the addresses of the cloud
    /// services and the retention limits the hoster sets.
    /// </summary>
    public class TenantPbxInstanceRegistrationInfoV2
    {
        public string LicenseXmlDocument { get; set; }
        public string VelvodexRpsAddress { get; set; }
        public string VelvodexCentralizedServicesAddress { get; set; }
        public int? CdrRetentionMaxDays { get; set; }
        public int? RecordingRetentionMaxDays { get; set; }
        public int? VoiceMessageRetentionMaxDays { get; set; }
        public int? VoiceMessageMaxQuotaInMegaBytes { get; set; }
        public int? GroupVoiceMessageMaxQuotaInMegaBytes { get; set; }
    }
}
