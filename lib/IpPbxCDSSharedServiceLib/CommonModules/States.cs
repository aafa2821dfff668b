using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.CommonModules
{
    /// <summary>
    /// Call state of one device as the PBX server reports it (the COM speaking state), or as a
    /// reg-less publication sets it. The names the reg-less path uses are aliases: a publication
    /// that resets the activity is "LoggedOff" (no call), a speaking device is "LoggedIn" (an
    /// active external call), and a speaking device that cannot change the login state, such as a
    /// synchronised third-party client, is "DoNotDisturb" (active on a third-party device).
    /// </summary>
    [DataContract]
    public enum SimpleUserCallState
    {
        [EnumMember] SUCS_UserHasNoCall = 0,
        NoCall = SUCS_UserHasNoCall,
        LoggedOff = SUCS_UserHasNoCall,
        [EnumMember] SUCS_CallingConnected = 1,
        [EnumMember] SUCS_CallingHeld = 2,
        [EnumMember] SUCS_RingingExternalPartner = 3,
        [EnumMember] SUCS_DialingExternalPartner = 4,
        [EnumMember] SUCS_ActiceExternalPartner = 5,
        LoggedIn = SUCS_ActiceExternalPartner,
        [EnumMember] SUCS_Active3rdPartyDevice = 6,
        DoNotDisturb = SUCS_Active3rdPartyDevice,
    }

    /// <summary>
    /// Combined presence state of a user. The subscription code names some states differently:
    /// Offline is the logged-out state, Busy a connected call, Alerting an external call that
    /// rings, UnknownState the not-yet-known state. The value 3 is not used: subscribers receive
    /// Offline as 3, the value the PBX server reads as "not logged in".
    /// </summary>
    [DataContract]
    public enum RichUserState
    {
        [EnumMember] RichUserState_NA = -1,
        UnknownState = RichUserState_NA,
        [EnumMember] RichUserState_LoginWithOutCalls = 0,
        [EnumMember] RichUserState_CallingConnected = 1,
        Busy = RichUserState_CallingConnected,
        [EnumMember] RichUserState_DoNotDisturb = 2,
        [EnumMember] RichUserState_LoginUnspecific = 4,
        Offline = RichUserState_LoginUnspecific,
        [EnumMember] RichUserState_Away = 5,
        [EnumMember] RichUserState_RingingExternal = 6,
        Alerting = RichUserState_RingingExternal,
        [EnumMember] RichUserState_DialingExternal = 7,
        [EnumMember] RichUserState_ActiceIllegalState = 8,
        [EnumMember] ActiveInternal = 9,
    }

    /// <summary>
    /// Kind of a signal relation: which information the target of a relation may receive from
    /// its source.
    /// </summary>
    [DataContract]
    public enum SignalType
    {
        [EnumMember] Status = 1,
        /// <summary>Message waiting indication: a group's (or user's) voicemail state signalled to a user (the admin client calls this type System).</summary>
        [EnumMember] MWI = 2,
        [EnumMember] ST_PhonebookStatusProvider = 3,
    }
}
