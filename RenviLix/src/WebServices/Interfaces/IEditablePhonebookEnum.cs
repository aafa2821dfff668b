/*
 * Declares a WCF service contract for the editable phonebook. It starts with a block of session
 * and identity queries (ping, version check, user and role lookups, request timeout), then reads
 * and writes of TEditablePhonebookEnum data. Every operation except Ping lists TException as a
 * fault contract, so server errors of that type reach the client as typed faults; Ping can only
 * fail with an untyped fault. ProtectionLevel.None means WCF neither signs nor encrypts these
 * messages.
 */
using System;
using System.Net.Security;
using System.ServiceModel;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;
using RenviLix.Transport.EditablePhonebook;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// Interface for the Editable phonebook facade. Webservice for accessing and modifying the editable phonebook resource
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IEditablePhonebookEnum
    {
        [OperationContract]
        void Ping();

        /// <summary>
        /// Returns names of client versions (the ones the client is compiled against that are supported by this server version). Will be null if no old clients are supported.
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// Both the int result and UserName travel back in the same reply, so one call yields both
        /// values.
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

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// The entry is passed by ref, so whatever the server changes in it is sent back in the
        /// reply and overwrites the caller's copy.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref TEditablePhonebookEnum.TEditablePhonebookEntry entry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TEditablePhonebookEnum tEnum);

        /// <summary>
        /// Because of ref, the reloaded enum sent by the server replaces the caller's instance in
        /// the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void reloadEnum(ref TEditablePhonebookEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TEditablePhonebookEnum getEnum(int EntryID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TEditablePhonebookEnum getEnumAll();

        /// <summary>
        /// The entry goes by ref, so values the server sets on it come back to the caller.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void addEditablePhoneBookEntry(ref TEditablePhonebookEnum.TEditablePhonebookEntry entry);

        /// <summary>
        /// The four ref arguments are both sent and returned, while rszName is sent only, so the
        /// caller sees changes to the first four only.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void findEditablePhoneBookEntry(ref string rszNumber, ref string rszSearchNumber, ref string rszDesc, ref int rEntryId, string rszName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void deleteEditablePhoneBookEntry(int EntryId);
    }
}
