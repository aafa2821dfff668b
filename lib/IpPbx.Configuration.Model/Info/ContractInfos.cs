/*
 * Declares the data contracts that services return: number collisions, API roles, certificate
 * state, counts, LDAP and trunk settings, bulk results, trace files and recording codecs. Each
 * class is marked DataContract, so the DataContractSerializer writes only its DataMember
 * properties. No DataMember sets a Name, so each goes out under its property name, and renaming a
 * property changes the wire. The classes hold no logic, and only BulkAdminResult initialises its
 * members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IpPbx.Configuration.Model.Info
{
    // Results that service contracts return and that no code of the parts fills or reads yet:
    // they carry only what their producers will set.

    /// <summary>A dial plan entry that an internal number collides with.</summary>
    [DataContract]
    public class InternalCollisionInfo
    {
        [DataMember] public string Number { get; set; }
        /// <summary>Kind of entry: Internals, PAP, PortBundleAccessPrefix, EmergencyNumber or EmergencyNumberRangeMatch.</summary>
        [DataMember] public string SourceTable { get; set; }
        /// <summary>Id of the entry in its table.</summary>
        [DataMember] public int SourceId { get; set; }
        [DataMember] public string CountryCode { get; set; }
    }

    [DataContract]
    public class UserApiRoles
    {
        [DataMember] public int UserId { get; set; }
        /// <summary>
        /// Roles has no initialiser, so it is null until set and goes out as null when left unset.
        /// </summary>
        [DataMember] public List<string> Roles { get; set; }
    }

    [DataContract]
    public class RemoteConnectorCertificateInfo
    {
        [DataMember] public IpPbx.Configuration.Model.Entities.CertificateMode CertificateMode { get; set; }
        [DataMember] public bool SystemManagedCertificateSecurity { get; set; }
        [DataMember] public string RootCertificateThumbprint { get; set; }
        [DataMember] public bool RootCertificateAvailable { get; set; }
        [DataMember] public string ServerCertificateThumbprint { get; set; }
        /// <summary>
        /// The expiry dates are nullable, so an absent certificate can be sent as null rather than
        /// as a default date.
        /// </summary>
        [DataMember] public System.DateTime? ServerCertificateExpirationDate { get; set; }
        [DataMember] public string ClientCertificateThumbprint { get; set; }
        [DataMember] public System.DateTime? ClientCertificateExpirationDate { get; set; }
        [DataMember] public System.DateTime? NextUserClientCertificateExpirationDate { get; set; }
        [DataMember] public int NumberOfUserClientCertificates { get; set; }
    }

    [DataContract]
    public class KindOfChangeInfo
    {
        /// <summary>
        /// Kind is a plain int, not an enum, so only its number crosses the wire.
        /// </summary>
        [DataMember] public int Kind { get; set; }
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class EntitiesCountInfo
    {
        [DataMember] public int UsersCount { get; set; }
        [DataMember] public int GroupsCount { get; set; }
    }

    [DataContract]
    public class LdapConfigurationInfo
    {
        [DataMember] public string Host { get; set; }
        [DataMember] public int Port { get; set; }
        [DataMember] public string BaseDn { get; set; }
        [DataMember] public string PhonebookDn { get; set; }
        [DataMember] public string AdministratorDn { get; set; }
        [DataMember] public string AdministratorPassword { get; set; }
    }

    [DataContract]
    public class BulkAdminResult
    {
        /// <summary>
        /// The initialisers give an empty list and dictionary when the class is built with new. The
        /// DataContractSerializer does not run them when reading, so a message that lacks either
        /// member yields null.
        /// </summary>
        [DataMember] public System.Collections.Generic.List<int> SucceededUserIds { get; set; } = new System.Collections.Generic.List<int>();

        /// <summary>The users the change failed for, with the error.</summary>
        [DataMember] public System.Collections.Generic.Dictionary<int, string> FailedUsers { get; set; } = new System.Collections.Generic.Dictionary<int, string>();
    }

    [DataContract]
    public class ProviderProfileInfo
    {
        [DataMember] public int ProviderProfileId { get; set; }
        [DataMember] public string ProviderId { get; set; }
        [DataMember] public string ProviderName { get; set; }
        [DataMember] public PortBundleType PortBundleType { get; set; }
    }

    [DataContract]
    public class TrunkInfo
    {
        [DataMember] public int TrunkId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public int TrunkGroupId { get; set; }
        [DataMember] public string TrunkGroupName { get; set; }
        [DataMember] public PortBundleType TrunkType { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public int ChannelCount { get; set; }
    }

    /// <summary>
    /// Has no members, so it serializes as an empty element.
    /// </summary>
    [DataContract]
    public class LorveniaFirmwareReplacementInfo
    {
    }

    /// <summary>A file of the trace folder (GET instance/tracefolder).</summary>
    [DataContract]
    public class TraceFileInfo
    {
        [DataMember] public string FileName { get; set; }
        /// <summary>
        /// Size is a long, so files beyond the int range of about 2 GB fit.
        /// </summary>
        [DataMember] public long Size { get; set; }
        [DataMember] public DateTime LastWriteTimeUtc { get; set; }
    }

    [DataContract]
    public class CredentialsConfigurationEndpointInfo
    {
        /// <summary>
        /// FederationEndpointType gives 2 two names, Microsoft and MsEntraIdGraph, so either
        /// arrives as the same number.
        /// </summary>
        [DataMember] public IpPbx.Configuration.Model.Entities.FederationEndpointType EndpointType { get; set; }
        [DataMember] public string ApplicationId { get; set; }
        [DataMember] public string DomainId { get; set; }
        /// <summary>
        /// CredentialsConfiguration has no DataContract mark, so the serializer writes all its
        /// public read-write properties, Password and CertificateData included.
        /// </summary>
        [DataMember] public CredentialsConfiguration ServiceCredentials { get; set; }
    }

    [DataContract]
    public class ServerInfo
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public int SiteId { get; set; }
        [DataMember] public Guid SiteGuid { get; set; }
        [DataMember] public string DomainName { get; set; }
    }

    [DataContract]
    public class NetPromoterScoreAllowed
    {
        [DataMember] public bool ProductRatingAllowed { get; set; }
        [DataMember] public bool IdeasAllowed { get; set; }
    }

    /// <summary>A codec recordings can be stored in: its value in the configuration and its name.</summary>
    [DataContract]
    public class RecordingCodecType
    {
        /// <summary>
        /// Id is a byte, so codec values run from 0 to 255.
        /// </summary>
        [DataMember] public byte Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>The source of the adapters that read and write the data of stored files at their location.</summary>
    public interface IFileDataLocationFactory
    {
    }
}
