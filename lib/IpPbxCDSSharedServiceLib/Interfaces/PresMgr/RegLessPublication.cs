using System;
using System.Runtime.Serialization;

namespace IpPbxCDSSharedServiceLib.Interfaces.PresMgr
{
    /// <summary>
    /// Kind of a publication of a device that is not registered at the PBX (REST clients,
    /// presence synchronisation). The values are those of the REST publication type (None,
    /// LoggedIn, Speaking, Away, DoNotDisturb); the presence manager names them by what they do
    /// to the device: Device (a logged-in device, also a Teams direct routing registration), and
    /// the activities Ringing, Talking and Hold, which are a contiguous range.
    /// </summary>
    [DataContract]
    public enum ERegLessPublicationType
    {
        [EnumMember] None = 0,
        RegLessPublicationType_None = None,
        [EnumMember] Device = 1,
        TeamsAppDeviceRegistration = Device,
        [EnumMember] Ringing = 2,
        [EnumMember] Talking = 3,
        [EnumMember] Hold = 4,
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
