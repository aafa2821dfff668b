using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace IpPbx.Cloud.RegistrationApi.Model.Licensing
{
    /// <summary>
    /// How much of a licensed item is in use, and how much of it is subscribed or purchased.
    /// </summary>
    [DataContract]
    [KnownType(typeof(FeatureProfileUsage))]
    [KnownType(typeof(AddOnUserFeatureUsage))]
    [KnownType(typeof(TenantFeatureUsage))]
    public abstract class Usage
    {
        [DataMember]
        public int CurrentlyUsed { get; set; }

        [DataMember]
        public int Subscribed { get; set; }

        [DataMember]
        public int Purchased { get; set; }
    }

    [DataContract]
    public class FeatureProfileUsage : Usage
    {
        [DataMember]
        public Guid GlobalProfileId { get; set; }

        [DataMember]
        public string ProfileName { get; set; }
    }

    [DataContract]
    public class AddOnUserFeatureUsage : Usage
    {
        [DataMember]
        public Guid FeatureId { get; set; }

        [DataMember]
        public string UserFeatureName { get; set; }
    }

    [DataContract]
    public class TenantFeatureUsage : Usage
    {
        [DataMember]
        public Guid TenantFeatureId { get; set; }

        [DataMember]
        public string TenantFeatureName { get; set; }
    }

    [DataContract]
    public enum LicenseAlertInfoTarget
    {
        [EnumMember] FeatureProfile,
        [EnumMember] TenantFeature,
        [EnumMember] UserAddOnFeature,
    }

    /// <summary>More of a licensed item is in use than the licences valid at a day grant.</summary>
    [DataContract]
    public class LicenseAlertInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int AmountMissing { get; set; }

        [DataMember]
        public DateTime At { get; set; }

        [DataMember]
        public string TargetName { get; set; }

        [DataMember]
        public string TargetType { get; set; }

        [DataMember]
        public LicenseAlertInfoTarget Target { get; set; }
    }

    /// <summary>A request for the current licence document of an installation.</summary>
    public class LicenseRequest
    {
        public string TenantInstanceId { get; set; }
        public string IpPbxVersion { get; set; }
        public bool Manual { get; set; }
        public DateTimeOffset? LastDocumentFrom { get; set; }
        public string MachineHash { get; set; }
    }

    /// <summary>A key and value describing the system an installation runs on.</summary>
    public class SystemProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public enum EnterpriseLicenseType
    {
        Permanent,
        Floating,
        Temporary,
    }

    public enum EnterpriseLicenseLimitType
    {
        None,
        Date,
        Days,
    }

    /// <summary>A licence installed on an on-premises server, as reported to the licence service.</summary>
    public class EnterpriseLicense
    {
        public uint LicenseId { get; set; }
        public uint ProductId { get; set; }
        public string FriendlyName { get; set; }
        public uint SerialNumber { get; set; }
        public uint LicenseCount { get; set; }
        public EnterpriseLicenseType Type { get; set; }
        public EnterpriseLicenseLimitType LimitationType { get; set; }
        public bool Evaluation { get; set; }
        public DateTime ExpirationDate { get; set; }
        public uint ExpirationDays { get; set; }
        public DateTime ExpiresOnDate { get; set; }
        public uint Oemid { get; set; }
        public uint VersionNumber { get; set; }
    }

    /// <summary>A feature the licences of an on-premises server enable.</summary>
    public class EnterpriseEnabledFeature
    {
        public Guid FeatureId { get; set; }
        public uint EntryId { get; set; }
        public uint ParentId { get; set; }
    }

    /// <summary>
    /// What an installation uploads to the licence service: its usage of licensed items and,
    /// on-premises, the licences installed on it.
    /// </summary>
    public class UsageDocument
    {
        public string InstanceId { get; set; }
        public bool ForAccounting { get; set; }
        public string MachineHash { get; set; }
        public int NumberConfiguredUsers { get; set; }
        public List<Usage> UsageList { get; set; } = new List<Usage>();
        public List<SystemProperty> SystemProperties { get; set; } = new List<SystemProperty>();
        public string LicenseCustomerName { get; set; }
        public string LicenseResellerName { get; set; }
        public string LicenseServerSerial { get; set; }
        public List<EnterpriseLicense> EnterpriseLicenses { get; set; }
        public List<EnterpriseEnabledFeature> EnterpriseEnabledFeatures { get; set; }

        /// <summary>
        /// The document as it is uploaded: JSON, each usage entry with its type name so the
        /// service tells profile, add-on and tenant feature usage apart.
        /// </summary>
        public string ToDocumentDto()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        }
    }
}
