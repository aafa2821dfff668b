/*
 * Holds host and port for the authentication and connector endpoints; the ports default to 0 when
 * unset.
 */
namespace Beldanix.Contracts.Models
{
public class RemoteConnectorAccessInfo
{
    #region Properties

    public string AuthenticationEndpointHost { get; set; }

    public int AuthenticationEndpointPort { get; set; }

    public string ConnectorEndpointHost { get; set; }

    public int ConnectorEndpointPort { get; set; }

    #endregion
}
}
