/*
 * Declares the WCF contract for ports. It lists ports by bundle type and host or by port ID, reads
 * provider profiles, writes a gateway board configuration, and keeps named per-port parameters.
 * Each parameter is addressed by port ID plus name, with separate string and int getters and
 * setters, an existence check and a delete. It opens with the same session and version operations
 * as the sibling contracts, and GetPortLoginID is its only operation with a raised protection
 * level.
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
using RenviLix.Transport.PortManager;
using RenviLix.Transport.IspLocation;
using SWConfigDataLib.Info;

namespace RenviLix.WebServices.Interfaces
{
  /// <summary>
  /// ProtectionLevel.None applies to every operation here except GetPortLoginID.
  /// </summary>
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
  public interface IPortManagerFacade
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
    TValueList[] getValueLists(UInt32 ValueLists);
    /// <summary>
    /// The bundle type travels as an Int16 here, not as the PortBundleType enum taken by the port
    /// bundle contract.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortEnum GetPortEnum(Int16 PortBundleType, String Host );
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortEnum GetPortsByPortID(Int32 PortID);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TProviderProfileEnum GetAllProviderProfiles();
    [OperationContract]
    [FaultContract(typeof(TException))]
    TProviderProfileEnum GetProviderProfileByID(String providerID);

    [OperationContract]
    [FaultContract(typeof(TException))]
    void WriteBoardConfiguation(String GatewayHostName, TGatewayBoardConfig BoardConfig);

    [OperationContract]
    [FaultContract(typeof(TException))]
    String GetPortParameterStringValue(Int32 iPortID, String strParameterName);
    [OperationContract]
    [FaultContract(typeof(TException))]
    Int32 GetPortParameterIntValue(Int32 iPortID, String strParameterName);
    /// <summary>
    /// Each setter takes a default value alongside the new value, typed to match: int for this one
    /// and String for the string setter.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetPortParameterIntValue(Int32 iPortID, String strParameterName, Int32 iValue, Int32 iDefaultValue);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetPortParameterStringValue(Int32 iPortID, String strParameterName, String strValue, String strDefaultValue);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void PortParameterDelete(Int32 iPortID, String strParameterName);
    /// <summary>
    /// The getters return plain values with no found flag, so this check is the contract's way to
    /// learn whether a name is set.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    bool PortParameterExists(Int32 iPortID, String strParameterName);


    /// <summary>
    /// The login ID is sent with EncryptAndSign, although the contract default is None.
    /// </summary>
    [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    [FaultContract(typeof(TException))]
    System.Guid GetPortLoginID(Int32 PortID);

  }

}
