using System;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The data the host gathers into a DeviceConfiguration; flags combine.
/// </summary>
[Flags]
public enum DataScope
{
    Unknown = 0,
    Global = 1,
    Local = 2,
    Device = 4,
    Data = 8,
    AllData = 16,
    UsersOwnContacts = 32,
    DevicesAndDepartmentContacts = 64,
    PublicPersonalContacts = 128,
    DisabledDevicesAndDepartmentContacts = 256,
    DirectorDeviceContacts = 512,
    BlindTransferContacts = 1024,
    OnlyDisplayContacts = 2048
}
