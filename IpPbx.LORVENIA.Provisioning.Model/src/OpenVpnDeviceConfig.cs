namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Input of a device's OpenVPN configuration: the VPN endpoint and the device's PEM certificate,
/// key and CA chain.
/// </summary>
public class OpenVpnDeviceConfig
{
    public string PrivateKey { get; set; }
    public string Protocol { get; set; }
    public string PublicHost { get; set; }
    public int PublicPort { get; set; }
    public string Certificate { get; set; }
    public string CertificateChain { get; set; }
    public string MacAddress { get; set; }
    public string PhoneId { get; set; }
    /// <summary>Address of the redirect and provisioning service the files are uploaded to.</summary>
    public string VelvodexRps { get; set; }
    public string ProvisioningUrl { get; set; }
}
