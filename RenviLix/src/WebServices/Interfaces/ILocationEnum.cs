/*
 * Declares a WCF service contract for reading and changing location data carried as TLocationEnum
 * and its TLocationEntry rows, alongside helpers such as Ping, CheckVersion and HasRole. Every
 * operation except Ping declares TException as a typed fault, so clients can catch
 * FaultException<TException> for server-side errors. Parameters passed by ref travel to the
 * service, and the service's copy comes back in the reply and replaces the caller's value.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataLib.Datamanager;
using RenviLix.Transport.Locations;
using RenviLix.Transport;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// ProtectionLevel.None means the contract asks the binding for no message signing or
    /// encryption, so any protection comes from the binding used at hosting.
    /// </summary>
    [ServiceContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.None)]
    public interface ILocationEnum
    {
        /// <summary>
        /// Ping declares no fault contract, so a server failure reaches the client as an untyped
        /// fault rather than a TException detail.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// The user name comes back through the out parameter as an extra reply element, next to
        /// the integer return value.
        /// </summary>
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
        void Clear(System.Guid RowId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// Because entry is passed by ref, the client receives the entry as the service left it
        /// after the update.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref TLocationEnum.TLocationEntry entry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TLocationEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateResellerLocationEntry(SWConfigDataLib.Datamanager.Location.ResellerLocationEntry resellerLocationEntry);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref TLocationEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TValueList[] getValueLists(uint ValueLists);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void setAsDefaultLocation(TLocationEnum.TLocationEntry entry);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TTimeZoneInformation[] GetAllSystemTimezones();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TLocationEnum getEnumByID(int LocationID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TLocationEnum getEnumByDefaultLocation();

        /// <summary>
        /// orderByList has the same element type that getOrderByList returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TLocationEnum getEnumByName(System.String Name, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TLocationEnum getEnumAll(TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TLocationEnum.TLocationEntry addLocationByID(Guid DataRowID, int LocationID);
    }
}
