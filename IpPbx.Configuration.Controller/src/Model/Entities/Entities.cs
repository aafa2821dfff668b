/*
 * Declares the plain entity classes that Entity Framework reads and writes for the configuration
 * database; most hold one auto-property per value and nothing else. A nullable value type (int?,
 * DateTime?, bool?) allows a value to be absent, while a plain one always holds something, zero or
 * false by default. Only ServiceSetting.GetOwnerHash, UserLorveniaDevice.HardwareId and
 * VoiceMessage.TranscriptionText compute anything. Each works only from its object's own
 * properties and never touches the database.
 */
using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Common;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Model.Entities
{
    // Entities of the configuration database that the maps in Mapping configure, one property
    // per mapped column; those that navigate to the controller's own entities live here rather
    // than in the model library.

    public class CallDetailRecordFileMetaData
    {
        /// <summary>
        /// Id matches Entity Framework's key naming convention. The other values are nullable and
        /// stay null until they are set.
        /// </summary>
        public int Id { get; set; }
        public DateTime? CdrFileRotationLastWrite { get; set; }
        public DateTime? CdrFileRotationPostfix { get; set; }
        public int? LastCdrFileId { get; set; }
    }

    public class DectSystem
    {
        /// <summary>
        /// DectSystemId follows the class name plus Id pattern, which Entity Framework takes as the
        /// key by convention.
        /// </summary>
        public int DectSystemId { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Sari { get; set; }
        public string MasterBaseMacAddress { get; set; }
        public string Pin { get; set; }
        public bool IsSariRequired { get; set; }
        /// <summary>
        /// A null limit is different from zero, and nothing in this class turns one into the other.
        /// </summary>
        public int? MaxBaseStations { get; set; }
        public int? MaxHandsets { get; set; }
        public string CanBeMixedWith { get; set; }
    }

    public class FederationEndpoint
    {
        /// <summary>
        /// Credential holds the credentials object, and CredentialsId holds a nullable id beside
        /// it. Nothing in this class keeps the two in agreement.
        /// </summary>
        public Credentials Credential { get; set; }
        public FederationEndpointType EndpointType { get; set; }
        public bool Enabled { get; set; }
        public string ApplicationId { get; set; }
        public string MetadataDocument { get; set; }
        public string DomainId { get; set; }
        public int? CredentialsId { get; set; }
        public UserSyncType UserSynchronization { get; set; }
        public string GraphApiUrl { get; set; }
        public string DisplayName { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public bool ContactSyncEnabled { get; set; }
        public PresenceStatusSyncMode PresenceSyncMode { get; set; }
        public bool CalendarSyncEnabled { get; set; }
    }

    public class FederationIdentityImportConfiguration
    {
        public FederationEndpointType EndpointType { get; set; }
        public ActionOnRemovedFederationIdentity RemoveVelvodexWareUserOnDeletedFederationIdentity { get; set; }
    }

    public class FederationLogEntry
    {
        public int Id { get; set; }
        public FederationLogAction Action { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset along with the moment logged, so entries written in
        /// different time zones still compare by the actual instant.
        /// </summary>
        public DateTimeOffset At { get; set; }
        public string By { get; set; }
        /// <summary>
        /// This is nullable, so an entry can be logged without an object id.
        /// </summary>
        public Guid? Oid { get; set; }
        public string Upn { get; set; }
        public string DisplayName { get; set; }
        public FederationLogResult Result { get; set; }
        public string OldValue { get; set; }
    }

    public class FileCategory
    {
        public string Category { get; set; }
        public FileDataLocation FileDataLocation { get; set; }
    }

    public class GlobalConfig
    {
        /// <summary>
        /// EntryID matches neither Id nor GlobalConfigId, so Entity Framework does not find it as
        /// the key by naming convention.
        /// </summary>
        public int EntryID { get; set; }
        public string NumberRangeStart { get; set; }
        public string NumberRangeEnd { get; set; }
        public string DefaultVoiceMailFile { get; set; }
        public byte? VoiceMailRecCodec { get; set; }
        public int? DefaultRedialListLen { get; set; }
        public int? DefaultPhoneCallListLen { get; set; }
        public string LCROwnProviderRateId { get; set; }
        public bool LCREnabled { get; set; }
        public string MailServer { get; set; }
        public string SMTPUser { get; set; }
        /// <summary>
        /// The SMTP password is held as bytes rather than a string, and this class never converts
        /// it.
        /// </summary>
        public byte[] SMTPPassword { get; set; }
        public bool UseSMTPAuthentication { get; set; }
        public string VoiceMailSenderAddress { get; set; }
        public string HoldMusicFile { get; set; }
        public byte LogCDRMode { get; set; }
        public string CDRFileFolder { get; set; }
        public int? MaxCDRFileSize { get; set; }
        public string DefaultSkinFileName { get; set; }
        /// <summary>
        /// This is a single-precision float, so amounts such as 0.1 are held only approximately.
        /// </summary>
        public float? ChargingUnitValue { get; set; }
        public string ChargingUnitCurrency { get; set; }
        public bool VoicemailRetrievalDefaultSSL { get; set; }
        public int? LastCallId { get; set; }
        public int? LastCDRFileId { get; set; }
        public short? HoldmusicVolume { get; set; }
        public byte SIPAuthMode { get; set; }
        public DefaultLoginDeviceType LoginDeviceType { get; set; }
        public string NonDeliverableNumber { get; set; }
        public string CDRDBConn { get; set; }
        public byte HiddenCDRNumberDigits { get; set; }
        public bool SmtpWithTls { get; set; }
        public int SmtpPort { get; set; }
        public bool? RecEnabled { get; set; }
        public string RecFolder { get; set; }
        public byte? RecCodec { get; set; }
        public string RecDTMFOn { get; set; }
        public string RecDTMFOff { get; set; }
        public bool? RecAll { get; set; }
        public string RecAutoNumbers { get; set; }
        public byte? RecDirections { get; set; }
        public string DefaultSIPRealm { get; set; }
        public string DefaultConversationRecordingPath { get; set; }
        public string StunServer { get; set; }
        public short? StunServerPort { get; set; }
        public short MediaEncryptionType { get; set; }
        public bool TransparentCodecModeDisabled { get; set; }
        /// <summary>
        /// Each default codec has its own flag, so any combination can be set, including all of
        /// them or none.
        /// </summary>
        public bool Default_CodecG711 { get; set; }
        public bool Default_CodecG711_A_law { get; set; }
        public bool Default_CodecG722 { get; set; }
        public bool Default_CodecG729 { get; set; }
        public bool Default_CodecT38 { get; set; }
        public bool Default_CodecTransparentMode { get; set; }
        public DefaultPasswordPolicy DefaultPasswordPolicyEnabled { get; set; }
        public byte DefaultInitialPasswordExpiration { get; set; }
        public short MaxFailedLoginAttempts { get; set; }
        public bool CDRFileRotation { get; set; }
        public DateTime? CDRFileRotationLastWrite { get; set; }
        public DateTime? CDRFileRotationPostfix { get; set; }
        public string TenantDomain { get; set; }
        /// <summary>
        /// Each retention or quota value has a Max counterpart beside it, and this class does not
        /// check that a value stays within its maximum.
        /// </summary>
        public int CDRRetentionDays { get; set; }
        public int CDRRetentionMaxDays { get; set; }
        public int MessagingSystem { get; set; }
        /// <summary>
        /// Recording and voice message retention days are nullable while the CDR retention days are
        /// not, so only the former can be left unset.
        /// </summary>
        public int? RecordingsRetentionDays { get; set; }
        public int? RecordingsRetentionMaxDays { get; set; }
        public string S3Url { get; set; }
        public int? S3CredentialId { get; set; }
        public int? VoiceMessageRetentionDays { get; set; }
        public int? VoiceMessageRetentionMaxDays { get; set; }
        public int VoiceMessageQuotaInMegaBytes { get; set; }
        public int VoiceMessageMaxQuotaInMegaBytes { get; set; }
        public int GroupVoiceMessageQuotaInMegaBytes { get; set; }
        public int GroupVoiceMessageMaxQuotaInMegaBytes { get; set; }
        public int ServerDefaultAppMode { get; set; }
        public DefaultVoiceTranscriptionEnabled ServerDefaultVoiceTranscriptionEnabled { get; set; }
        public int? SmtpCredentialsId { get; set; }
        public byte MailMode { get; set; }
    }

    public class PersistentScriptVariable
    {
        public int Id { get; set; }
        /// <summary>
        /// Both possible owners are nullable and Scope sits beside them; nothing here enforces
        /// which owner a given scope needs.
        /// </summary>
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        public string Namespace { get; set; }
        public PersistentScriptVariableScope Scope { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The created and modified times, names and numbers are plain values set by the caller;
        /// this class never fills them in.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedByNumber { get; set; }
        public string ModifiedByName { get; set; }
        public string ModifiedByNumber { get; set; }
    }

    public class RedialItem
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// The dialed number and its canonical form are stored side by side, and nothing here
        /// derives one from the other.
        /// </summary>
        public string Number { get; set; }
        public DateTime DateTime { get; set; }
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string NumberCanonical { get; set; }
    }

    public class ServiceSetting
    {
        /// <summary>
        /// The three values null, true and false are distinct outcomes here, and ErrorMessage is
        /// held beside them as plain text.
        /// </summary>
        public bool? DecryptionSucceeded { get; set; }
        public string ErrorMessage { get; set; }
        public bool ObscureInUI { get; set; }
        public string Service { get; set; }
        public string HostName { get; set; }
        public string Key { get; set; }
        public bool Default { get; set; }
        /// <summary>
        /// ValueType sits beside three value slots: string, integer and encrypted bytes. Filling
        /// the slot that ValueType names is up to the caller, and this class clears none of the
        /// others.
        /// </summary>
        public ServiceSettingValueType ValueType { get; set; }
        public string ValueString { get; set; }
        public int? ValueDword { get; set; }
        public byte[] ValueStringEncrypted { get; set; }
        public string Thumbprint { get; set; }
        public SettingAccessLevel Level { get; set; }

        /// <summary>
        /// The id the subscribers of one service on one host use: a hash (FNV-1a, 32 bit) of the
        /// service and host name, case-insensitive, the same in every process.
        /// </summary>
        public int GetOwnerHash()
        {
            // unchecked lets the multiply wrap modulo 2^32 even when the project checks for
            // overflow. The wrap is part of the hash, not an error.
            unchecked
            {
                // A null service or host counts as empty, so Service "Sip" with no host hashes the
                // text "sip@". Because the text is lower-cased first, "SIP@Box1" and "sip@box1"
                // give the same id.
                uint hash = 2166136261;
                foreach (char c in ((Service ?? string.Empty) + "@" + (HostName ?? string.Empty)).ToLowerInvariant())
                {
                    // Each char is XORed in as a whole 16-bit value and then multiplied, keeping
                    // only the low 32 bits. The order matters, so swapping two chars changes the
                    // result.
                    hash = (hash ^ c) * 16777619;
                }
                // The cast keeps the same 32 bits, so a hash of 2^31 or more comes out negative.
                return (int)hash;
            }
        }
    }

    public class TrunkRecordingLogEntry
    {
        public int Id { get; set; }
        public TrunkRecordingLogAction LoggedAction { get; set; }
        /// <summary>
        /// TrunkRecordingId is nullable while CallId is required, so an entry always names its call
        /// but may have no recording id.
        /// </summary>
        public int? TrunkRecordingId { get; set; }
        public int CallId { get; set; }
        public string FileName { get; set; }
        public DateTimeOffset Date { get; set; }
        public string Username { get; set; }
    }

    public class UserAddOnFeature
    {
        /// <summary>
        /// Each row links one user to one add-on feature id; neither property matches Entity
        /// Framework's key naming convention.
        /// </summary>
        public int UserId { get; set; }
        public Guid FeatureId { get; set; }
    }

    public class UserLorveniaDevice
    {
        public int Id { get; set; }
        public int UserID { get; set; }
        public VendorType VendorType { get; set; }
        public LorveniaDeviceType DeviceType { get; set; }
        public string MacAddress { get; set; }
        public string Pin { get; set; }
        public int? PinRetries { get; set; }
        public string PhoneID { get; set; }
        public int ProvisioningProtocol { get; set; }
        public DateTime? LastKeyModification { get; set; }
        public DateTime? LastKeyDeployment { get; set; }
        public string CurrentFirmwareVersion { get; set; }
        public bool FirmwareUpdateEnabled { get; set; }
        public string LocalProxyAddress { get; set; }
        public ProvisioningEventType? ProvisioningEvent { get; set; }
        /// <summary>
        /// This is a plain byte array, and as declared here it carries no concurrency marking of
        /// its own.
        /// </summary>
        public byte[] Timestamp { get; set; }
        public LorveniaDeviceAction ActionOnNextConnect { get; set; }
        /// <summary>
        /// A null KeyModule means none is set, which is different from any member of the enum.
        /// </summary>
        public LorveniaKeyModule? KeyModule { get; set; }
        public int? ConfiguredKeyModules { get; set; }
        public int? MaxNumberOfKeyModules { get; set; }
        public string SupportedKeyModules { get; set; }
        public string Ipei { get; set; }
        public int? DectSystemId { get; set; }
        public string Name { get; set; }
        public bool CheckFirmwareOnRegister { get; set; }
        public string SipUserAgentStringRegEx { get; set; }
        public string OpenVpnDeviceCertThumbprint { get; set; }
        public OpenVpnDeviceState OpenVpnConfigState { get; set; }
        public VelvodexRpsDeviceState VelvodexRpsState { get; set; }
        public IpPbx.Configuration.Model.DataAnnotations.DeviceAddressFormat AddressFormat { get; set; }

        /// <summary>
        /// The id the device reports itself with: its MAC address, or the IPEI of a DECT handset.
        /// </summary>
        public string HardwareId => !string.IsNullOrEmpty(MacAddress) ? MacAddress : Ipei;
    }

    public class UserLorveniaPhoneKey
    {
        public string Label { get; set; }
        public int Id { get; set; }
        public int DeviceId { get; set; }
        public int KeyModule { get; set; }
        public int KeyIndex { get; set; }
        public PhoneKeyFunction Function { get; set; }
        public int? SpeedDialIndex { get; set; }
        public string InternalNumber { get; set; }
    }

    public class UserPhoneCall
    {
        public int IpPbxPhoneCallId { get; set; }
        public int UserId { get; set; }
        public string CallingNumber { get; set; }
        public string CallingName { get; set; }
        public short State { get; set; }
        public DateTime DateTime { get; set; }
        public bool Viewed { get; set; }
        public string CalledNumber { get; set; }
        public string CalledName { get; set; }
        public string ConnectedNumber { get; set; }
        public string ConnectedName { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string CallingNumberCanonical { get; set; }
        public string CalledNumberCanonical { get; set; }
        public string ConnectedNumberCanonical { get; set; }
    }

    public class UserPhoneCallListViewEntry
    {
        public int IpPbxPhoneCallId { get; set; }
        public int UserId { get; set; }
        public string CallingNumber { get; set; }
        public string CallingNumberCanonical { get; set; }
        public string CallingName { get; set; }
        public short State { get; set; }
        public DateTime DateTime { get; set; }
        public bool Viewed { get; set; }
        /// <summary>
        /// CallbackState is the field this list entry adds to those of UserPhoneCall, and it is
        /// null when there is no callback state.
        /// </summary>
        public int? CallbackState { get; set; }
        public string CalledNumber { get; set; }
        public string CalledNumberCanonical { get; set; }
        public string CalledName { get; set; }
        public string ConnectedName { get; set; }
        public string ConnectedNumber { get; set; }
        public string ConnectedNumberCanonical { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    public class UserPhoneCallbackRequest
    {
        public int IpPbxPhoneCallId { get; set; }
        /// <summary>
        /// CalledUserId and UserId are both required ints, so every callback request holds two user
        /// ids.
        /// </summary>
        public int CalledUserId { get; set; }
        public int UserId { get; set; }
        public short State { get; set; }
        public string CalledNumber { get; set; }
        public string CalledName { get; set; }
        public DateTime DateTime { get; set; }
    }

    public class UserSoftwareDevice
    {
        public int UserId { get; set; }
        public string DeviceId { get; set; }
        public string SharedSecretePushNotification { get; set; }
    }

    public class VoiceMessage
    {
        public Guid? TranscriptionId { get; set; }
        public int CallId { get; set; }
        public int? UserId { get; set; }
        public int? GroupId { get; set; }
        /// <summary>
        /// FileId is a required Guid, so every message refers to a file, while UserId and GroupId
        /// are both nullable.
        /// </summary>
        public Guid FileId { get; set; }
        public string MimeType { get; set; }
        public int Seconds { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime? ViewedAt { get; set; }
        public string ViewedBy { get; set; }
        public string CallingNumber { get; set; }
        public string CallingName { get; set; }
        public string CalledNumber { get; set; }
        public string CalledName { get; set; }
        public string ConnectedNumber { get; set; }
        public string ConnectedName { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string CallingNumberCanonical { get; set; }
        public string CalledNumberCanonical { get; set; }
        public string ConnectedNumberCanonical { get; set; }
        public byte[] Transcription { get; set; }
        public VoiceMessageTranscriptionState TranscriptionState { get; set; }
        /// <summary>
        /// The confidence level is a byte from 0 to 255, or null when none is recorded.
        /// </summary>
        public byte? ConfidenceLevel { get; set; }

        /// <summary>The transcription as text (stored UTF-8); null while there is none.</summary>
        public string TranscriptionText()
        {
            // The stored bytes are decoded as UTF-8 on every call. The bytes 0x48 0x69 give "Hi",
            // an empty array gives an empty string rather than null, and invalid sequences become
            // U+FFFD instead of throwing.
            return Transcription == null ? null : System.Text.Encoding.UTF8.GetString(Transcription);
        }
    }

    public class VoiceMessageTranscription
    {
        public int CallId { get; set; }
        /// <summary>
        /// The user and group are held as Username and Groupname strings here, not as ids as in
        /// VoiceMessage.
        /// </summary>
        public string Username { get; set; }
        public string Groupname { get; set; }
        public string CallingNumber { get; set; }
        public string CallingName { get; set; }
        public int Seconds { get; set; }
        public DateTime? StartTime { get; set; }
        public Guid? TranscriptionId { get; set; }
        public VoiceMessageTranscriptionState TranscriptionState { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ChangeLogEntry
    {
        /// <summary>
        /// Who changed what is held as names (User, OwnerName, HostName), and the values before and
        /// after the change are held as strings.
        /// </summary>
        public string User { get; set; }
        public string ItemName { get; set; }
        public string OriginalValue { get; set; }
        public string ModifiedValue { get; set; }
        public string OwnerName { get; set; }
        public string AttributeName { get; set; }
        public string HostName { get; set; }
        public DateTime Date { get; set; }
        public bool BillingRelevant { get; set; }
        public int Kind { get; set; }
        public int ChangeLogId { get; set; }
    }

    public class BotLinkInfo
    {
        /// <summary>
        /// Only RoutingEntryId is required. The port bundle, the enabled flag and the three
        /// restrictions are nullable, so each of them can be left unset.
        /// </summary>
        public int RoutingEntryId { get; set; }
        public int? PortBundleId { get; set; }
        public string Name { get; set; }
        public bool? Enabled { get; set; }
        public string Extension { get; set; }
        public int? GroupRestriction { get; set; }
        public int? UserRestriction { get; set; }
        public int? LocationRestriction { get; set; }
    }

    /// <summary>
    /// A call detail record as the PBX writes it (table CallDetailRecords).
    /// </summary>
    public class CallDetailRecord
    {
        /// <summary>
        /// [Key] is needed because EntryId matches neither Id nor CallDetailRecordId, the names
        /// Entity Framework takes as the key by convention. As a single int key, Entity Framework
        /// treats it as database-generated by convention.
        /// </summary>
        [Key]
        public int EntryId { get; set; }
        public DateTime EntryDate { get; set; }
        public int CallId { get; set; }
    }
}
