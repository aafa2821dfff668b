using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Model.Info
{
    // Transfer objects of the data store's services: files and quotas, devices, health,
    // federation sync and change notifications.

    /// <summary>Where the data of a stored file lives; the values of the file list's byte.</summary>
    public enum FileDataLocationInfo : byte
    {
        Database = 0,
        FileSystem = 1,
        S3 = 2,
        DatabaseFile = Database,
        S3File = S3,
        Cloud = S3,
    }

    /// <summary>Where the file categories are to be kept.</summary>
    [DataContract]
    public class FileDataLocationCategories
    {
        [DataMember] public FileDataLocation VoiceMessageFileDataLocation { get; set; }
        [DataMember] public FileDataLocation TrunkRecordingFileDataLocation { get; set; }
        [DataMember] public FileDataLocation FaxFileDataLocation { get; set; }
    }

    [DataContract]
    public enum FileDataLocationCheckResultType
    {
        [EnumMember] Ok,
        [EnumMember] Error,
        [EnumMember] Pending,
    }

    [DataContract]
    public class FileDataLocationCheckResult
    {
        [DataMember] public FileDataLocationCheckResultType ResultType { get; set; }
        [DataMember] public string Report { get; set; }
    }

    [DataContract]
    public class FileSystemConfigurationInfo
    {
        [DataMember] public string Path { get; set; }
        [DataMember] public bool Connected { get; set; }
    }

    /// <summary>What the data store does with recording files (global configuration RecFileHandling).</summary>
    [Flags]
    public enum RecFileHandling
    {
        None = 0,
        TrunkRecording = 1,
    }

    public class FederationTelemetry
    {
        public bool CalendarSyncEnabled { get; set; }
        public bool ContactSyncEnabled { get; set; }
        public bool EntraIDSyncEnabled { get; set; }
        public long NumberOfFederatedIdentities { get; set; }
        public long NumberOfVelvodexWareUsersWithFederatedIdentity { get; set; }
        public long NumberOfUserQueriesToday { get; set; }
        public long NumberOfUsersReadToday { get; set; }
        public long NumberOfContactQueriesToday { get; set; }
        public long NumberOfPersonalContactsReadToday { get; set; }
        public long NumberOfPeopleQueriesToday { get; set; }
        public long NumberOfPeopleContactsReadToday { get; set; }
        public long NumberOfCalendarQueriesToday { get; set; }
        public long NumberOfCalendarEventsReadToday { get; set; }
        public long LastNumberOfSucceededAuthenticationsForSync { get; set; }
        public long LastNumberOfFailedAuthenticationsForSync { get; set; }
        public long DaysUntilExpirationOfClientAuthenticationCertificate { get; set; }
    }

    /// <summary>A client device logged on for a user.</summary>
    [DataContract]
    public class UserDeviceInfo
    {
        [DataMember] public int UserId { get; set; }
        [DataMember] public string SipSessionId { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public int InternalDeviceType { get; set; }
        [DataMember] public string IpAddress { get; set; }
        [DataMember] public string PrivateIpAddress { get; set; }
        [DataMember] public string MacAddress { get; set; }
        [DataMember] public bool IsCtiMaster { get; set; }
        [DataMember] public bool IsViaRemoteConnector { get; set; }
        [DataMember] public string Language { get; set; }
        [DataMember] public DateTime LoginTime { get; set; }
        [DataMember] public string OS { get; set; }
        [DataMember] public string OSVersion { get; set; }
        [DataMember] public string Version { get; set; }
    }

    /// <summary>A device logged on for a trunk.</summary>
    [DataContract]
    public class TrunkDeviceInfo
    {
        [DataMember] public int TrunkId { get; set; }
        [DataMember] public string SipSessionId { get; set; }
        [DataMember] public int InternalDeviceType { get; set; }
        [DataMember] public string IpAddress { get; set; }
        [DataMember] public DateTime LoginTime { get; set; }
        [DataMember] public string Version { get; set; }
    }

    [DataContract]
    public enum EnableRemoteOnDeviceResultType
    {
        [EnumMember] Success,
        [EnumMember] AlreadyEnabled,
        [EnumMember] ApiDisabled,
        [EnumMember] ServerDisabled,
        [EnumMember] ExpectedVendorNotFound,
    }

    [DataContract]
    public class EnableRemoteOnDeviceResult
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public EnableRemoteOnDeviceResultType Result { get; set; }
    }

    /// <summary>A function a phone key can have, named and described in a culture.</summary>
    [DataContract]
    public class LorveniaPhoneKeyFunctionInfo
    {
        [DataMember] public PhoneKeyFunction Function { get; set; }
        [DataMember] public string Culture { get; set; }
        [DataMember] public string DefaultLabel { get; set; }
        [DataMember] public string Description { get; set; }
    }

    /// <summary>The outcome of renewing the OpenVPN server certificate.</summary>
    [DataContract]
    public class OpenVpnServerUpdateInfo
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public int RevocationListCount { get; set; }
        [DataMember] public string ServerCertThumbprint { get; set; }

        public static OpenVpnServerUpdateInfo FalseResult()
        {
            return new OpenVpnServerUpdateInfo { Success = false };
        }
    }

    /// <summary>Where phones fetch their configuration, plain and with mutual TLS.</summary>
    public class ProvisioningSettings
    {
        public string ProvisioningUrl { get; set; }
        public string ProvisioningUrl4mTls { get; set; }
    }

    /// <summary>The users whose feature profile or add-on features changed.</summary>
    public class FeatureChanges
    {
        public bool ReloadFeatureProfiles { get; set; }
        public Tuple<int, int>[] UserFeatureProfileIds { get; set; }
        public Tuple<int, Guid>[] UserAddOnFeatureIdsAdded { get; set; }
        public Tuple<int, Guid>[] UserAddOnFeatureIdsRemoved { get; set; }
    }

    /// <summary>A user who is reached through Teams direct routing, under a public number.</summary>
    public class TeamsDirectRoutingUserInfo
    {
        public int UserId { get; set; }
        public string Number { get; set; }
    }

    public class VoiceMessageInfo
    {
        public int CallId { get; set; }
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        public byte[] Transcription { get; set; }
        public VoiceMessageTranscriptionState TranscriptionState { get; set; }
    }

    public class VoiceMessageEventInfo
    {
        public int UserId { get; set; }
        public List<VoiceMessageInfo> VoiceMessages { get; set; }
    }

    public enum TranscriptionServiceState
    {
        Available,
        Limited,
    }

    /// <summary>What calendar based routing needs: an identity provider with calendar sync and a mail server.</summary>
    [DataContract]
    public class CalendarBasedRoutingInfo
    {
        [DataMember] public bool HasEntraIdIdentityProvider { get; set; }
        [DataMember] public bool IsCalendarSyncActivated { get; set; }
        [DataMember] public string MailServer { get; set; }
    }

    /// <summary>Where the data store reads the firmware information of phones.</summary>
    [DataContract]
    public class FisConnectionInfo
    {
        [DataMember] public string Url { get; set; }
        [DataMember] public bool SslCheck { get; set; }
        [DataMember] public string FisVersionId { get; set; }
    }

    /// <summary>Which parts of a user's client data a client is to reload.</summary>
    public enum ReloadContent
    {
        LIST,
        OnlyReferences,
    }

    /// <summary>The client user interface a user works with.</summary>
    [DataContract]
    public enum AppMode
    {
        [EnumMember] Modern = 0,
        [EnumMember] Classic = 1,
        [EnumMember] Teams = 2,
        [EnumMember] UseServerDefault = 3,
    }

    // Values of the fax server and group configuration that the change log casts its stored
    // numbers to before it shows them.

    public enum EFaxChannelReservationMode
    {
    }

    public enum EActivityLogType
    {
    }

    public enum EFaxServerConfigConfirmationMode
    {
    }

    public enum EFaxServerConfigConfirmationToEmailAttachmentFormat
    {
    }

    public enum GroupCallingType
    {
    }
}
