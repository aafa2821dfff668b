/*
 * Declares the WCF service contract for personal phonebooks and the PBX phonebook. It covers
 * reading, updating and reloading the phonebook enumeration, fetching one user's personal book,
 * querying personal contacts, and adding, changing or deleting editable entries by ID.
 * GetPBXPhonebookElements and its Ex form return the whole PBX phonebook state in one reply: each
 * kind of element arrives in its own typed array, together with a server time stamp and a process
 * reference. All operations except Ping declare TException as their typed fault.
 */
namespace RenviLix.WebServices.Interfaces
{
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Configuration.Model.Parameters;
    using IpPbxCDSSharedServiceLib.CommonModules;
    using Newtonsoft.Json;
    using RenviLix.ChangeManagement;
    using RenviLix.Security;
    using RenviLix.Server.AuthorizationManager;
    using RenviLix.Server.PhonebookManager;
    using RenviLix.Server.SyncManager;
    using RenviLix.Server.UserSync;
    using RenviLix.Transport.UserPhoneBook;
    using RenviLix.Transport;
    using RenviLix.WebServices.WCFUtils;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Factories;
    using SWConfigDataSharedLib.Config;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Linq;
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Personal phonebooks of the users (CUserPhoneBookEnumImpl), rebuilt from its implementation.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IUserPhoneBookEnum
    {
        /// <summary>
        /// Declares no fault contract, so any failure arrives as an untyped fault.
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

        [OperationContract]
        [FaultContract(typeof(TException))]
        void Clear(Guid RowId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// Because entry is passed by ref, the server's copy replaces the caller's entry in the
        /// reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEntry(ref TUserPhoneBookEnum.TUserPhoneBookEntry entry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void updateEnum(ref TUserPhoneBookEnum tEnum);

        /// <summary>
        /// Unlike the other enumeration contracts, reloadEnum here both returns an enumeration and
        /// sends one back through the ref parameter, so two copies travel in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneBookEnum reloadEnum(ref TUserPhoneBookEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneBookEnum getEnum(TOrderBy[] orderByList);

        /// <summary>
        /// Takes the same sort order argument as getEnum.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneBookEnum getEnumNotForUpdate(TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneBookEnum getPersonalPhoneBook(int UserID, TOrderBy[] orderByList);

        /// <summary>
        /// Has the same parameters as getPersonalPhoneBook: a UserID and a sort order.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneBookEnum getPersonalPhoneBookForReadOnly(int UserID, TOrderBy[] orderByList);

        /// <summary>
        /// Takes a single query object and returns a single result object; no ref or out values are
        /// involved.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        PersonalContactResult GetPersonalContacts(PersonalContactQuery query);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TPBXPhoneBookEntry GetPBXPhoneEntry();

        /// <summary>
        /// Only the first five parameters are inputs. The twelve arrays and values after them all
        /// come back in the reply, ending with lServerTimeStamp and lServerProcessRef.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetPBXPhonebookElements(int iUserID, bool bAllEntries, bool bStatus, bool bRichStatus, long lClientTimestamp, out TPBXEditablePhonebookEntryData[] aEntryList, out TPBXPhonebookExternalNumberData[] aExternalNumberEntryList, out TPBXPhonebookInternalNumberData[] aInternalNumberListEntryList, out TPBXPhonebookPublicNumberData[] aPublicNumberEntryList, out TPBXPhonebookUserData[] aUserEntryList, out TPBXPhonebookGroupData[] aGroupEntryList, out TPBXPhonebookSiteData[] aSiteList, out long[] aDeletedEntries, out TPBXPhonebookStatusEntry2[] aStatusEntries, out TPBXPhonebookRichStatusEntry[] aRichStatusEntries, out long lServerTimeStamp, out long lServerProcessRef);

        /// <summary>
        /// Same inputs as GetPBXPhonebookElements, but aUserEmailAddressList is inserted after
        /// aSiteList. That makes thirteen out values, and callers that pass arguments by position
        /// differ between the two forms.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetPBXPhonebookElementsEx(int iUserID, bool bAllEntries, bool bStatus, bool bRichStatus, long lClientTimestamp, out TPBXEditablePhonebookEntryData[] aEntryList, out TPBXPhonebookExternalNumberData[] aExternalNumberEntryList, out TPBXPhonebookInternalNumberData[] aInternalNumberListEntryList, out TPBXPhonebookPublicNumberData[] aPublicNumberEntryList, out TPBXPhonebookUserData[] aUserEntryList, out TPBXPhonebookGroupData[] aGroupEntryList, out TPBXPhonebookSiteData[] aSiteList, out TPBXPhonebookUserEmailAddressData[] aUserEmailAddressList, out long[] aDeletedEntries, out TPBXPhonebookStatusEntry2[] aStatusEntries, out TPBXPhonebookRichStatusEntry[] aRichStatusEntries, out long lServerTimeStamp, out long lServerProcessRef);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetLocalSiteID();

        /// <summary>
        /// Returns an int, the same type that modifyEditablePhoneBookEntry and
        /// deleteEditablePhoneBookEntry take as EntryID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int addEditablePhoneBookEntry(string Name, string Number, string SearchNumber, string Description, bool Hide);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void modifyEditablePhoneBookEntry(int EntryID, string Name, string Number, string SearchNumber, string Description, bool Hide);

        /// <summary>
        /// Names the entry only by EntryID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void deleteEditablePhoneBookEntry(int EntryID);
    }
}
