using System.ServiceModel;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// The global configuration (CGlobalConfigEnumImpl): items of the GlobalConfigItems table and the
    /// remote connector configuration, as the client library's GlobalConfigEnum calls them.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IGlobalConfigEnum
    {
        [OperationContract]
        [FaultContract(typeof(TException))]
        object ReadGlobalConfigItem(string section, string subSection, string keyName, object defaultValue);

        [OperationContract]
        [FaultContract(typeof(TException))]
        RemoteConnectorConfig GetRemoteConnectorConfig();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SaveRemoteConnectorConfig(RemoteConnectorConfig config);
    }
}
