using System;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Model.Entities
{
    public class AudioCodesLivePlatformConfiguration
    {
        public Guid? CustomerGuid { get; set; }
        public string DetectedPublicIpAddress { get; set; }
        public Guid? MsApplicationId { get; set; }
        public string PublicIpAddress { get; set; }
        public CredentialsConfiguration ServiceCredentials { get; set; }
        public CredentialsConfigurationInfo ServiceCredentialsInfo { get; set; }
    }

    public enum CredentialType
    {
        Certificate,
        EntraIdCertificate,
        EntraIdPassword,
        None,
        Password,
        Undefined,
        Unknown,
    }

    [Flags]
    public enum DefaultLoginDeviceType : byte
    {
        None = 0,
        IMAGK_PC_LOGIN = 1,
        LOGIN_IPPHONE = 2,
        LOGIN_SYNCHPHONE = 4,
    }

    public enum FederationEndpointType
    {
        ExchangeOnline,
        MsEntraIdGraph,
    }

    public class FirmwareLorvenia
    {
        public int DeviceTypeId { get; set; }
        public int Id { get; set; }
        public int VendorId { get; set; }        public string FwVersion { get; set; }        public string FwUrl { get; set; }        public bool UpdateEnabled { get; set; }        public bool AutoSyncEnabled { get; set; }
    }

    /// <summary>
    /// How voicemails and notifications are mailed (stored as a byte).
    /// </summary>
    public enum MailMode : byte
    {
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
    }

    public class VendorPackage
    {
        public int FileID { get; set; }
        public string PackageId { get; set; }
        public VendorPackageState State { get; set; }
        public string VendorName { get; set; }
        public string Version { get; set; }
    }

    public enum VoiceTranscriptionEnabled
    {
        Disabled = 0,
        Enabled = 1,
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

    public enum LorveniaDeviceType
    {
        All,
        DectBase,
        DesktopPart,
        MobilePart,
    }

    public enum PhoneKeyFunction
    {
        InternalNumber,
    }

    public enum CredentialsStatus
    {
        CredentialsOK = 0,
        ConsentRequired = 1,
        CredentialsUserScopesNotGrantedError = 2,
        CredentialsContactScopesNotGrantedError = 3,
        CredentialsCalendarScopesNotGrantedError = 4,
        Error = 5,
    }

    public enum ActionOnRemovedFederationIdentity
    {
        TryDeleteVelvodexWareUser,
    }

    public enum PresenceStatusSyncMode
    {
        Disabled = 0,
        Enabled = 1,
    }

    public enum ProvisioningEventType
    {
        None = 0,
        IpAddressChanged = 1,
        IpPbxCheckSync = 2,
    }
}
