using IpPbx.Configuration.Model.Entities;

namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// One device type of a vendor plug-in's catalogue.
/// </summary>
public class VendorDeviceInfo
{
    public string VendorId { get; set; }
    public string VendorName { get; set; }
    public string DeviceTypeId { get; set; }
    public string DeviceTypeName { get; set; }
    public DeviceClass DeviceClass { get; set; }
    public string DefaultFirmwareUrl { get; set; }
    public string DefaultFirmwareVersion { get; set; }
    /// <summary>Comma-separated URL schemes, e.g. "https,ftp".</summary>
    public string AllowedFirmwareUrlSchemes { get; set; }
    public string PictureName { get; set; }
    public int ProgrammableKeysCount { get; set; }
    public int MaxKeyModuleCount { get; set; }
    public string SupportedKeyModules { get; set; }
    public DeviceKeyFunction[] SupportedKeyFunctions { get; set; }
    public ProvisioningEventType ProvisioningEvent { get; set; }
    /// <summary>Set for the devices of a DECT system; devices with the same value can be combined.</summary>
    public string DectSystemType { get; set; }
    public bool CheckFirmwareOnRegister { get; set; }
    public bool IsSariRequired { get; set; }
    public int MaxBaseStations { get; set; }
    public int MaxHandsets { get; set; }
    public bool Supports_mTls { get; set; }
    public string CanBeMixedWith { get; set; }
    public bool SupportsLogoOnDevice { get; set; }
    public bool SupportCustomFile { get; set; }
    public bool SupportsOpenVpn { get; set; }
}
