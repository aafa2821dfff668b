namespace Beldanix.Contracts.Models
{
/// <summary>
/// How the TLS certificate is obtained; Unknown covers an unset or unreadable mode.
/// </summary>
public enum CertificateMode
{
    Automatic,
    Manual,
    SelfSigned,
    Unknown,
    Transitional,
    // Names of the same modes used by the engine, the desktop wizard and the CDS adapter.
    LetsEncrypt = Automatic,
    Letsencrypt = Automatic,
    Auto = Automatic,
    Velvodex = Automatic,
    External = Manual,
    Certificate = Manual,
    Server = SelfSigned,
    Undefined = Unknown,
    NotConfigured = Unknown
}
}
