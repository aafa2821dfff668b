/*
 * Declares the WCF service contract for administrative operations: users, groups, trunks, number
 * ranges, routing, licensing and activation, certificates, change logs, federation, storage and
 * mail settings, web extensions and more. The contract sets ProtectionLevel.None as the default,
 * and individual operations raise it to EncryptAndSign, mostly those carrying passwords,
 * certificates or credentials. No operation sets IsOneWay, so each call is request/reply and the
 * caller waits for the service method to return or fail. Every operation except Ping and the three
 * technical-contact operations declares TException as a typed fault. Many results come back
 * through an int return plus out or ref parameters, all packed into the single reply message.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;
using Export.Database.Model;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using IpPbx.Configuration.Controller.Info;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbxSrvRCW;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.Transport.Admin;
using TConnectedSiteEnum = RenviLix.Transport.IppbxServer.TConnectedSiteEnum;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;


namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// IAdminFacade defines the contract of the web service to be used in an admin context.
    /// Every method can throw an exception of type TException.
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IAdminFacade
    {
        /// <summary>
        /// Declares no fault contract, so a failure reaches the client as an untyped FaultException
        /// or a communication exception, not as FaultException&lt;TException&gt;. Because the call
        /// is two-way, a normal return confirms a full round trip to the service.
        /// </summary>
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        /// <summary>
        /// Returns the id as a plain int. GetCurrentUserName below returns an int together with the
        /// name, and the two arrive in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// UserName is an out parameter, so it is absent from the request and filled only from the
        /// reply. The int return is a separate value carried in the same message.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        /// <summary>
        /// Has no return value and no out parameters, so the caller learns of any outcome other
        /// than normal completion only through a TException fault or a communication error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        /// <summary>
        /// DataContractSerializer writes enum values by member name. A BuildInRoles value that is
        /// neither a named member nor, for a flags enum, a combination of named members cannot be
        /// serialized, and the call fails before reaching the service.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        /// <summary>
        /// A TimeSpan is serialized as an xsd:duration. For example, 90 seconds travels as PT1M30S
        /// and is rebuilt as the same TimeSpan on the client.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        /// <summary>
        /// DataContractSerializer writes the DateTimeKind of the value into the XML. A Local value
        /// carries the server's UTC offset, so the client may see it converted to its own local
        /// time instead of the server's wall-clock reading.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        DateTime GetServerDateTimeNow();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid GetUniqueServerID();

        /// <summary>
        /// Takes an explicit user id. GetCurrentUserRoles further down takes no id and reports its
        /// roles through a collection plus out flags instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        UserApiRoles GetRoles(int userId);

        /// <summary>
        /// Returns the view and fills aSmallUserDevices through an out parameter. The device array
        /// exists only in the reply message.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserAdminView1Enum GetUserAdminView1(
            int UserID,
            int GroupID,
            bool ShowUserFileSize,
            out TUserDeviceSmall[] aSmallUserDevices);

        /// <summary>
        /// Has the same shape as GetUserAdminView1 with one extra LocationID argument before
        /// ShowUserFileSize. Both return TUserAdminView1Enum.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserAdminView1Enum GetUserAdminView2(
            int UserID,
            int GroupID,
            int LocationID,
            bool ShowUserFileSize,
            out TUserDeviceSmall[] aSmallUserDevices);

        /// <summary>
        /// Takes the user id explicitly. Compare GetActiveUserDevices, whose user id is nullable.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserDevice[] GetCurrentUserDevices(
            int    iUserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetUserIdByLogin(string login);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TGroupAdminView1Enum GetGroupAdminView1(int GroupID);

        /// <summary>
        /// Only the elements travel. The client rebuilds the ICollection&lt;int&gt; with whatever
        /// collection type its proxy was generated for, so the service's concrete collection type
        /// is not preserved.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<int> GetGroupMembers(int groupId);


        [OperationContract]
        [FaultContract(typeof(TException))]
        TTrunkGroupAdminView1Enum GetTrunkGroupAdminView1(int PortBundleID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TTrunkAdminView1Enum GetTrunkAdminView1(int PortID);

        /// <summary>
        /// Selects the trunk by a public number string instead of the PortID that
        /// GetTrunkAdminView1 takes. Both return TTrunkAdminView1Enum.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TTrunkAdminView1Enum GetTrunkAdminView1ByMatchingPublicNumber(string PublicNumber);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationViewEnum GetSignalRelationView(int UserID, int GroupID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TNumberRangeAdminViewEnum GetPortNumberRangesAdminView1(int PortID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TNumberMappingAdminViewEnum GetNumberMappingsAdminView1();

        /// <summary>
        /// The first of three ways to list dependent public numbers: by port id here, by number
        /// range id in the next operation, and by a range described field by field in the one
        /// after.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetDependantPublicNumbersByPort(
            int PortID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetDirectlyDependantPublicNumbersByPortRange(
            int PortNumberRangeID);

        /// <summary>
        /// Every part of the range except its type travels as a string, so leading zeros survive.
        /// For example, an area code "030" stays "030", where an int would arrive as 30.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetDependantPublicNumbersByPortRange(
            int PortNumberRangeType, 
            string CountryCode, 
            string AreaCode, 
            string HeadNumber, 
            string TailNumberStart, 
            string TailNumberEnd, 
            string Realm);

        /// <summary>
        /// Takes a whole TNumberRangeAdminViewEnum, the same type GetPortNumberRangesAdminView1
        /// returns, so a range list read from the service can be passed straight back here.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int[] GetAbandonedPublicNumbersByNumberRangeList(
            TNumberRangeAdminViewEnum NumberRanges);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TRoutingTableAdminView1Enum GetRoutingTableAdminView1();

        /// <summary>
        /// Returns the same TRoutingTableAdminView1Enum as GetRoutingTableAdminView1 and adds a
        /// second table through the out parameter, both in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TRoutingTableAdminView1Enum GetRoutingTableAdminView2(
            out TAutomaticRoutingTableAdminViewEnum tAutomaticRoutingTableEnum);

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<PublicNumberProvisioningViewEntry> GetPublicNumberProvisioningList();

        /// <summary>
        /// Takes a status object and replies with a full PublicNumberProvisioningViewEntry, the
        /// entry type that GetPublicNumberProvisioningList returns in bulk.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        PublicNumberProvisioningViewEntry PutPublicNumberProvisioningStatus(PublicNumberProvisioningStatus status);

        /// <summary>
        /// Provisioning tasks are addressed by int id, the same id RemoveProvisioningTask takes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ProvisioningTaskDto GetProvisioningTask(int id);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveProvisioningTask(int id);

        /// <summary>
        /// The volume comes back only through iVolume. The int return is a separate value in the
        /// same reply and does not hold the volume.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetHoldMusicVolume(
            out int iVolume);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int CheckCDRFilePath(
            string sPath);

        /// <summary>
        /// Takes the volume as input. The value read through GetHoldMusicVolume's out parameter can
        /// be passed back here as iVolume.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int AdjustHoldMusicVolume(
            int  iVolume,
            bool bCommit);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int ForceLogoffUser(
            int UserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        int ForceLogoffTrunk(int TrunkID);

        /// <summary>
        /// iResult is ref, so the caller's current value is sent with the request and then replaced
        /// by the value in the reply, alongside the int return.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int CheckLinkAddress(
            string LinkRemoteAddress, 
            ref int iResult);

        /// <summary>
        /// Both strings are ref. The caller's values go to the service, and whatever the reply
        /// holds replaces them on the client, including null.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int HasMailbox(
            string Name, 
            ref string DisplayName, 
            ref string MailBoxID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TActiveCallEnum GetAllActiveCalls();

        /// <summary>
        /// CallID is a uint, so ids range from 0 to 4294967295 and a negative id cannot be
        /// expressed on this contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int CancelCall(
            uint CallID);

        /// <summary>
        /// Reads two flags through out parameters. EnableCallsLogins takes a pair of bools with the
        /// same shape, so a client can read both, change one and write both back.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int CallsLoginsEnabled(
            out bool bCallsEnabled, 
            out bool bLoginsAllowed);

        /// <summary>
        /// Both flags are required on every call, so changing one still means sending a value for
        /// the other.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int EnableCallsLogins(
            bool bEnableCalls, 
            bool bEnableLogins);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SendReloadNotifyToServices();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetProductInfo(
            out TIpPbxProductInformation3 ProductInformation);

        /// <summary>
        /// The state is an int here, and SetPhoneControllerState takes an int of the same kind.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetPhoneControllerState();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetPhoneControllerState(
            int State);

        /// <summary>
        /// The operation and parameter names are spelled as they stand, and the contract exposes
        /// them that way because the operation name comes from the method name. avaiable is ref, so
        /// its initial value is also sent to the service.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int FirmwareUpdateAvaiable(
            ref bool avaiable);
        
        /// <summary>
        /// The error text arrives through the out parameter, separately from the int return, in the
        /// same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int TestCDRDBConnection(
            string ConnectionString, 
            out string ErrorMessage);


        /// <summary>
        /// userId is nullable. null is a valid request value and travels as a nil element, not as
        /// 0.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UserDeviceInfo> GetActiveUserDevices(int? userId);


        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<TrunkDeviceInfo> GetActiveTrunkDevices();


        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetStandByStates(
            out TSClKeepAliveStates states);

        /// <summary>
        /// eType is a ushort, so the type code ranges from 0 to 65535. All three outs and the int
        /// return arrive together in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetServerStateAndType(
            out bool bIsActive, 
            out ushort eType, 
            out bool bConnected);

        /// <summary>
        /// Takes a single bool. GetServerStateAndType reads the corresponding bIsActive flag
        /// together with the type and connection flags.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int SetServerState(
            bool bActive);


        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetPbxServiceIpAddress();

        /// <summary>
        /// names is ref: the array is sent, and the client's variable is then reassigned to a new
        /// array deserialized from the reply, not updated in place.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SID2AccountName(
            ref string[] names);

        /// <summary>
        /// Uses the same ref-array exchange as SID2AccountName, with the roles of input and output
        /// values reversed.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void AccountName2SID(
            ref string[] names);


        [OperationContract]
        [FaultContract(typeof(TException))]
        RecordingCodecType[] GetRecordingCodecs();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TOperatingSystem GetOperatingSystem();

        /// <summary>
        /// All seven values are out parameters, so the request carries no arguments. The six sizes
        /// are Int64, which holds values up to about 9.2 × 10^18 in the unit the names give.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetDatabaseUsageInformations(
            out Int64 UsedSpaceKB,
            out Int64 MaxSizeKB,
            out Int64 TotalUserFileSizeKB,
            out Int64 TotalSystemFileSizeKB,
            out Int64 TotalUserFileUncompressedSizeKB,
            out Int64 TotalSystemUncompressedFileSizeKB,
            out string Product);


        [OperationContract]
        [FaultContract(typeof(TException))]
        Int32 GetNumberOfConferenceRooms();

        /// <summary>
        /// Both the number and the location id go into the request, and the result is a single
        /// string in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string MakeNumberCanonical(
            string Number, 
            int LocationID);


        /// <summary>
        /// Returns an int and the license list through an out array. The array exists only in the
        /// reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetAllLicenseInfos(
            out TSCl4LicenseInfo[] LicenseInfos);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetLicenseParameter(
            uint LicenseId, 
            out TSCl4LicenseInfo LicenseInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int SCL4License_GetCustomerInformation(
            out TSCl4LicenseCustomer Customer);

        /// <summary>
        /// LicenseIds and Results are both uint arrays. The request buffer comes back as a string
        /// through szPKRBuffer in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int ISCL4License_GenerateLicenseRequest(
            uint[] LicenseIds,
            TSCl4LicenseCustomer Customer,
            bool bSentViaMail,
            bool bCopyToSender,
            out string szPKRBuffer,
            out uint[] Results);

        /// <summary>
        /// KeyBuffer is a byte array, which DataContractSerializer writes as base64. For example, a
        /// 3-byte buffer travels as 4 characters.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int DecodeLicenses(
            byte[] KeyBuffer, 
            out TSCl4LicenseInfo[] Licenses);

        /// <summary>
        /// Takes the same KeyBuffer as DecodeLicenses and additionally returns a uint[] Results
        /// next to the decoded license array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int AddLicenses(
            byte[] KeyBuffer, 
            out TSCl4LicenseInfo[] Licenses, 
            out uint[] Results);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int RemoveLicense(
            uint LicenseId);

        /// <summary>
        /// Returns four uint values through out parameters beside the int return, all in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetTotalLicenses(
            out uint EffectiveTotalUsers,
            out uint EffectiveTotalChannels,
            out uint UserResult, 
            out uint ChannelResult);

        /// <summary>
        /// Begins a family of four separately named summary operations that differ only in the type
        /// of their out parameter. WCF requires each operation name in a contract to be unique.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetTotalLicenseSummary(
            out TSCl9TotalLicenseSummary TotalLicenseSummary);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetTotalLicenseSummary14(
            out TSCl14TotalLicenseSummary TotalLicenseSummary);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetTotalLicenseSummary15(
            out TSCl15TotalLicenseSummary TotalLicenseSummary);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetTotalLicenseSummary16(
            out TSCl16TotalLicenseSummary TotalLicenseSummary);


        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetRequiredUpdateLicenses(
            out TSCl4LicenseInfo[] ReqLicenses);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetEnabledFeaturesList(
            out TSClEnabledFeature[] EnabledFeatures);

        /// <summary>
        /// The answer comes through bResult. The int return is a separate value in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int IsFeatureInstalled(
            Guid FeatureGUID, 
            out bool bResult);


        [OperationContract]
        [FaultContract(typeof(TException))]
        int ISCl10License_GetCustomerInformation(
            out TSCl6LicenseCustomer Customer);

        /// <summary>
        /// UInt32 and uint are the same type, so this request differs on the wire from
        /// ISCL4License_GenerateLicenseRequest only in its TSCl6LicenseCustomer argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int ISCL10License_GenerateLicenseRequest(
            UInt32[] LicenseIds, 
            TSCl6LicenseCustomer Customer, 
            bool bSentViaMail, 
            bool bCopyToSender, 
            out string szPKRBuffer, 
            out UInt32[] Results);


        /// <summary>
        /// DateTime is not nullable, so the reply carries a date in every successful call and "no
        /// date" cannot arrive as null.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetNextExpirationDate(
            out DateTime ExpirationDate);

        /// <summary>
        /// Returns the serial number and a uint license result through outs.
        /// GetServerSerialNumberFromLicenseManager below returns a string directly.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetServerSerialNumber(
            out String SerialNumber, 
            out UInt32 LicenseResult);

        [OperationContract]
        [FaultContract(typeof(TException))]
        String GetServerSerialNumberFromLicenseManager();


        /// <summary>
        /// InitLicensing and ResetLicensing take and return nothing, so their outcome is visible to
        /// the caller only as normal completion or a fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void InitLicensing();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ResetLicensing();


        /// <summary>
        /// Takes a user id and an int signal type. GetSignalSenders below has the identical
        /// signature.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserID[] GetSignalDestinations(
            int UserID, 
            int signalType);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserID[] GetSignalSenders(
            int UserID, 
            int signalType);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationEnum GetAllSignalRelations();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationsAggregatedTypeEnum GetAllSignalRelationsWitAggregatedType();

        /// <summary>
        /// Filters by a user id and a bBothDirections flag. GetGroupSignalRelations below has the
        /// same shape for groups.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationEnum GetUsersSignalRelations(
            int  UserID, 
            bool bBothDirections);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationEnum GetGroupSignalRelations(
            int GroupID, 
            bool bBothDirections);

        /// <summary>
        /// The entry returned is a new object deserialized from the reply, not the newEntry
        /// instance passed in, so a client holding newEntry must use the return value to see values
        /// the service filled in.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TSignalRelationEnum.TSignalRelationEntry AddSignalRelation(
            TSignalRelationEnum.TSignalRelationEntry newEntry);

        /// <summary>
        /// Takes only the relation's int id and reports the outcome as a bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteSignalRelation(
            int SignalRelationID);


        /// <summary>
        /// The operation name comes from the method name, so clients see it with its lowercase
        /// first letter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TSIDNTAccountEnum getNTAllAccountNames();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsPublicNumberConfiguredOnTrunk(string PublicNumber);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool CheckPublicNumberForOverlappedDialingIntegrity(string PublicNumber);

        /// <summary>
        /// Reports the owner through four out parameters: two bools, an id and a name. All of them
        /// arrive together in the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetPublicNumberOwner(
            string PublicNumber, 
            out bool userFound, 
            out bool groupFound, 
            out int FoundEntryID, 
            out string FoundName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int DeleteFromFreeNumbersList(string publicNumber);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetFreePublicNumberFromRange(int rangeId);

        /// <summary>
        /// Takes a collection of range ids to exclude. GetAbandonedPublicNumbersByNumberRangeList
        /// above takes a full range list instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<string> GetAbandonedPublicNumbers(ICollection<int> excludeRanges);

        /// <summary>
        /// Takes a range id and a reset flag and returns nothing, so its effect is not visible in
        /// the reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void FindAndPersistFreeNumbers(int portNumberRangeId, bool reset);

        /// <summary>
        /// IsPinUnused takes only the PIN. IsUserPinUnused below also takes a user id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsPinUnused(string lanPhonePin);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsUserPinUnused(int userId, string lanPhonePin);

        /// <summary>
        /// PinLength is a byte, so the requested length ranges from 0 to 255. A larger value cannot
        /// even be sent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetUnusedPin(byte PinLength);


        /// <summary>
        /// Returns an int for the new entry. modifyEditablePhoneBookEntry and
        /// deleteEditablePhoneBookEntry take an int EntryID of the same kind.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int addEditablePhoneBookEntry(
            string Name, 
            string Number, 
            string SearchNumber, 
            string Description, 
            bool Hide);

        /// <summary>
        /// Takes EntryID plus all five fields that addEditablePhoneBookEntry takes, so every change
        /// resends the whole entry and there is no way to update a single field.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void modifyEditablePhoneBookEntry(
            int EntryID, 
            string Name, 
            string Number, 
            string SearchNumber, 
            string Description, 
            bool Hide);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void deleteEditablePhoneBookEntry(
            int EntryID);



        [OperationContract]
        [FaultContract(typeof(TException))]
        TPhoneControllerEnum GetPhoneControllerConfiguration(int PhoneControllerID);

        /// <summary>
        /// Returns an int for the new configuration. The modify, delete and address-range
        /// operations that follow take a PhoneControllerID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int AddPhoneControllerConfiguration(
            int Period, 
            int RescanInterval, 
            DateTime StartTime);

        /// <summary>
        /// Takes the id plus all three values that AddPhoneControllerConfiguration takes, so the
        /// whole configuration is resent on each change.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ModifyPhoneControllerConfiguration(
            int PhoneControllerID, 
            int Period, 
            int RescanInterval, 
            DateTime StartTime);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeletePhoneControllerConfiguration(
            int PhoneControllerID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeletePhoneControllerAddressRange(
            int PhoneControllerID, 
            int AddressRangeId);

        /// <summary>
        /// Takes the owning PhoneControllerID plus the range fields, including its own int Id.
        /// ModifyPhoneControllerAddressRange adds a separate phoneControllerAddressRangeID before
        /// the same fields.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void AddPhoneControllerAddressRange(
            int PhoneControllerID, 
            string BeginAddress, 
            string EndAddress, 
            string FallBackPhoneMgr, 
            int Id, 
            string PhoneMgr);

        /// <summary>
        /// Takes only the controller id. DeletePhoneControllerAddressRange above also names a
        /// single range through AddressRangeId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeletePhoneControllerAddressRanges(int PhoneControllerID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ModifyPhoneControllerAddressRange(
            int phoneControllerAddressRangeID, 
            int phoneControllerID, 
            string beginAddress, 
            string endAddress, 
            string fallBackPhoneMgr, 
            int id, 
            string phoneMgr);



        [OperationContract]
        [FaultContract(typeof(TException))]
        TAdminProfileEnum GetAdminProfilesView();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TAdminUserEnum GetAdminUsersView();

        /// <summary>
        /// Takes the profile by int id. AddAdminUserWitProfileName below takes it by name and also
        /// returns an int.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int AddAdminUser(
            string WindowsIdentitiy, 
            int    ProfileID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int AddAdminUserWitProfileName(string WindowsIdentitiy, string adminProfileName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteAdminUser(
            int  AdminUserID);

        /// <summary>
        /// Uses the same int ids that AddAdminUser and DeleteAdminUser work with.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool SetAdminUserProfile(
            int AdminUserID, 
            int ProfileID);

        /// <summary>
        /// Features is ref: the caller's array goes to the service, and the client's variable is
        /// replaced by the array from the reply. The string return travels alongside it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string FillFeatureList(
            int UserID, 
            ref TFeature[] Features);



        /// <summary>
        /// The first of three lookups that return the same TUsedSubstitutionNumberEnum, keyed by a
        /// group, a user or an internal number id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByGroup(
            int GroupID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByUser(
            int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUsedSubstitutionNumberEnum GetUsedSubstitutedNumbersByInternalNumber(
            int InternalNumberID);



        [OperationContract]
        [FaultContract(typeof(TException))]
        TReportingPeriod[] GetChangeLogPeriods();

        /// <summary>
        /// Takes a start and end DateTime. Their DateTimeKind is serialized with them, which
        /// affects how the service reads the instants.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TChangeLogEnum GetChangeLog(
            DateTime start, 
            DateTime end);

        /// <summary>
        /// Takes the same two dates as GetChangeLog and returns the same TChangeLogEnum type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TChangeLogEnum GetAndDeleteChangeLog(
            DateTime start, 
            DateTime end);



        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetLocalSiteID();

        /// <summary>
        /// TConnectedSiteEnum resolves through the using alias at the top of the file to
        /// RenviLix.Transport.IppbxServer.TConnectedSiteEnum.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TConnectedSiteEnum GetConnectedSites();

        /// <summary>
        /// Is still a two-way WCF operation whatever bRequestReply holds. The flag is just an
        /// argument and does not change how this call waits for its reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void StartFullSync(
            bool bRequestReply);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteConnectedSite(
            int iSiteID);

        /// <summary>
        /// Returns site ids as an int array. DeleteConnectedSite above takes one such id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int[] GetLooseConnectedSiteIDs();



        /// <summary>
        /// Returns the board configuration and the used ports through two out parameters. Only
        /// strHostname is sent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetBoardConfig(
            string strHostname, 
            out TGatewayBoardConfig tBoardConfig, 
            out TCardPortID[] aTUsedPorts);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ActivatePortLED(
            string strHostname, 
            int iCardID, 
            int iCardPortID);



        [OperationContract]
        [FaultContract(typeof(TException))]
        TInternalAndExternalNumbersViewEnum GetInternalAndExternalNumbersView();




        [OperationContract]
        [FaultContract(typeof(TException))]
        UserWebInfo GetUserWebAdminViewEntry(int userId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        UserWebInfo GetFirstAdminUserWebViewEntry();

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UserWebInfo> GetUserWebAdminView(UserViewParameters parameters);

        /// <summary>
        /// Takes the same UserViewParameters as GetUserWebAdminView and adds an out totalCount in
        /// the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UserWebInfo> GetUserWebAdminViewEx(UserViewParameters parameters, out int totalCount);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetUserWebAdminViewCount(string name, bool onlyAdmins);

        /// <summary>
        /// count sits between groupId and page in the signature, but as an out parameter it is only
        /// in the reply. The request carries groupId, page and pageSize, and the two nullable
        /// paging values may be sent as nil.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<GroupMemberWebInfo> GetGroupMemberWebView(int groupId, out int count, int? page, int? pageSize);

        /// <summary>
        /// Has the same paging shape as GetGroupMemberWebView, with nullable user and group ids and
        /// a string filter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection <SignalRelationWebInfo> GetSignalRelationsView(int? userId, int? groupId, string filter, out int count, int? page, int? pageSize);

        /// <summary>
        /// The operation name is spelled as it stands and is exposed to clients that way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsUserEmialAddressFree(string userEmailAddress);      

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsSipUserIdFree(string sipUserId);


        /// <summary>
        /// The thumbprint and an availability flag come through outs next to the bool return.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool GetThumbprint(int UserID, out string Thumbprint, out bool CertificateAvailable);

        /// <summary>
        /// Raises this operation to EncryptAndSign over the contract's None default, so Password is
        /// protected at the message level. The host cannot open with a binding that cannot supply
        /// that level.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool CreateClientCertificate(int UserID, string Password);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool SetThumbprint(int UserID, string Thumbprint);

        /// <summary>
        /// Runs at EncryptAndSign. The new thumbprint arrives through an out parameter next to the
        /// bool result.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool CreateRootCertificate(string Password, out string Thumbprint);

        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool CreateServerCertificate(string Password, out string Thumbprint);

        /// <summary>
        /// Despite the name, it returns void and uses neither Task nor the async pattern, so the
        /// client waits for the service method to return like any other two-way call.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void CreateRootAndServerCertificateAsync(string password, bool systemManagedCertificateSecuirty);

        /// <summary>
        /// Is a two-way call whatever waitForCompletion holds. The flag is only an argument passed
        /// to the service.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void CreateAllRemoteConnectorCertificates(bool waitForCompletion);

        /// <summary>
        /// Takes exactly the same two arguments as CreateRootAndServerCertificateAsync and runs at
        /// the same EncryptAndSign level.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void CreateRootAndServerCertificate(string password, bool systemManagedCertificateSecuirty);

        /// <summary>
        /// Each of the three delete operations takes no argument and returns a bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteRootCertificate();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteServerCertificate();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteClientCertificate();

        /// <summary>
        /// Runs at EncryptAndSign, so the certificate text returned through the out string is
        /// protected at the message level.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool GetRootAndServerCertificate(out string certificates);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsRootCertificateAvailable();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsServerCertificateAvailable();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsClientCertificateAvailable();

        /// <summary>
        /// Runs at EncryptAndSign and returns the certificate for the given user through an out
        /// string next to the bool result.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool GetClientCertificate(int UserID, out string Certificate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSslCertificateInfo GetSslCertificateInfoForPort9100();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TSslCertificateInfo GetSslCertificateInfoForPort9101();

        [OperationContract]
        [FaultContract(typeof(TException))]
        RemoteConnectorCertificateInfo GetRemoteConnectorCertificateInfo();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SendWelcomeMail(
            int[] userIds);

        /// <summary>
        /// Runs at EncryptAndSign, which covers the Username and Password arguments. The port is an
        /// int, and the three switches arrive as two bools and a MailMode value.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        int SendTestEMail(
            string MailServer, 
            string TestMailSenderAndRecipient, 
            string Username, 
            string Password, 
            int iServerSmtpPort, 
            bool bUseSecureConnection, 
            bool bUseSmtpAuthentication,
            MailMode mailMode);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SendIpPbxMail(
            string recipient,
            string subject, 
            string body,
            bool isBodyHtml
        );

        /// <summary>
        /// Takes one source user, a collection of destination ids and an int number window. It
        /// reports through BulkAdminResult, the result type shared by the three bulk operations.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        BulkAdminResult ReplaceSpeedDials(
            int sourceUserId,
            ICollection<int> destinationUserIds,
            int startNumber,
            int stopNumber);

        [OperationContract]
        [FaultContract(typeof(TException))]
        BulkAdminResult SetForwardings(
            ICollection<ForwardingParameters> forwardingParameters,
            ICollection<int> destinationUserIds);

        /// <summary>
        /// GetClientSettings below returns the same ClientSettingParameters type, so settings read
        /// from one user can be applied to many.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        BulkAdminResult SetClientSettings(
            ClientSettingParameters parameters,
            ICollection<int> destinationUserIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ClientSettingParameters GetClientSettings(int userId);

        /// <summary>
        /// Returns an IEnumerable. If the service hands back a lazily built sequence, WCF
        /// enumerates it only while serializing the reply, so errors raised during enumeration
        /// surface at that point.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        IEnumerable<InternalNumberInfo> GetUserInternalNumbers();

        [OperationContract]
        [FaultContract(typeof(TException))]
        IEnumerable<InternalNumberInfo> GetInternalNumberInfos();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool GetTwoFactorAuthenticationRequiredForAllAdminProfiles();

        /// <summary>
        /// Pairs with the getter above and takes a single bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetTwoFactorAuthenticationRequiredForAllAdminProfiles(bool value);

        /// <summary>
        /// Pages with nullable page and pageSize values and reports the full count through an out
        /// totalCount in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<ChangeLogEntry> GetChangeLogWebView(DateTime start, DateTime end, int? page, int? pageSize, out int totalCount);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ChangeLogEntry GetChangeLogWebViewEntry(int changeLogId);
        
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<KindOfChangeInfo> GetAllKindsOfChangeInfos();

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<BuildInRoles> GetCurrentUserRoles(out string administrativeProfile, out bool isServerAdmin, out bool isProviderAdmin, out bool isResellerAdmin, out bool isTenantAdmin);

        /// <summary>
        /// Has the same out parameters as GetCurrentUserRoles. Only the element type of the
        /// returned collection differs: int here, BuildInRoles there.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<int> GetCurrentUserRoleValues(out string administrativeProfile, out bool isServerAdmin, out bool isProviderAdmin, out bool isResellerAdmin, out bool isTenantAdmin);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TenantPbxInstanceResellerInfo GetResellerInfo();

        /// <summary>
        /// The default id of 0 applies only to callers compiled against this interface, but a SOAP
        /// request that leaves id out also deserializes it as 0, since that is default(int).
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsNameUniqueWithinVelvodexWare(string name, EntityIdentifierType entityType, int id = 0);

        [OperationContract]
        [FaultContract(typeof(TException))]
        EntitiesCountInfo GetEntitiesCountInfo();

        /// <summary>
        /// Returns the key as a string. ValidateActivationKey and PutActivationKey below take a
        /// string key of the same kind.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string CreateActivationKey();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool ValidateActivationKey(string key);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutActivationKey(string key);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetActivationKey();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetLicensingServerBaseAddress();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool TestLicenseServerConnection();

        /// <summary>
        /// Takes the proxy address as a string. GetOutboundHttpProxyAddress returns a string of the
        /// same kind.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetOutboundHttpProxyAddress(string uri);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetOutboundHttpProxyAddress();

        /// <summary>
        /// Runs at EncryptAndSign so that both values are protected at the message level.
        /// SetOutboundHttpProxyUsername below sets the user name alone at the contract default.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void SetOutboundHttpProxyCredentials(string username, string password);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetOutboundHttpProxyUsername(string username);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetOutboundHttpProxyCredentials();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteOutboundHttpProxyCredentials();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetInstanceId();

        /// <summary>
        /// Clears the value read by GetInstanceId and takes no arguments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ClearInstanceId();

        [OperationContract]
        [FaultContract(typeof(TException))]
        LicenseActivationStatus GetActivationStatus();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool SendActivationRequest(ActivationType type);

        /// <summary>
        /// Takes the same ActivationType as SendActivationRequest and adds an out
        /// ActivationResultInfo beside the bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool SendActivationRequestWithDetailedResult(ActivationType type, out ActivationResultInfo activationResultInfo);

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<Usage> GetLicenseUsageList();

        [OperationContract]
        [FaultContract(typeof(TException))]
        LicenseInfoCollections GetLicenseInfo();

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<LicenseAlertInfo> GetLicenseAlerts();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string ReloadLicenseDocument();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TChangeLogEnum GetLicenseSystemChangeLog();

        /// <summary>
        /// Has the same paging signature as GetChangeLogWebView.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<ChangeLogEntry> GetLicenseSystemChangeLogWebView(DateTime start, DateTime end, int? page, int? pageSize, out int totalCount);

        /// <summary>
        /// Returns void, so a check that does not pass can reach the caller only as a TException
        /// fault or a communication error.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void VerifyCanCreateConferenceRoom(int userId, string internalNumber);

        /// <summary>
        /// Takes a List&lt;string&gt; of numbers. As in the single-number variant, only a fault
        /// signals that the check did not pass.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void VerifyCanCreateConferenceRooms(int userId, List<string> internalNumbers);

        /// <summary>
        /// Replies with a FederationConfig, a new object deserialized on the client and not the
        /// instance passed in.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        FederationConfig PutFederationConfig(FederationConfig config);

        [OperationContract]
        [FaultContract(typeof(TException))]
        FederationConfig GetFederationConfig();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsConnectionEstablished();

        [OperationContract]
        [FaultContract(typeof(TException))]
        FisConnectionInfo GetFisConnectionInfo();

        [OperationContract]
        [FaultContract(typeof(TException))]
        List<ServiceSetting> GetServiceSettings();

        /// <summary>
        /// resetToDefault travels with the setting. The reply returns a ServiceSetting, the same
        /// type GetServiceSettings lists.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ServiceSetting PutServiceSetting(ServiceSetting setting, bool resetToDefault);

        /// <summary>
        /// This and the next two technical-contact operations declare no fault contract, so errors
        /// reach clients only as untyped faults.
        /// </summary>
        [OperationContract]
        void PutTechnicalContactConfiguration(TechnicalContactConfiguration configuration);

        [OperationContract]
        TechnicalContactConfiguration GetTechnicalContactConfiguration();

        [OperationContract]
        TechnicalContact GetTechnicalContact();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void ValidateIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config);

        /// <summary>
        /// Endpoint configurations are keyed by FederationEndpointType. The certificate, delete and
        /// get operations take that type as their key.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        FederationEndpointConfiguration GetIdentityFederationEndpointConfiguration(FederationEndpointType type);

        /// <summary>
        /// certData is a byte array returned through an out parameter and serialized as base64.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool GetIdentityFederationEndpointAuthenticationCertificate(FederationEndpointType type, out byte[] certData);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteIdentityFederationEndpointConfiguration(FederationEndpointType type);

        /// <summary>
        /// Takes a query object and returns the matching page plus an out totalCount.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        List<FederationLogEntry> GetFederationLog(FederationLogQuery queryParameter, out int totalCount);

        [OperationContract]
        [FaultContract(typeof(TException))]
        UserListFromFederationIdProvider GetFederationIdentities();

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteFederatedIdentity(int userId);                

        /// <summary>
        /// Takes a user id, the same kind of id DeleteFederatedIdentity takes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool StartLookUpUserForMatchingIdentity(int userId);

        #region Uni Persist BeldanixConfiguration
        /// <summary>
        /// The "IpPbxServer" default applies only to C# callers bound to this interface. A SOAP
        /// request that leaves the name out deserializes it as null, not as that string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]        
        BeldanixConfiguration GetBeldanixConfiguration(String name = "IpPbxServer");
        /// <summary>
        /// Takes no separate name argument. The configuration object is the only input.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutBeldanixConfiguration(BeldanixConfiguration configuration);
        /// <summary>
        /// Uses the same default-name rule as GetBeldanixConfiguration.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveBeldanixConfiguration(String name = "IpPbxServer");
        /// <summary>
        /// Same default-name rule as GetBeldanixConfiguration; the value is not part of the wire
        /// contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        BeldanixCertificateInfo GetBeldanixCertificateInfo(String name = "IpPbxServer");
        /// <summary>
        /// Like PutBeldanixConfiguration, takes only the object and no name argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutBeldanixCertificateInfo(BeldanixCertificateInfo configuration);
        /// <summary>
        /// Same default-name rule as the other Beldanix operations.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveBeldanixCertificateInfo(String name = "IpPbxServer");
        #endregion

        #region External Certificate Management
        /// <summary>
        /// DNS operations are keyed by configName. Both push operations reply with the resulting
        /// DnsRegistration.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        DnsRegistration PushDnsRegistration(string configName, string ipAddress);

        [OperationContract]
        [FaultContract(typeof(TException))]
        DnsRegistration GetDnsRegistration(string configName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveDnsRegistration(string configName);

        /// <summary>
        /// Takes a token under the same configName key and returns the same DnsRegistration type as
        /// PushDnsRegistration.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        DnsRegistration PushDnsChallenge(string configName, string token);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void RemoveDnsChallenge(string configName);
        #endregion

        /// <summary>
        /// Uses the short ProtectionLevel name through the System.Net.Security using directive. It
        /// is the same enum value as the fully qualified EncryptAndSign used elsewhere.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        LdapConfigurationInfo GetLdapConfigurationInfo();

        #region S3
        [OperationContract]
        [FaultContract(typeof(TException))]
        S3ConfigurationInfo GetS3Configuration();

        /// <summary>
        /// Takes an S3Configuration and replies with an S3ConfigurationInfo, the type
        /// GetS3Configuration returns, so the input and output types differ.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        S3ConfigurationInfo PutS3Configuration(S3Configuration configuration);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteS3Configuration();
        #endregion

        #region File System
        [OperationContract]
        [FaultContract(typeof(TException))]
        FileSystemConfigurationInfo GetFileSystemConfiguration();

        /// <summary>
        /// Follows the same pattern as the S3 operations: a FileSystemConfiguration goes in and a
        /// FileSystemConfigurationInfo comes back.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        FileSystemConfigurationInfo PutFileSystemConfiguration(FileSystemConfiguration configuration);
        #endregion

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteTrunkRecording(int trunkRecordingId);

        /// <summary>
        /// Takes a list of ids and returns a single bool for the whole batch.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool DeleteTrunkRecordings(List<int> trunkRecordingIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TrunkRecordingViewEntry GetTrunkRecording(int trunkRecordingId);

        /// <summary>
        /// Like the trunk recording view below, pairs a query object with an out totalCount in the
        /// reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<TrunkRecordingLogEntry> GetTrunkRecordingLog(TrunkRecordingLogQueryParameters parameters, out int totalCount);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<TrunkRecordingViewEntry> GetTrunkRecordingView(TrunkRecordingQueryParameters parameters, out int totalCount);

        #region Tenants
        [OperationContract]
        [FaultContract(typeof(TException))]
        TenantFileQuotaInfo GetTenantFileQuotaInfo();
        #endregion

        #region ControlCenter
        [OperationContract]
        [FaultContract(typeof(TException))]        
        ControlCenterConfigurationInfo GetControlCenterConfiguration();
        /// <summary>
        /// Takes a ControlCenterConfiguration, while the getter above returns a
        /// ControlCenterConfigurationInfo. The two types differ.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutControlCenterConfiguration(ControlCenterConfiguration configuration);
        #endregion

        #region Net Promoter Score
        [OperationContract]
        [FaultContract(typeof(TException))]
        ProductNetPromoterScoreConfiguration GetNetPromoterScoreConfiguration();
        /// <summary>
        /// Takes the same ProductNetPromoterScoreConfiguration type that the getter returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutNetPromoterScoreConfiguration(ProductNetPromoterScoreConfiguration config);
        #endregion

        #region Transcription Service
        [OperationContract]
        [FaultContract(typeof (TException))]
        TranscriptionServiceInfo GetTranscriptionServiceInfo();
        #endregion

        #region Cooperate SMTP Servers
        [OperationContract]
        [FaultContract(typeof(TException))]
        MailServerConfiguration GetMailServerConfiguration();

        /// <summary>
        /// Replies with a MailServerConfiguration deserialized on the client, separate from the
        /// object sent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        MailServerConfiguration PutMailServerConfiguration(MailServerConfiguration config);

        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IsMailServerConfigured();
        #endregion

        #region Admin Notes
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<AdminNote> GetAdminNotes();

        /// <summary>
        /// One operation covers both insert and update. The reply returns the resulting AdminNote.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        AdminNote AddOrUpdateAdminNote(AdminNote adminNote);

        /// <summary>
        /// Takes the note's int id and returns an AdminNote.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        AdminNote DeleteAdminNote(int id);

        #endregion

        #region Web Extensions

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<WebExtensionDto> GetWebExtensions();

        /// <summary>
        /// Returns a WebExtensionFullDto, while the list operation above returns WebExtensionDto
        /// items.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        WebExtensionFullDto GetWebExtension(int webExtensionId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        WebExtensionDto AddWebExtension(WebExtensionDto webExtensionDto);

        [OperationContract]
        [FaultContract(typeof(TException))]
        WebExtensionDto DeleteWebExtension(int webExtensionId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        WebExtensionDto PutWebExtension(WebExtensionDto webExtensionDto);

        [OperationContract]
        [FaultContract(typeof(TException))]
        WebExtensionAssignmentsDto PutWebExtensionAssignments(WebExtensionAssignmentsDto webExtensionDto);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments();

        /// <summary>
        /// Content is set apart from PutWebExtension, keyed by the extension id and sent as a
        /// single string. GetWebExtensionContent below reads it back the same way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool PutWebExtensionContent(int webExtensionId, string content);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetWebExtensionContent(int webExtensionId);

        #endregion

    }
}
