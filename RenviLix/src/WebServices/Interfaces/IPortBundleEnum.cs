/*
 * Declares the WCF service contract for port bundles. Bundles are read as TPortBundleEnum sets by
 * ID, location, name, type or all, then edited and saved. The contract also covers data tied to a
 * bundle: routed numbers, provider and number format profiles, static pre-shared keys, trunk and
 * bot link infos, and an AudioCodes Live platform configuration. It opens with the same eight
 * session and version operations as the role, public number, port manager and reporting contracts.
 * Every operation except Ping declares TException as its fault type.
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
using RenviLix.Transport.PortBundle;
using SWConfigDataLib.Info;
using IpPbx.Configuration.Model.Entities;

namespace RenviLix.WebServices.Interfaces
{
  /// <summary>
  /// The contract-wide ProtectionLevel.None means messages need no signing or encryption by
  /// default. GetStaticPSK and SetStaticPSK raise this level on their own.
  /// </summary>
  [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
  public interface IPortBundleEnum
  {
    /// <summary>
    /// Ping declares no fault contract, so a server error here does not reach the client as a typed
    /// FaultException&lt;TException&gt;.
    /// </summary>
    [OperationContract]
    void Ping();


    [OperationContract]
    [FaultContract(typeof(TException))]
    String[] GetSupportedClientVersions();
    [OperationContract]
    [FaultContract(typeof(TException))]
    int GetCurrentUserID();
    /// <summary>
    /// The int result and the out name both come back to the caller in the same reply message.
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
    String[] GetPossibleIpPbxUserNames();
    [OperationContract]
    [FaultContract(typeof(TException))]
    TimeSpan GetServerRequestTimeOut();
    [OperationContract]
    [FaultContract(typeof(TException))]
    void Clear(Guid RowId);
    /// <summary>
    /// Returns TOrderBy entries of the same type that getEnumByLocationID, getEnumByName,
    /// getEnumByType and getEnumAll take as their sort list.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TOrderBy[] getOrderByList();

    /// <summary>
    /// The entry is passed by ref. WCF sends it in the request and returns the server's copy in the
    /// reply, and that copy replaces the caller's variable rather than the original object being
    /// changed in place.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEntry(ref TPortBundleEnum.TPortBundleEntry entry, bool validateAndSave);
    /// <summary>
    /// updateEnum and reloadEnum use the same ref round trip, but for a whole enum instead of one
    /// entry.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void updateEnum(ref TPortBundleEnum tEnum);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void reloadEnum(ref TPortBundleEnum tEnum);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TValueList[] getValueLists(UInt32 ValueLists);

    /// <summary>
    /// Takes the PortBundleType enum from IpPbx.Configuration.Model.Info, the same type that
    /// getEnumByType and GetProviderProfileInfos take.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum.TPortBundleEntry GetNewBundleEntryWithDefaults(IpPbx.Configuration.Model.Info.PortBundleType portBundleType);

    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum getEnumByID(Int32 PortBundleID);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum GetEnumByIdEx(Int32 portBundleId, bool forUpdate);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum getEnumByLocationID(Int32 LocationID, RenviLix.Transport.TOrderBy[] orderByList);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum getEnumByName(String name, RenviLix.Transport.TOrderBy[] orderByList);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum getEnumByType(IpPbx.Configuration.Model.Info.PortBundleType portBundleType, RenviLix.Transport.TOrderBy[] orderByList);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TPortBundleEnum getEnumAll(RenviLix.Transport.TOrderBy[] orderByList);
    /// <summary>
    /// Routed numbers are added as whole entries but deleted by int ID.
    /// GetRoutedNumberIDsWithDescriptionLike yields IDs in the int[] shape that DeleteRoutedNumbers
    /// takes.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void AddRoutedNumbers(TRoutedNumberEnum.TRoutedNumberEntry[] tEntries);
    [OperationContract]
    [FaultContract(typeof(TException))]
    void DeleteRoutedNumbers(int[] RoutedNumberIDs);
    [OperationContract]
    [FaultContract(typeof(TException))]
    int[] GetRoutedNumberIDsWithDescriptionLike(String Description);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TRoutedNumberEnum GetRoutedNumbers(TPortBundleEnum.TPortBundleEntry tEntry);
    /// <summary>
    /// Takes the same bundle entry type and TRoutedNumberEnum that GetRoutedNumbers takes and
    /// returns.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void SetRoutedNumbers(TPortBundleEnum.TPortBundleEntry tEntry, TRoutedNumberEnum tEntries);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TProviderProfileEnum GetAllProviderProfiles();
    /// <summary>
    /// The bundle type is nullable, so a caller may send null instead of a type.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    List<IpPbx.Configuration.Model.Info.ProviderProfileInfo> GetProviderProfileInfos(IpPbx.Configuration.Model.Info.PortBundleType? portBundleType);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TProviderProfileEnum GetProviderProfileByID(String providerID);
    /// <summary>
    /// Takes the bundle type as a plain int, not as the PortBundleType enum used by
    /// GetProviderProfileInfos.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    TProviderProfileEnum GetProviderProfileByPortBundleType(int Type);
    [OperationContract]
    [FaultContract(typeof(TException))]
    TNumberProfileEnum GetAllNumberFormatProfiles();
    [OperationContract]
    [FaultContract(typeof(TException))]
    TNumberProfileEnum GetNumberFormatProfileByID(String providerID);
    /// <summary>
    /// The key is carried as raw bytes, so this operation raises the contract's ProtectionLevel.None
    /// to EncryptAndSign.
    /// </summary>
    [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    [FaultContract(typeof(TException))]
    byte[] GetStaticPSK(Int32 PortID);
    /// <summary>
    /// The key travels in the request here, so this operation is also raised to EncryptAndSign.
    /// </summary>
    [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
    [FaultContract(typeof(TException))]
    void SetStaticPSK(Int32 PortID, byte[] PSK);
    /// <summary>
    /// Sends only the port ID and keeps the contract's None level.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    bool DeleteStaticPSK(Int32 PortID);

    /// <summary>
    /// The ICollection return type is serialized as a collection, and the client proxy settles the
    /// concrete type it receives.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    ICollection<IpPbx.Configuration.Model.Info.TrunkInfo> GetAllTrunkInfos();

    /// <summary>
    /// Returns void, so the client learns the outcome only from normal completion or a TException
    /// fault.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    void VerifyCanCreateVoiceChannels(Int32 amount);	
    
    [OperationContract]
    [FaultContract(typeof(TException))]
    List<BotLinkInfo> GetBotLinkInfos();

    /// <summary>
    /// Looks up one BotLinkInfo by routingEntryId; GetBotLinkInfos returns the full list.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    BotLinkInfo GetBotLinkInfoById(int routingEntryId);

    [OperationContract]
    [FaultContract(typeof(TException))]
    bool ReprovisionTeamsTrunkInAudioCodes();

    [OperationContract]
    [FaultContract(typeof(TException))]
    IpPbx.Configuration.Model.Info.ProvisioningTaskDto GetProvisioningInfoTeamsTrunk();

    /// <summary>
    /// Put, Get and Delete handle the same AudioCodesLivePlatformConfiguration type. Put and Delete
    /// report a bool, and Get returns the object itself.
    /// </summary>
    [OperationContract]
    [FaultContract(typeof(TException))]
    bool PutAudioCodesLivePlatformConfiguration(AudioCodesLivePlatformConfiguration config);

    [OperationContract]
    [FaultContract(typeof(TException))]
    AudioCodesLivePlatformConfiguration GetAudioCodesLivePlatformConfiguration();

    [OperationContract]
    [FaultContract(typeof(TException))]
    bool DeleteAudioCodesLivePlatformConfiguration();
}

}
