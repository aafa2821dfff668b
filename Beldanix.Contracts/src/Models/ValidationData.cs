/*
 * Bundles configuration, certificate and remote connector info into one snapshot passed to
 * IBeldanixValidation.
 */
namespace Beldanix.Contracts.Models
{
public class ValidationData
{
    #region Public Properties

    public BeldanixConfiguration BeldanixConfiguration { get; set; }

    public CertificateInfo CertificateInfo { get; set; }

    public RemoteConnectorInfo RemoteConnectorInfo { get; set; }

    #endregion
}
}
