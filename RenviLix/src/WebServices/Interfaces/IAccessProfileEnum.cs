/*
 * WCF contract for listing and editing access profiles. Session helpers report the caller's user,
 * roles, supported versions and request timeout. The enum operations load a TAccessProfileEnum by
 * id or by an ordering list, then update, reload or clear its entries. Every operation except Ping
 * declares TException as its fault, and messages use no protection level.
 */
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;
using RenviLix.Transport.AccessProfiles;
using System;
using System.ServiceModel;

namespace RenviLix.WebServices.Interfaces
{
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IAccessProfileEnum
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// Returns the user id and passes the user name back through the out parameter.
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
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Clear(Guid RowId);

        /// <summary>
        /// Returns TOrderBy terms of the type that getEnum and GetEnumWithParams take as their
        /// ordering.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// The entry is passed by ref, so the service's updated copy replaces the caller's value on
        /// return.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref TAccessProfileEnum.TAccessProfileEntry entry, bool validateAndSave);

        /// <summary>
        /// The enum is passed by ref here and in reloadEnum, so the caller receives the service's
        /// copy when the call returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TAccessProfileEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref TAccessProfileEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TAccessProfileEnum getEnumByID(int ProfileID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TAccessProfileEnum getEnum(TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TAccessProfileEnum GetEnumWithParams(TOrderBy[] orderByList, bool readOnly);

    }
}
