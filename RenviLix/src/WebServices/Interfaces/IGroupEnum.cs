/*
 * Declares the WCF service contract through which clients read and change groups. The first block
 * of operations, from Ping through getValueLists, matches the one in IInternalNumberEnum: a
 * liveness check, version checks, the current user and roles, the request timeout, sort options
 * and value lists. After that come group queries filtered by name, internal name, ID or the
 * everyone flag, and additions by ID or name. It also covers signal relations, call-delivery
 * flags, memberships and the public and internal number views. Whole enums and single entries
 * travel as TGroupEnum and TGroupEnum.TGroupEntry.
 */
using System;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using System.ServiceModel;
using RenviLix.Transport;
using RenviLix.Transport.Groups;
using IpPbx.Configuration.Model.Info;
using System.Collections.Generic;
using IpPbx.Configuration.Model.Entities;
using Membership = IpPbx.Configuration.Controller.Model.Membership;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// ProtectionLevel.None tells WCF not to require signing or encryption for the messages of this
    /// contract.
    /// </summary>
    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IGroupEnum
    {
        /// <summary>
        /// Ping is the only operation here without a FaultContract, so a server error in it does
        /// not reach the client as a typed TException fault.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Every operation from here on declares TException as its fault detail, so a client can
        /// catch FaultException&lt;TException&gt; and read the server's error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Int32 GetCurrentUserID();

        /// <summary>
        /// The name comes back through the out parameter, which WCF carries in the reply next to
        /// the Int32 return value.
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

        /// <summary>
        /// The returned TOrderBy array has the same type as the orderByList argument that the
        /// filter queries below accept.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// With ref, WCF sends tEntry to the server and writes the server's changed copy back into
        /// the caller's variable on reply; updateEnum and reloadEnum below replace the caller's
        /// TGroupEnum the same way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void updateEntry(ref TGroupEnum.TGroupEntry tEntry, bool validateAndSave);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void updateEnum(ref TGroupEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void reloadEnum(ref TGroupEnum tEnum);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TValueList[] getValueLists(UInt32 ValueLists);

        /// <summary>
        /// Both add operations return the resulting group entry as a value instead of filling a ref
        /// argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum.TGroupEntry addGroupByGroupID(Guid DataRowID, Int32 GroupID);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum.TGroupEntry addGroupByGroupName(Guid DataRowID, string GroupName);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TSignalRelationEnum GetSignalRelations(TGroupEnum.TGroupEntry tEntry);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void SetSignalRelations(TGroupEnum.TGroupEntry tEntry, TSignalRelationEnum tEntries);

        /// <summary>
        /// The Guid-based queries take a row Guid, firstRow and maxRows, while ExecuteNameFilter
        /// and getEnumByGroupIDFilterEx take none of these and add a forUpdate flag instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum getEnumByNameFilter(Guid aRowId, Int32 firstRow, Int32 maxRows, string szFilter, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum ExecuteNameFilter(string szFilter, bool forUpdate);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum getEnumByInternalNameFilter(Guid aRowId, Int32 firstRow, Int32 maxRows, string szFilter, TOrderBy[] orderByList);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum getEnumByGroupIDFilter(Guid aRowId, Int32 firstRow, Int32 maxRows, Int32 GroupID);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum getEnumByGroupIDFilterEx(Int32 GroupID, bool forUpdate);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TGroupEnum getEnumIsEveryoneGroups(Guid aRowId, Int32 firstRow, Int32 maxRows, Boolean IsEveryoneGroup);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Boolean IsGroupId(Int32 groupId);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Boolean SetGroupCallDeliveryDisabledFlag(Int32 groupId, Int32 userId, bool value);
        
        /// <summary>
        /// The nullable Int32 lets a caller pass null for groupId; the contract itself sets no
        /// meaning for null.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        void ResetGroupCallDeliveryDisabledFlag(Int32? groupId);

        /// <summary>
        /// Membership here resolves, through the alias at the top of the file, to
        /// IpPbx.Configuration.Controller.Model.Membership.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        List<Membership> GetMembershipList(Int32 groupId);

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TPublicNumbersWithOwnersViewEnum GetPublicNumberWithOwnerView();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        TInternalNumbersWithOwnersViewEnum GetInternalNumberWithOwnerView();

        [OperationContract]
        [FaultContract(typeof(SWConfigDataSharedLib.Exceptions.TException))]
        Int32 GetLocalSiteID();
    }
}
