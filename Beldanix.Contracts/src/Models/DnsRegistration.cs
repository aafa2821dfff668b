/*
 * Holds the public IP address and server name returned by DNS registration.
 */
namespace Beldanix.Contracts.Models
{
public class DnsRegistration
{
    #region Properties

    public string PublicIpAddress { get; set; }

    public string Servername { get; set; }

    #endregion
}
}
