/*
 * Holds the IP address and Let's Encrypt email for automatic configuration.
 */
namespace Beldanix.Contracts.Models
{
public class ConfigurationInfoAutomatic
{
    #region Properties

    public string IpAddress { get; set; }

    public string LetsEncryptEmailAddress { get; set; }

    #endregion
}
}
