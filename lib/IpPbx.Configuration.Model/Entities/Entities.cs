/*
 * Declares the plain data holders and enums of the PBX configuration model. They cover live
 * platform settings, credential and federation endpoint kinds, phone firmware records, mail modes,
 * vendor packages, web extensions, and device and key types. No member has logic: every class is a
 * set of get/set properties, so any check on a value rests with whoever fills it. Several enums
 * give one number two names, and the [Flags] enums are built from single bits meant to be combined
 * with OR.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Model.Entities
{
    /// <summary>
    /// Holds the writable credentials (ServiceCredentials, which can carry a password or
    /// certificate bytes) side by side with their read view (ServiceCredentialsInfo, which has a
    /// thumbprint and status but no password). DetectedPublicIpAddress and PublicIpAddress are
    /// separate strings that nothing here compares or parses.
    /// </summary>
    public class AudioCodesLivePlatformConfiguration
    {
        public Guid? CustomerGuid { get; set; }
        public string DetectedPublicIpAddress { get; set; }
        public Guid? MsApplicationId { get; set; }
        public string PublicIpAddress { get; set; }
        public CredentialsConfiguration ServiceCredentials { get; set; }
        public CredentialsConfigurationInfo ServiceCredentialsInfo { get; set; }
        public bool PostNewDayOneTask { get; set; }
        public ProvisioningTaskDto ProvisioningTaskInfo { get; set; }
        public TrunkDeviceInfo TrunkDeviceInfo { get; set; }
        /// <summary>
        /// A plain int with no range check, so it is 0 on a new instance and a negative count is
        /// not refused here.
        /// </summary>
        public int MsTeamsDirectLicenseCount { get; set; }
    }

    /// <summary>None is what a request that names no type carries (0); the presence sync service reads 0 to 2.</summary>
    public enum CredentialType
    {
        None = 0,
        Password = 1,
        Certificate = 2,
        /// <summary>
        /// The members without a value count on from Certificate: EntraIdCertificate is 3,
        /// EntraIdPassword 4, Undefined 5 and Unknown 6.
        /// </summary>
        EntraIdCertificate,
        EntraIdPassword,
        Undefined,
        Unknown,
        /// <summary>
        /// Cert is a second name for 2, not a new value; Enum.ToString on 2 may return either name,
        /// so compare values rather than names.
        /// </summary>
        Cert = Certificate,
    }

    /// <summary>
    /// Each value is one bit in a byte, so a set of devices is their OR: PC and IP phone together
    /// are 3, and all three are 7. None (0) is what a mask with &amp; gives when no bit matches.
    /// </summary>
    [Flags]
    public enum DefaultLoginDeviceType : byte
    {
        None = 0,
        IMAGK_PC_LOGIN = 1,
        LOGIN_IPPHONE = 2,
        LOGIN_SYNCHPHONE = 4,
    }

    /// <summary>The kind of an identity federation endpoint; None while none is configured.</summary>
    public enum FederationEndpointType
    {
        None,
        ExchangeOnline,
        MsEntraIdGraph,
        AzureAd,
        AzureEntraID,
        Cognitive,
        IdentityProvider,
        /// <summary>The Graph endpoint under the name the contact and calendar sync give it.</summary>
        Microsoft = MsEntraIdGraph,
        /// <summary>
        /// The unvalued members count from None as 0 up to IdentityProvider as 6.
        /// MicrosoftOffice365MailAccess is set to 8, so 7 has no name and PresenceSyncApi follows
        /// as 9.
        /// </summary>
        MicrosoftOffice365MailAccess = 8,
        PresenceSyncApi,
    }

    /// <summary>
    /// The firmware configured for a phone type (table FirmwareLorvenia); the Default* values,
    /// the DECT system type and the allowed URL schemes come from the vendor package.
    /// </summary>
    public class FirmwareLorvenia
    {
        public string DeviceTypeId { get; set; }
        public int Id { get; set; }
        public string VendorId { get; set; }
        public string VendorName { get; set; }
        public DateTime? LastSync { get; set; }
        public string FwVersion { get; set; }
        public string FwUrl { get; set; }
        public bool UpdateEnabled { get; set; }
        public bool AutoSyncEnabled { get; set; }
        /// <summary>
        /// NotMapped leaves these four out of the table, so they are empty on every loaded row
        /// until the caller fills them, and setting them stores nothing.
        /// </summary>
        [NotMapped] public string DefaultFwVersion { get; set; }
        [NotMapped] public string DefaultFwUrl { get; set; }
        [NotMapped] public string DectSystemType { get; set; }
        [NotMapped] public string AllowedFirmwareUrlSchemes { get; set; }
    }

    /// <summary>
    /// How voicemails and notifications are mailed (stored as a byte).
    /// </summary>
    public enum MailMode : byte
    {
        /// <summary>
        /// Backed by a byte, so only 0 to 255 fit; the four modes use 0 to 3.
        /// </summary>
        MailOff = 0,
        SmtpServer = 1,
        UseFederationModern1 = 2,
        MailGunRelay = 3,
    }

    public class TechnicalContact
    {
        public string InternalNumber { get; set; }
        public string PublicNumber { get; set; }
        public string EMail { get; set; }
        public string Name { get; set; }
        public ResellerContact ResellerContact { get; set; }
    }

    public class VendorPackage
    {
        public Guid FileID { get; set; }
        public string PackageId { get; set; }
        /// <summary>
        /// VendorPackageState gives Active a second name, activated, so both read as 1.
        /// </summary>
        public VendorPackageState State { get; set; }
        public string VendorName { get; set; }
        public string Version { get; set; }
    }

    public enum VoiceTranscriptionEnabled
    {
        Disabled = 0,
        Enabled = 1,
        /// <summary>
        /// Inherit (2) has no counterpart in DefaultVoiceTranscriptionEnabled, the server default,
        /// which stops at Enabled (1).
        /// </summary>
        Inherit = 2,
    }

    public class WebExtensionDto
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public int WebExtensionId { get; set; }
    }

    public class WebExtensionFullDto
    {
        /// <summary>
        /// Neither id list has an initialiser, so a new instance holds null lists, not empty ones;
        /// WebExtensionAssignmentsDto carries the same lists and id without content, description or
        /// name.
        /// </summary>
        public List<int> WebExtensionGroupIds { get; set; }
        public int WebExtensionId { get; set; }
        public List<int> WebExtensionUserIds { get; set; }
        public string Content { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
    }
    public class WebExtensionAssignmentsDto
    {
        public List<int> WebExtensionGroupIds { get; set; }
        public int WebExtensionId { get; set; }
        public List<int> WebExtensionUserIds { get; set; }
    }

    /// <summary>A flag set: the callers filter devices by the bits a stored type shares with a mask; All has every bit.</summary>
    [Flags]
    public enum LorveniaDeviceType
    {
        /// <summary>
        /// -1 has every bit set in two's complement, so All &amp; x equals x for any member, for
        /// example All &amp; MobilePart is 4.
        /// </summary>
        All = -1,
        DectBase = 1 << 0,
        DesktopPart = 1 << 1,
        MobilePart = 1 << 2,
        Base = 1 << 3,
        ConfigManager = 1 << 4,
        DC = 1 << 5,
        DECTHandsetGap = 1 << 6,
        Dect = 1 << 7,
        DectSystem = 1 << 8,
        GenericUrlProvisioning = 1 << 9,
        PhoneWithSignalButton = 1 << 10,
        Recepcionist = 1 << 11,
        StandardLineProvisioning = 1 << 12,
        SystemBase = 1 << 13,
        SystemPhone = 1 << 14,
        TDect = 1 << 15,
        VelvodexPhone = 1 << 16,
        /// <summary>
        /// The highest bit is 1 &lt;&lt; 17 (131072), so bits up to 1 &lt;&lt; 30 can still be
        /// added within an int.
        /// </summary>
        VelvodexSoftphone = 1 << 17,
    }

    public enum PhoneKeyFunction
    {
        /// <summary>
        /// No values are given, so each member's number is its position (None 0, InternalNumber 1,
        /// BLF 2, on to Textidle 18), and adding a member anywhere but the end renumbers the ones
        /// after it.
        /// </summary>
        None,
        InternalNumber,
        BLF,
        Callforward,
        Callpickup,
        Default,
        Directpickup,
        Intercom,
        Line,
        Location,
        MailBox,
        MulticastPaging,
        Openlistening,
        Park,
        Presence,
        Snom_XML,
        SpeedDial,
        SpeedDialing,
        Textidle,
    }

    public enum CredentialsStatus
    {
        CredentialsOK = 0,
        ConsentRequired = 1,
        CredentialsUserScopesNotGrantedError = 2,
        CredentialsContactScopesNotGrantedError = 3,
        CredentialsCalendarScopesNotGrantedError = 4,
        Error = 5,
        /// <summary>
        /// Ok names the same value as CredentialsOK (0); Error is 5.
        /// </summary>
        Ok = CredentialsOK,
    }

    public enum ActionOnRemovedFederationIdentity
    {
        /// <summary>
        /// The only member is 0, so a new SyncConfiguration already holds
        /// TryDeleteVelvodexWareUser.
        /// </summary>
        TryDeleteVelvodexWareUser,
    }

    public enum PresenceStatusSyncMode
    {
        Disabled = 0,
        Enabled = 1,
    }
}
