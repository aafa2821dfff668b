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
    Unknown
}
}
