namespace IpPbx.LORVENIA.Provisioning.Model;

/// <summary>
/// Members carry implicit values from zero in declaration order, so new kinds belong after
/// VendorSpecific.
/// </summary>
public enum FileType
{
    // Do not alter these values.
    Cfg,
    Xml,
    Jpg,
    Wav,
    Lang,
    Pem,
    VendorSpecific
}
