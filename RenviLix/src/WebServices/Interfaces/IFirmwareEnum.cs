/*
 * Declares the WCF service contract for phone firmware entries. It covers reading entries for one
 * phone ID or all of them in a chosen order, updating single entries or the whole enumeration, and
 * fetching value lists. Entries and enumerations are passed by ref, so the copy the server
 * modifies replaces the caller's value. All operations except Ping declare TException as their
 * typed fault.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbxCDSSharedServiceLib.Services.WCFUtils;
    using RenviLix.Security;
    using RenviLix.Transport.Firmware;
    using RenviLix.Transport;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using System.Linq;
    using System.ServiceModel;
    using System;

    /// <summary>
    /// Phone firmware entries (CFirmwareEnumImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFirmwareEnum
    {
        /// <summary>
        /// Without a fault contract, errors here reach the client as untyped faults.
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

        /// <summary>
        /// The role type is spelled out in full; it resolves to the same BuildInRoles type that the
        /// other contracts reach through their using directives.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(SWConfigDataLib.Datamanager.BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Clear(Guid RowId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// With entry passed by ref, the reply sends the entry back to the caller regardless of
        /// validateAndSave.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref TFirmwareEnum.TFirmwareEntry entry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TFirmwareEnum tEnum);

        /// <summary>
        /// Returns nothing; the reloaded enumeration comes back only through the ref parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref TFirmwareEnum tEnum);

        /// <summary>
        /// ValueLists is sent as a single uint, and the reply is an array of TValueList.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TValueList[] getValueLists(uint ValueLists);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TFirmwareEnum getEnumByPhoneID(string PhoneID);

        /// <summary>
        /// The order is given as a TOrderBy array, the same type that getOrderByList returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TFirmwareEnum getEnumAll(TOrderBy[] orderByList);
    }
}
