namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// The firmware a device type is to run.
/// </summary>
public class FirmwareConfiguration
{
    public string DeviceTypeId { get; set; }
    public string DeviceTargetFirmwareVersion { get; set; }
    public string DeviceFirmwareDownloadUrl { get; set; }
}
