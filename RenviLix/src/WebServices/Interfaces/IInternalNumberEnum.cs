/*
 * Declares the WCF service contract for internal numbers. It shares its opening operations, from
 * Ping through getValueLists, with IGroupEnum. It adds creation, deletion and lookup of number
 * entries by ID, number, user or group, plus validity and next-number checks. It also returns
 * collision information, a restricted-usage view and the port bundles valid for a public number.
 * Results travel as TInternalNumberEnum and TInternalNumberEnum.TInternalNumberEntry.
 */
using System;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using System.ServiceModel;
using RenviLix.Transport;
using RenviLix.Transport.InternalNumbers;
using IpPbx.Configuration.Model.Info;
using System.Collections.Generic;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// As in IGroupEnum, ProtectionLevel.None means WCF does not demand signing or encryption for
    /// these messages.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IInternalNumberEnum
    {
        /// <summary>
        /// Ping declares no FaultContract; every other operation in this contract names TException
        /// as its fault detail.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Int32 GetCurrentUserID();

        /// <summary>
        /// The Int32 result and the out UserName both travel back in the same reply message.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Int32 GetCurrentUserName(out String UserName);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Boolean HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void Clear(Guid RowId);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// The entry is passed by ref, so the state the server leaves in it after the update
        /// replaces the caller's copy when the call returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void updateEntry(ref TInternalNumberEnum.TInternalNumberEntry tEntry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void updateEnum(ref TInternalNumberEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void reloadEnum(ref TInternalNumberEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TValueList[] getValueLists(UInt32 ValueLists);

        /// <summary>
        /// Taking the new entry by ref lets the server return the stored entry, including values it
        /// filled in, in the caller's variable. Deletion, by contrast, needs only the Int32 ID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void addInternalNumberEntry(ref TInternalNumberEnum.TInternalNumberEntry tEntry);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void deleteInternalNumberEntry(Int32 InternalNumberID);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumberEnum getEnumByID(Int32 InternalNumberID);

        /// <summary>
        /// The lookups that take orderByList accept the TOrderBy array that getOrderByList returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumberEnum getEnumByNumber(string Number, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumberEnum getEnum(TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumberEnum getEnumByUserID(Int32 UserID, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumberEnum getEnumByGroupID(Int32 GroupID, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TValidPortBundleEnum GetValidPortBundlesForPublicNumber(string number);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Boolean CheckInternalNumber(String InternalNumber);

        /// <summary>
        /// The number goes in and comes back as a String, not as an integer.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        String GetNextInternalNumber(String InternalNumber);

        /// <summary>
        /// The reply is typed only as an ICollection of InternalCollisionInfo, so callers should
        /// rely on it being enumerable rather than on any concrete collection type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        ICollection<InternalCollisionInfo> GetCollisionInfosForInternalNumber(string internalNumber);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        List<RestrictedInternalNumberUsageViewEntry> GetRestrictedInternalNumberUsageView();
    }
}
