/*
 * Declares the WCF service contract a fax client calls. It has the same session and identity
 * queries as the other facades, then fax numbers, per-user local settings and an IFB
 * configuration. Every operation except Ping lists TException as a fault contract.
 * ProtectionLevel.None means WCF neither signs nor encrypts the messages.
 */
using System.Net.Security;
using System.ServiceModel;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport.FaxClient;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// Interface for webservice to communicate with the fax client
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IFaxClientFacade
    {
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

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetFaxNumbers();

        /// <summary>
        /// Unlike GetLocalSettings, this takes no user ID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxClientLocalConfigEnum GetLocalSettingsEnum();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry GetLocalSettings(
            int UserID);

        /// <summary>
        /// Unlike GetLocalSettings, this returns a bool and delivers the entry as an out parameter
        /// in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool TryGetLocalSettings(
            int UserID,
            out TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry entry);

        /// <summary>
        /// The entry is passed by value, so changes the server makes to it are not returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetLocalSettings(
           int UserID,
           TFaxClientLocalConfigEnum.TFaxClientLocalConfigEntry entry);

        /// <summary>
        /// All four values return as out parameters of one reply, so the client gets the whole
        /// configuration in a single round trip.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetIFBConfig(
            out int iType,
            out bool bIsActive,
            out string strMaster,
            out string strStandby);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsIpPbxServerActive();
    }

}
