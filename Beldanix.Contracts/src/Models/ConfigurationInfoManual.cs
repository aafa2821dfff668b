/*
 * Holds a server name, a certificate file path and its password, kept as a SecureString.
 */
namespace Beldanix.Contracts.Models
{
using System.Security;

public class ConfigurationInfoManual
{
    #region Properties

    public string Servername { get; set; }

    public string CertFile { get; set; }

    public SecureString Password { get; set; }

    #endregion
}
}
