/*
 * Declares the WCF contract for the fax printer gateway, with the same eight general service
 * operations as the fax job contract. All of them except Ping declare a TException fault, and the
 * contract requires no message protection.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbxCDSSharedServiceLib.Services.WCFUtils;
    using RenviLix.Security;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using System.Linq;
    using System.ServiceModel;
    using System;

    /// <summary>
    /// Fax printer gateway registration and configuration (CFaxPrinterGatewayFacadeImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFaxPrinterGatewayFacade
    {
        /// <summary>
        /// Ping declares no FaultContract, unlike every other operation here.
        /// </summary>
        [OperationContract]
        void Ping();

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
        TimeSpan GetServerRequestTimeOut();
    }
}
