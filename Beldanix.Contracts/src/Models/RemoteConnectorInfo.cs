/*
 * Holds the remote connector state: whether remote access is on, the same endpoint hosts and ports
 * as RemoteConnectorAccessInfo, the root and server certificate thumbprints, and the generator
 * flags.
 */
namespace Beldanix.Contracts.Models
{
public class RemoteConnectorInfo
{
    #region Properties

    public bool EnableRemoteAccess { get; set; }

    public string AuthenticationEndpointHost { get; set; }

    public int AuthenticationEndpointPort { get; set; }

    public string ConnectorEndpointHost { get; set; }

    public int ConnectorEndpointPort { get; set; }

    public string RootCertificateThumbprint { get; set; }

    public string ServerCertificateThumbprint { get; set; }

    public bool CreateClientCertificatesAutomatically { get; set; }

    public bool SystemManagedSecurity { get; set; }

    #endregion
}
}
