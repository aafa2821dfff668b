using System;
using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.Interfaces.PresMgr
{
    /// <summary>
    /// Kind of a publication of a device that is not registered at the PBX (REST clients,
    /// presence synchronisation), with the values of the REST publication type: Device (a
    /// logged-in device, also a Teams direct routing registration), and the activities Speaking,
    /// Away and DoNotDisturb, which are a contiguous range.
    /// </summary>
    [DataContract]
    public enum ERegLessPublicationType
    {
        [EnumMember] None = 0,
        RegLessPublicationType_None = None,
        [EnumMember] Device = 1,
        TeamsAppDeviceRegistration = Device,
        [EnumMember] Speaking = 2,
        [EnumMember] Away = 3,
        [EnumMember] DoNotDisturb = 4,
    }

    /// <summary>
    /// Device type numbers of reg-less devices: a desktop application that logs the user in, or a
    /// presence-only (mobile or synchronised) one that cannot change the login state.
    /// </summary>
    public enum PREtype
    {
        HotDeskDesktop = 39,
        HotDeskMobile = 40,
    }
}

namespace IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts
{
    /// <summary>A publication of a reg-less device of a user, valid for PeriodOfValidity.</summary>
    [DataContract]
    public class TRegLessPublication
    {
        [DataMember] public int UserId { get; set; }
        [DataMember] public string DeviceUuId { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string IpAddress { get; set; }
        [DataMember] public string Os { get; set; }
        [DataMember] public string OsVersion { get; set; }
        [DataMember] public string Language { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public IpPbxCDSSharedServiceLib.Interfaces.PresMgr.ERegLessPublicationType PublicationType { get; set; }
        [DataMember] public TimeSpan PeriodOfValidity { get; set; }
        [DataMember] public bool CannotModifyLoginStatus { get; set; }
    }
}
