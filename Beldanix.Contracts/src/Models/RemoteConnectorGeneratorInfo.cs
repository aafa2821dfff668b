/*
 * Holds the root certificate password as a SecureString and two flags, both false unless set.
 */
namespace Beldanix.Contracts.Models
{
using System.Security;

public class RemoteConnectorGeneratorInfo
{
    #region Properties

    public SecureString RootCertificatePassword { get; set; }

    public bool CreateClientCertificatesAutomatically { get; set; }

    public bool SystemManagedSecurity { get; set; }

    #endregion
}
}
