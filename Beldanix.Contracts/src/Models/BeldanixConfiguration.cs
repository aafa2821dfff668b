/*
 * Holds the server name, public IP and Let's Encrypt email, plus the server name and certificate
 * modes, which are both Automatic (0) unless set.
 */
namespace Beldanix.Contracts.Models
{
public class BeldanixConfiguration
{
    #region Properties

    public string Servername { get; set; }

    public string PublicIpAddress { get; set; }

    public string LetsEncryptEmailAddress { get; set; }

    public ServernameMode ServernameMode { get; set; }

    public CertificateMode TlsCertificateMode { get; set; }

    #endregion
}
}
