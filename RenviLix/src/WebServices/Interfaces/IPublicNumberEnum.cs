/*
 * Declares the WCF contract for public numbers. After the shared session and version operations,
 * it offers the editable enum pattern of Clear, order list, update and reload, plus adding,
 * deleting and looking up entries. Lookups return a TPublicNumberEnum by entry ID, by internal
 * number ID, by number text with a sort order, or by a list of numbers. Deletion works either by
 * one entry ID or by a collection of number strings.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Mail;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.EntitiesConcreteClass;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.MediaEventLib;
using SWConfigDataSharedLib.Enums;
using SWConfigDataLib.Security;
using RenviLix.Transport;
using RenviLix.Transport.PublicNumbers;

namespace RenviLix.WebServices.Interfaces
{
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
  public interface IPublicNumberEnum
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
    /// updateEntry, updateEnum and reloadEnum pass their argument by ref. The reply carries back
    /// the server's version, which replaces the caller's variable.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEntry(ref TPublicNumberEnum.TPublicNumberEntry entry, bool validateAndSave);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEnum(ref TPublicNumberEnum tEnum);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void reloadEnum(ref TPublicNumberEnum tEnum);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TValueList[] getValueLists(UInt32 ValueLists);


    /// <summary>
    /// Also passes the entry by ref, so any values the server sets on it come back to the caller.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void addPublicNumberEntry(ref TPublicNumberEnum.TPublicNumberEntry tEntry);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void deletePublicNumberEntry(int PublicNumberID);
    /// <summary>
    /// Unlike deletePublicNumberEntry, which takes one int ID, this takes the numbers themselves as
    /// strings.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void DeletePublicNumbers(ICollection<string> publicNumbers);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPublicNumberEnum getEnumByID(Int32 PublicNumberID);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPublicNumberEnum getEnumByInternalNumberID(Int32 InternalNumberID);
    /// <summary>
    /// Only this lookup takes a TOrderBy list; getEnumByNumberList takes an array of numbers with
    /// no sort order.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPublicNumberEnum getEnumByNumber(String Number, RenviLix.Transport.TOrderBy[] orderByList);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPublicNumberEnum getEnumByNumberList(String[] Numbers);
  }

}
