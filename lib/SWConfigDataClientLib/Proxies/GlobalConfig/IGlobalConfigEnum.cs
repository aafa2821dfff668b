using System.ServiceModel;
using IpPbx.Configuration.Model.Entities;

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    /// <summary>
    /// Client side of the store's global configuration facade: the remote connector
    /// configuration.
    /// </summary>
    [ServiceContract(Name = "IGlobalConfigEnum", Namespace = "http://tempuri.org/")]
    public partial interface IGlobalConfigEnum
    {
        [OperationContract]
        RemoteConnectorConfig GetRemoteConnectorConfig();

        [OperationContract]
        void SaveRemoteConnectorConfig(RemoteConnectorConfig config);
    }

    /// <summary>
    /// Client side of the store's server facade (IIppbxServerFacade): the server type, read by
    /// the name the store sends.
    /// </summary>
    [ServiceContract(Name = "IIppbxServerFacade", Namespace = "http://tempuri.org/")]
    public interface IIppbxServerFacade
    {
        [OperationContract]
        string GetCurrentServerType();
    }
}
