using System.Net.Security;
using System.ServiceModel;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// Interface for webservice to communicate with the fax admin
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IFaxAdminFacade
    {
        /// <summary>
        /// Ping is declared without a fault contract, so errors surface as generic faults.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Returns names of client versions (the ones the client is compiled against) that are supported by this server version. Will be null if no old clients are supported.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        System.TimeSpan GetServerRequestTimeOut();

        /// <summary>
        /// The action is sent as a plain uint code, so the client and the server must agree on what
        /// each value means.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ControlFaxChannel(int ChannelID,
                               uint Action,
                               string Reason);
        /// <summary>
        /// The fax server id chooses which server's settings are announced.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void NotifyFaxServerSettings(int iFaxServerID);
    }
}
