using System;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Entities;
using RenviLix.Transport;

namespace RenviLix.ChangeManagement
{
    /// <summary>
    /// The global configuration entry that changed.
    /// </summary>
    [DataContract]
    public class TGlobalConfig
    {
        [DataMember] public int EntryID { get; set; }
    }

    /// <summary>
    /// The global media configuration entry that changed.
    /// </summary>
    [DataContract]
    public class TGlobalMediaConfig
    {
        [DataMember] public int EntryID { get; set; }
    }

    /// <summary>
    /// The global recording configuration entry that changed.
    /// </summary>
    [DataContract]
    public class TRecordingConfig
    {
        [DataMember] public int EntryID { get; set; }
    }

    /// <summary>
    /// The global user configuration entry that changed.
    /// </summary>
    [DataContract]
    public class TGlobalUserConfig
    {
        [DataMember] public int EntryID { get; set; }
    }

    /// <summary>
    /// The global firmware (FTP) configuration entry that changed.
    /// </summary>
    [DataContract]
    public class TGlobalFirmware
    {
        [DataMember] public int EntryID { get; set; }
    }

    /// <summary>
    /// A user's call forwarding settings.
    /// </summary>
    [DataContract]
    public class TForwardingConfig
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public short? DefaultFwd { get; set; }
        [DataMember] public string DefaultFwdNum { get; set; }
        [DataMember] public string EMailAddr { get; set; }
        [DataMember] public bool? EnableParallelCalls { get; set; }
        [DataMember] public short? FwdOnBusy { get; set; }
        [DataMember] public string FwdOnBusyNumber { get; set; }
        [DataMember] public short? FwdOnNoAnswer { get; set; }
        [DataMember] public string FwdOnNoAnswerNumber { get; set; }
        [DataMember] public int? FwdOnNoAnswerTimeout { get; set; }
        [DataMember] public short? FwdSecCall { get; set; }
        [DataMember] public byte LoginDeviceType { get; set; }
        [DataMember] public int? MaxVoiceMailRecLen { get; set; }
        [DataMember] public byte? RecordingCodec { get; set; }
        [DataMember] public short? SecondCallEnabled { get; set; }
        [DataMember] public short? SuppressOwnNumber { get; set; }
        [DataMember] public string VoiceMailFile { get; set; }
        [DataMember] public int VoiceTranscriptionEnabled { get; set; }
    }

    /// <summary>
    /// A provisioning event of a user's system phone: its SIP session, SIP user, provisioning URL and event.
    /// </summary>
    [DataContract]
    public class TUserSystemPhone
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public string SipSessionId { get; set; }
        [DataMember] public string SipUserId { get; set; }
        [DataMember] public string ProvUrl { get; set; }
        [DataMember] public ProvisioningEventType EventType { get; set; }
    }

    /// <summary>
    /// A user's static settings.
    /// </summary>
    [DataContract]
    public class TUserStatic
    {
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// A group.
    /// </summary>
    [DataContract]
    public class TGroup
    {
        [DataMember] public int GroupID { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// The host and enable state of a port (trunk).
    /// </summary>
    [DataContract]
    public class TPortHostEnabled
    {
        [DataMember] public int PortID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Host { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public short PortBundleType { get; set; }
    }

    /// <summary>
    /// An internal number and its owner; for a conference number, how many internal numbers the owner has.
    /// </summary>
    [DataContract]
    public class TInternalNumber
    {
        [DataMember] public int InternalNumberID { get; set; }
        [DataMember] public string Number { get; set; }
        [DataMember] public int? UserID { get; set; }
        [DataMember] public int? GroupID { get; set; }
        [DataMember] public bool IsFaxNumber { get; set; }
        [DataMember] public bool IsConferenceNumber { get; set; }
        [DataMember] public int NumOwnerInternals { get; set; }
    }

    /// <summary>
    /// A public number and the internal number it is routed to.
    /// </summary>
    [DataContract]
    public class TPublicNumber
    {
        [DataMember] public int PublicNumberID { get; set; }
        [DataMember] public int InternalNumberID { get; set; }
        [DataMember] public string Number { get; set; }
        [DataMember] public bool Hide { get; set; }
    }

    /// <summary>
    /// An internal number a user or group substitutes.
    /// </summary>
    [DataContract]
    public class TSubstitutedNumber
    {
        [DataMember] public int? InternalNumberID { get; set; }
        [DataMember] public int? UserID { get; set; }
        [DataMember] public int? GroupID { get; set; }
    }

    /// <summary>
    /// A location and its dialling prefixes.
    /// </summary>
    [DataContract]
    public class TLocation
    {
        [DataMember] public int LocationID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string LongDistCallPrefix { get; set; }
        [DataMember] public string InternationalCallPrefix { get; set; }
        [DataMember] public string CountryCode { get; set; }
        [DataMember] public string AreaCode { get; set; }
        [DataMember] public string DefaultPublicAccessPrefix { get; set; }
    }

    /// <summary>
    /// A public access prefix of a location.
    /// </summary>
    [DataContract]
    public class TPublicAccessPrefix
    {
        [DataMember] public int PublicAccessPrefixID { get; set; }
        [DataMember] public string Prefix { get; set; }
        [DataMember] public int LocationID { get; set; }
    }

    /// <summary>
    /// A signal relation: a user or group whose state of a kind (Type) is signalled to a user or group.
    /// </summary>
    [DataContract]
    public class TSignalRelation
    {
        [DataMember] public int? UserId { get; set; }
        [DataMember] public int? GroupId { get; set; }
        [DataMember] public int Type { get; set; }
        [DataMember] public int? SignalToUserId { get; set; }
        [DataMember] public int? SignalToGroupId { get; set; }
        [DataMember] public int SiteId { get; set; }
    }

    /// <summary>
    /// A user's CTI setting.
    /// </summary>
    [DataContract]
    public class TCtiSetting
    {
        [DataMember] public int UserID { get; set; }
    }

    /// <summary>
    /// A calling rights profile.
    /// </summary>
    [DataContract]
    public class TProfile
    {
        [DataMember] public int ProfileID { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// An item of a calling rights profile.
    /// </summary>
    [DataContract]
    public class TProfileItem
    {
        [DataMember] public int ProfileItemID { get; set; }
        [DataMember] public int ProfileID { get; set; }
        [DataMember] public string CalledParty { get; set; }
    }

    /// <summary>
    /// A channel of a fax server.
    /// </summary>
    [DataContract]
    public class TFaxChannel
    {
        [DataMember] public int ChannelID { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// A feature granted by a feature profile.
    /// </summary>
    [DataContract]
    public class TFeatureProfileEntry
    {
        [DataMember] public int EntryID { get; set; }
        [DataMember] public int FeatureProfileID { get; set; }
        [DataMember] public Guid FeatureID { get; set; }
    }

    /// <summary>
    /// A mobile identification number of a user.
    /// </summary>
    [DataContract]
    public class TMobileIdentificationNumber
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public string MIN { get; set; }
    }

    /// <summary>
    /// A user's voicemail counter: the number of new voicemails.
    /// </summary>
    [DataContract]
    public class TVoicemailCounter
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public int NewVoicemail { get; set; }
    }

    /// <summary>
    /// A user's media settings.
    /// </summary>
    [DataContract]
    public class TUserMediaConfig
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public bool CodecG711 { get; set; }
        [DataMember] public bool CodecG711_A_law { get; set; }
        [DataMember] public bool CodecG722 { get; set; }
        [DataMember] public bool CodecG729 { get; set; }
        [DataMember] public bool CodecT38 { get; set; }
        [DataMember] public bool CodecTransparent { get; set; }
        [DataMember] public short CodecPreferenceMode { get; set; }
        [DataMember] public bool UseServerDefaultCodecs { get; set; }
        [DataMember] public short MediaEncryptionType { get; set; }
    }

    /// <summary>
    /// A user's mobile extension settings.
    /// </summary>
    [DataContract]
    public class TUserMeuConfig
    {
    }

    /// <summary>
    /// A user's mobile extension client settings.
    /// </summary>
    [DataContract]
    public class TUserMeuClientConfig
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public bool MobileExtensionEnabled { get; set; }
        [DataMember] public string NumberMobilePhone { get; set; }
    }

    /// <summary>
    /// A user's phone settings.
    /// </summary>
    [DataContract]
    public class TPhoneUser
    {
    }

    /// <summary>
    /// A user's phone client settings: what the client deletes when it exits.
    /// </summary>
    [DataContract]
    public class TPhoneUserClient
    {
        [DataMember] public int UserID { get; set; }
        [DataMember] public bool DelRedialListOnExit { get; set; }
        [DataMember] public bool DelPhoneCallListOnExit { get; set; }
        [DataMember] public bool DelPhoneCBListOnExit { get; set; }
    }

    /// <summary>
    /// A parallel call number of a user.
    /// </summary>
    [DataContract]
    public class TParallelCall
    {
        [DataMember] public int EntryID { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public string Number { get; set; }
    }

    /// <summary>
    /// A Windows account of a user.
    /// </summary>
    [DataContract]
    public class TUserNTAccount
    {
        [DataMember] public int EntryID { get; set; }
        [DataMember] public int UserID { get; set; }
        [DataMember] public string NTAccount { get; set; }
    }
}
