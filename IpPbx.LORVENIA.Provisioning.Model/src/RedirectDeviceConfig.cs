namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Input of a redirect file: the device and the provisioning URL it is sent to.
/// </summary>
public class RedirectDeviceConfig
{
    public string MacAddress { get; set; }
    public string PhoneId { get; set; }
    public string ProvisioningUrl { get; set; }
}
