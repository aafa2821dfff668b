using System;
using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.CDS.DataContracts
{
    /// <summary>
    /// Device kinds whose registration counts as a login of the user (flags). Default (bit 1)
    /// stands for the server's default setting. MobileClient is no flag: it is the device type
    /// number that a mobile application registers with.
    /// </summary>
    [Flags]
    public enum LoginDeviceType
    {
        Default = 0x1,
        ldtDeskphone = 0x2,
        IMAGK_PC_LOGIN = ldtDeskphone,
        ldtIp = 0x4,
        LOGIN_IPPHONE = ldtIp,
        ldtRegisteredDevice = 0x8,
        LOGIN_SYNCHPHONE = ldtRegisteredDevice,
        ldtDeskPhoneApi = 0x10,
        ldtLineApi = 0x20,
        ldtComClientApi = 0x40,
        LOGIN_ALL = 0x7E,
        MobileClient = 38,
    }

    /// <summary>Status of one number (line) of a device.</summary>
    public enum ENumberStatus
    {
        Free = 0,
        Busy = 1,
        Disabled = 2,
        Away = 3,
        Offline = 4,
    }

    [DataContract]
    public class TNumberStatus
    {
        [DataMember] public string sNumber;
        [DataMember] public ENumberStatus eStatus;
    }

    /// <summary>An active call (the presence manager facade's call list carries no fields here).</summary>
    [DataContract]
    public class TActiveCall
    {
    }
}
