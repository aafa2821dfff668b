/*
 * Declares the WCF contract for roles. It holds the shared session and version operations, then
 * the editable enum pattern of Clear, order list, entry and enum update, and reload. Lookups
 * return a TRoleEnum by ID, or through a call that takes only a sort order. It is the only
 * contract in this folder that sets EncryptAndSign at contract level.
 */
using System;
using System.ServiceModel;
using System.Net.Mail;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.EntitiesConcreteClass;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.MediaEventLib;
using SWConfigDataSharedLib.Enums;
using SWConfigDataLib.Security;
using RenviLix.Transport;
using RenviLix.Transport.Security;

namespace RenviLix.WebServices.Interfaces
{
  /// <summary>
  /// The contract-level EncryptAndSign covers every operation here, Ping included, so the binding
  /// must support message signing and encryption.
  /// </summary>
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
  public interface IRoleEnum
  {
    [OperationContract]
    void Ping();


    [OperationContract]
    [FaultContract(typeof(TException))]
    String[] GetSupportedClientVersions();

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
    String[] GetPossibleIpPbxUserNames();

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
    /// tEntry is passed by ref, so the server's copy comes back in the reply and replaces the
    /// caller's variable.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEntry(ref TRoleEnum.TRoleEntry tEntry, bool validateAndSave);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEnum(ref TRoleEnum tEnum);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void reloadEnum(ref TRoleEnum tEnum);

    [OperationContract]
    [FaultContract(typeof(TException))]
    TRoleEnum getEnumByID(Int32 RoleID);
    /// <summary>
    /// The only lookup here that takes a TOrderBy list, of the type that getOrderByList returns.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TRoleEnum getEnum(RenviLix.Transport.TOrderBy[] orderByList);
  }
}
