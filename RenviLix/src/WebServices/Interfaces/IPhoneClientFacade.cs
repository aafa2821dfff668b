/*
 * Declares the WCF service contract through which a client reads and changes per-user server data:
 * identity and roles, passwords and tokens, call lists and redial items, profile blobs and named
 * key/value lists, presence, devices, line, URL and hot keys, groups, forwarding and voice
 * messages. Each member is a request-reply operation, so its arguments, return value and out or
 * ref values all travel in WCF request and reply messages. The contract sets no message protection
 * by default, and individual operations raise it to encrypt-and-sign. Every operation except Ping
 * declares TException as its typed fault. Many operations exist as a plain form alongside numbered
 * Ex variants that add a user ID or other arguments, and every form remains a separate callable
 * operation.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Model.Info;
using IpPbx.Web.Model;
using FeatureProfile = IpPbx.Web.Model.FeatureProfile;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ClientUserData;
using NameKeyList = SWConfigDataLib.Datamanager.ClientUserData.NameKeyList;
using NameKeyListEntry = SWConfigDataLib.Datamanager.ClientUserData.NameKeyListEntry;
using NumberHistoryList = SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList;
using SWConfigDataLib.Datamanager.PhoneClient;
using SWConfigDataSharedLib.Exceptions;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net.Security;
using RenviLix.Transport;
using RenviLix.Transport.PhoneClient;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// ProtectionLevel.None here is the default for every operation in the contract, and an
    /// operation that sets its own ProtectionLevel overrides it, so only the operations marked
    /// EncryptAndSign demand encrypted and signed messages. If an operation sets a level explicitly
    /// and the binding cannot provide security, WCF throws when the service host opens.
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IPhoneClientFacade
    {
        /// <summary>
        /// Ping declares no fault contract, so an exception from its implementation reaches the
        /// client as an untyped FaultException rather than a typed TException fault. It takes and
        /// returns nothing, so a normal return only shows that the request reached the service and
        /// a reply came back.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Returns nothing, so a failed check can reach the caller only as a fault. WCF can deliver
        /// that fault because the operation is request-reply rather than one-way.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        /// <summary>
        /// Operation names form the default SOAP actions, so renaming any method in this interface
        /// breaks clients built against the current names.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// The int return and the out UserName both come back in the same reply message, and the
        /// client proxy assigns UserName from that reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetCurrentUserName(out String UserName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        /// <summary>
        /// iType is sent unchanged to the implementation. Only exceptions raised as TException
        /// arrive at the client as typed faults, and any other exception arrives as a generic
        /// fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void ThrowException(int iType);

        /// <summary>
        /// Because this operation is not one-way, the client blocks until the server finishes
        /// waiting and replies. A value longer than the client's send timeout therefore makes the
        /// client call fail even though the server still completes the wait.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void Wait(int iMilliSeconds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        Guid GetUniqueServerID();

        /// <summary>
        /// deviceId is the only input, and the result is a string array whose layout the contract
        /// does not describe.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetNewestClientInfo(string deviceId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetMyRoles();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void checkSecurity();

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetUserIdByUserName(string userName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetUserIDByInternalName(string internalName);

        /// <summary>
        /// The password is passed as a plain string, and the operation raises protection to
        /// EncryptAndSign so that the binding encrypts and signs the message carrying it.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void SetIpPbxPasswordByAdminPlain(int userId, string password, bool expired);

        /// <summary>
        /// Both the old and the new password travel as plain strings inside one encrypted and
        /// signed request.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void ChangePassword(string oldPassword, string newPassword);

        // 'insecure' method using already encrypted password
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetCryptedPassword(byte[] OldPassword, byte[] NewPassword);

        /// <summary>
        /// Takes the new password as a byte array like SetCryptedPassword does, but this operation
        /// requires encrypt-and-sign, whereas SetCryptedPassword uses the contract default.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void SetIpPbxPasswordByAdmin(int userID, byte[] newPassword, bool expired);

        /// <summary>
        /// Returns a token string, and like the other password and token operations it requires
        /// encrypt-and-sign protection.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        string GetUserRefreshToken(int userId);

        // insecure call
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool IncreaseFailedLoginAttempts(string ipPbxUserName, out bool locked);

        /// <summary>
        /// Takes no user ID, and the returned token string is sent only in an encrypted and signed
        /// reply.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        string GetVelvodexAccessToken();

        /// <summary>
        /// UserID is passed explicitly. The contract itself places no limit on which user a caller
        /// may name, so any such check belongs to the implementation.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TPhoneClientViewEnum GetPhoneClientView(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserNumberMappingViewEnum GetNumberMappings(int UserID);

        /// <summary>
        /// ICollection results are serialized as collections, and a generated proxy may expose them
        /// as arrays or lists depending on its settings. Clients must not rely on the concrete
        /// collection type.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<GroupNumberViewEntry> GetGroupNumberMappings(int groupId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UserNumberViewEntry> GetUserNumberMappings(int userId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<Number> GetNumbers(int userId);

        [OperationContract]
        [FaultContract(typeof(TException))]
        Number GetInternalNumber(string internalNumber);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void UpdateUserData(int UserID, TUserEnum.TUserEntry UserEntryData);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserEnum GetUserDataEnum();

        /// <summary>
        /// The setter takes an AppMode value, while the getter returns a UserAppMode. The two
        /// directions therefore use different types on the wire.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetAppMode(int userId, AppMode appMode);
        
        [OperationContract]
        [FaultContract(typeof(TException))]
        UserAppMode GetAppMode(int userId);

        /// <summary>
        /// The redial operations come as a plain form and as Ex forms that add a user ID. Each form
        /// has its own action, so removing either one breaks clients that still call it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TRedialItemEnum GetRedialItems();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TRedialItemEnum GetRedialItemsEx(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteRedialItems();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteRedialItemsEx(int iUserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteRedialItem(int RedialItemID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteRedialItemEx(int UserID, int RedialItemID);

        /// <summary>
        /// The whole List&lt;int&gt; of IDs is sent in one message, so a batch costs a single round
        /// trip instead of one DeleteRedialItemEx call per ID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteRedialItemList(int UserID, List<int> RedialItemIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCall(int PhoneCallID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequestEx(int UserID, int IpPbxPhoneCallID);

        [OperationContract]
        [FaultContract(typeof (TException))]
        void DeleteUserPhoneCallbackRequestList(int UserID, List<int> ipPbxPhoneCallIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequests();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequestsEx(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallEx(int UserID, int PhoneCallID);

        /// <summary>
        /// Works like DeleteUserPhoneCallbackRequestList: the user ID and the full list of call IDs
        /// arrive together in one request.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (TException))]
        void DeleteUserPhoneCallList(int userId, List<int> phoneCallIds);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCalls();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallsEx(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequests();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequestsEx(int UserID);

        /// <summary>
        /// GetUserPhoneCallList, GetUserPhoneCallListEx and GetUserPhoneCallListEx2 share one
        /// return type and differ only in the OnlyNew flag and the user ID. Each added parameter
        /// lives in a separate operation, which leaves the existing signatures unchanged on the
        /// wire.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneCallListEnum GetUserPhoneCallList();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneCallListEnum GetUserPhoneCallListEx(bool OnlyNew);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserPhoneCallListEnum GetUserPhoneCallListEx2(int UserID, bool OnlyNew);

        [OperationContract]
        [FaultContract(typeof(TException))]
        Boolean HasUserNewPhoneCalls();

        [OperationContract]
        [FaultContract(typeof(TException))]
        Boolean HasUserNewPhoneCallsEx(int UserID);

        /// <summary>
        /// CallBackState is a plain Int16 rather than an enum, so the contract does not restrict
        /// which values a client may send.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallbackRequestState(int PhoneCallID, Int16 CallBackState);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallbackRequestStateEx(int UserID, int PhoneCallID, Int16 CallBackState);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallsViewed(bool value);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallsViewedEx(int UserID, bool value);

        /// <summary>
        /// An array of call IDs and a single flag travel together, so every listed call receives
        /// the same viewed value from one request.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallsViewedEx2(int UserID, int[] iCallIDs, bool value);

        /// <summary>
        /// All six counts are out parameters returned in one reply, so a client gets them together
        /// instead of through separate calls. Their input values are not sent to the server.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetCallListStatistics(int iUserID, out int iNewSimpleCalls, out int iTotalSimpleCalls, out int iNewCallbackRequests, out int iTotalCallbackRequests, out int iVoiceMails, out int iRedialEntries);

        /// <summary>
        /// Features is a ref parameter. The client's array is serialized into the request, and the
        /// server's array is serialized back in the reply, where it replaces the client's
        /// reference. The string return comes back alongside it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        String FillFeatureList(int UserID, ref TFeature[] Features);

        [OperationContract]
        [FaultContract(typeof(TException))]
        FeatureProfile GetFeatureProfile(int userId);

        /// <summary>
        /// Profile data moves as an opaque byte array. The contract does not describe its layout,
        /// so both sides must agree on that layout outside this interface.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        byte[] getUserProfileData(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void setUserProfileData(int UserID, Byte[] userData);

        /// <summary>
        /// This has the same signature as setUserProfileData. Nothing in the contract distinguishes
        /// the two, so any difference between them exists only in the implementation.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void setUserProfileDataSync(int UserID, Byte[] userData);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserProfileElement[] GetUserProfileElements(int UserID, String[] keys);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserProfileElements(int UserID, TUserProfileElement[] elemets);

        /// <summary>
        /// Carries both the profile blob and the element array in a single message.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void setUserProfileDataWithElements(int UserID, Byte[] userData, TUserProfileElement[] elements);

        /// <summary>
        /// The method returns nothing directly, and every result is an out parameter. userFound and
        /// groupFound are separate flags, and FoundEntryID and FoundName come back alongside them
        /// in the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetPublicNumberOwner(String PublicNumber, out Boolean userFound, out Boolean groupFound, out int FoundEntryID, out String FoundName);

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetUserParallelCalls(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserParallelCalls(int UserID, String[] Numbers);

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetEnabledCRMRules(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetEnabledCRMRules(int UserID, String[] RuleNames);

        [OperationContract]
        [FaultContract(typeof(TException))]
        String[] GetUserMINs(int UserID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserMINs(int UserID, String[] MINs);

        /// <summary>
        /// BuildInRoles travels as an enum. A value that the receiving side's enum does not define
        /// cannot be deserialized, and the call fails.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        /// <summary>
        /// Besides the bool result, the reply carries two password-related out flags, so a client
        /// gets all three values in a single round trip.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool HasRoleAndCheckAccess(BuildInRoles role, out Boolean passwordExpired, out bool passwordPolicyEnabled);

        [OperationContract]
        [FaultContract(typeof(TException))]
        UserInfo GetUserInfo();

        /// <summary>
        /// Takes a number string and a location ID and returns a string. How the number is
        /// transformed is decided entirely by the implementation.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        String MakeNumberCanonical(String Number, int LocationID);

        [OperationContract]
        [FaultContract(typeof(TException))]
        TNarrowUserListEnum GetNarrowUserList();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserLanPhonePINMACListEnum GetLanPhonePinAndMACList();
        
        /// <summary>
        /// The MAC address travels as a free-form string, so the contract does not enforce any
        /// format.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetAutoLoginMACAddress(int iUserID, String strMacAddress);

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetCurrentUserDevices();

        [OperationContract]
        [FaultContract(typeof(TException))]
        TUserDevice[] GetCurrentUserDevicesEx(int UserID);

        /// <summary>
        /// The login ID, PSK and client certificate operations all require EncryptAndSign, so their
        /// returned Guids, byte arrays and strings only go out in protected messages.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Guid GetUserLoginID();

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Guid GetUserLoginIDEx(int UserID);

        /// <summary>
        /// Adds a LoginIdType argument to the Ex form, so the caller picks the kind of login ID by
        /// enum value.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Guid GetUserLoginIDEx2(int UserID, LoginIdType type);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Byte[] GetCurrentPSK();

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Byte[] GetCurrentPSKEx(int UserID);

        /// <summary>
        /// The user ID, a device session ID string, the TNumberStatus array and the reset flag all
        /// arrive in one request, so the server receives the whole set of numbers at once.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetUserPhonenumberAvailableStates(int iUserID, String sDeviceSessionID, TNumberStatus[] aNumbers, Boolean bResetExisitingStatus);

        /// <summary>
        /// The device state, away and busy-line setters each take a user ID together with a device
        /// session ID string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetDeviceStateAvailable(int iUserID, String sSessionID, Boolean bAvailable);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetDeviceAwayStatus(int iUserID, String sDeviceSessionID, Boolean bIsAway);
        /// <summary>
        /// dExpirationDate is a DateTime, and the DataContractSerializer keeps its Kind. A local
        /// time sent by a client may therefore be read as a different moment on a server in another
        /// time zone.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetRichPresenceInfo(int iUserID, Boolean bIsAway, Boolean bDoNotDisturb, DateTime dExpirationDate);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetRichPresenceInfoText(int iUserID, String sAwayText);
        [OperationContract]
        [FaultContract(typeof(TException))]
        String GetRichPresenceInfoText(int iUserID);
        /// <summary>
        /// GetRichPresenceInfo returns two out flags, and GetRichPresenceInfoEx returns the same
        /// two flags plus the expiration date as a third out value.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetRichPresenceInfo(int iUserID, out Boolean bIsAway, out Boolean bDoNotDisturb);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void GetRichPresenceInfoEx(int iUserID, out Boolean bIsAway, out Boolean bDoNotDisturb, out DateTime dExpirationDate);
        /// <summary>
        /// Returns the appointment text as the result and its expiration date as an out value in
        /// the same reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        String GetRichPresenceAppointmentText(int iUserID, out DateTime dExpirationDate);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetRichPresenceAppointmentText(int iUserID, String sAppointmentText, DateTime dExpirationDate);
        [OperationContract]
        [FaultContract(typeof(TException))]
        String GetRichPresenceInfoTextEx(int iUserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetBusyLineInfo(int iUserID, String sDeviceSessionID, Boolean value);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetFederatedAppointmentConfiguration(UserFederatedAppointmentConfig config);
        [OperationContract]
        [FaultContract(typeof(TException))]
        UserFederatedAppointmentConfig GetFederatedAppointmentConfiguration(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        Boolean GetRecordingWizardPopupState(Int32 UserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetRecordingWizardPopupState(Int32 UserID, Boolean value);
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetLocalSiteID();
        /// <summary>
        /// Every device detail is a separate string parameter in one message. Adding a detail
        /// therefore means changing this operation's signature, and with it the wire contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        void RegisterMobileDevice(int userID, string deviceName, string deviceSessionId, string ipAddress, string privateIPAddress, string version, string language, string os, string osVersion);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UnregisterMobileDevice(int userId, String deviceSessionId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UnregisterAllMobileDevices(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        NameKeyList GetNameKeyList(int UserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool UpdateNameKeyList(int UserID, List<NameKeyListEntry> entryList);
        /// <summary>
        /// OriginatingSubscription is Guid?, so a caller may send null. The bool return is a normal
        /// result and is separate from any TException fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool UpdateNameKeyListWithOriginatingSubscription(int UserID, Guid? OriginatingSubscription, List<NameKeyListEntry> entryList);
        [OperationContract]
        [FaultContract(typeof(TException))]
        int  GetMaxNameKeyCount(int UserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetMaxNameKeyCount(int UserID, int MaxNameKeyCount);
        /// <summary>
        /// Follows the same pattern as SetMaxNameKeyCount, but adds the nullable subscription and a
        /// bool result.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool SetMaxNameKeyCountWithOriginatingSubscription(int UserID, Guid? OriginatingSubscription, int MaxNameKeyCount);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void MigrateNameKeyListFromBlob(int UserID);
        [OperationContract]
        [FaultContract(typeof(TException))]
        List<int> GetUserIDListForImportingNameKeyListFromBlob();
        /// <summary>
        /// The history list is selected by both the user ID and a name string, while the update
        /// operation takes only the list object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        NumberHistoryList GetNumberHistoryList(int UserID, String name);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void UpdateNumberHistoryList(NumberHistoryList numberHistoryList);
        /// <summary>
        /// Get and Delete take a user ID, whereas Update takes the whole TCtiSettings object, so
        /// the target of an update is not passed as a separate argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof (TException))]
        TCtiSettings GetCtiSettings(int iUserID);
        [OperationContract]
        [FaultContract(typeof (TException))]
        bool DeleteCtiSettings(int iUserID);
        [OperationContract]
        [FaultContract(typeof (TException))]
        bool UpdateCtiSettings(TCtiSettings tCtiSetting);
        [OperationContract]
        [FaultContract(typeof (TException))]
        List<UserPinAuthEntry> GetAllUserPinAuthEntries();
        /// <summary>
        /// The certificate comes back as an out string under encrypt-and-sign protection, with the
        /// bool result reported alongside it.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof (TException))]
        bool GetClientCertificate(out string Certificate);
        /// <summary>
        /// These return types are written with their full namespaces because this file imports
        /// several model namespaces.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<IpPbx.Web.Model.Group> GetGroups(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        IpPbx.Configuration.Controller.Model.GroupEntry GetGroup(int groupId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        IpPbx.Configuration.Controller.Model.GroupEntry PutGroupVoiceMailConfiguration(IpPbx.Configuration.Controller.Model.GroupEntry groupEntry);
        [OperationContract]
        [FaultContract(typeof(TException))]
        Tenant GetTenantInfo(int userId);
        /// <summary>
        /// The remote-inquiry PIN travels as a plain string argument. Both this setter and its
        /// getter require encrypt-and-sign.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void SetRemoteInquiryConfiguration(int userId, bool enabled, bool usePin, string pin);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        RemoteInquiryConfiguration GetRemoteInquiryConfiguration(int userId);
        /// <summary>
        /// Each key/value operation selects its list through
        /// UserProfileDataAdapter.KeyValuePairListName, so every named list is read and written
        /// through the same few operations.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<string> GetAllKeys(int userId, UserProfileDataAdapter.KeyValuePairListName name);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<ProfileEntry> GetKeyValuePairs(int userId, UserProfileDataAdapter.KeyValuePairListName name, ICollection<String> keys);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void PutKeyValuePairs(int userId, UserProfileDataAdapter.KeyValuePairListName name, ICollection<ProfileEntry> keyValuePairs);
        /// <summary>
        /// Differs from PutKeyValuePairs in three ways: it takes KeyValuePairInfo items, it adds a
        /// nullable originating subscription, and it returns a bool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool PutClientKeyValuePairs(int userId, Guid? originatingSubscription, UserProfileDataAdapter.KeyValuePairListName name, ICollection<KeyValuePairInfo> keyValuePairs);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<KeyValuePairInfo> GetClientKeyValuePairs(int userId, UserProfileDataAdapter.KeyValuePairListName name);
        /// <summary>
        /// The admin getter selects its entry by a KeyValuePairInfo.PredefinedClientDataKey value
        /// rather than a free-form key string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        KeyValuePairInfo AdminGetKeyValuePairInfo(int userId, KeyValuePairInfo.PredefinedClientDataKey key);
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool AdminPutKeyValuePairInfo(int userId, KeyValuePairInfo value);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<LineKey> GetLineKeyConfiguration(int userId, UserProfileDataAdapter.LineKeyListName name);
        /// <summary>
        /// Returns a collection of line keys and also sets the out changed flag, so the client
        /// receives both in one reply.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<LineKey> PutLineKeyConfiguration(int userId, Guid? originatingSubscription, UserProfileDataAdapter.LineKeyListName name, 
            ICollection<LineKey> lineKeys, out bool changed);
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetMaxLineKeyCount(int userId, UserProfileDataAdapter.LineKeyListName name);
        /// <summary>
        /// maxLineKeyCount is int?, so null can be sent as a case distinct from any number. As with
        /// PutLineKeyConfiguration, the reply carries a line key collection and the changed flag.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<LineKey> SetMaxLineKeyCount(int userId, Guid? originatingSubscription, UserProfileDataAdapter.LineKeyListName name, int? maxLineKeyCount, out bool changed);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<CallbackOnBusyRequest> GetCallbackOnBusyRequests(int userId);
        /// <summary>
        /// The Put operations for callback-on-busy requests, tabs, URL keys, hot keys and ringing
        /// sounds each take a nullable originating subscription and return a collection.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<CallbackOnBusyRequest> PutCallbackOnBusyRequests(int userId, Guid? originatingSubscription, ICollection<CallbackOnBusyRequest> incomingBusyRequests);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<TabInfo> GetTabConfiguration(int userId, UserProfileDataAdapter.TabListName name);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<TabInfo> PutTabConfiguration(int userId, Guid? originatingSubscription, ICollection<TabInfo> list, UserProfileDataAdapter.TabListName name);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<PhoneSettingDto> GetPhoneSettings(int userId);
        /// <summary>
        /// phoneSetting is written with its full namespace, while the matching getter's result uses
        /// the short PhoneSettingDto name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        PhoneSettingDto PutPhoneSetting(int userId, Guid? originatingSubscription, IpPbx.Configuration.Model.Info.PhoneSettingDto phoneSetting);
        /// <summary>
        /// The maximum count comes back as out maxCount next to the list. PutUrlKeys takes maxCount
        /// as its second argument, whereas PutHotKeys takes it last, so parameter order must be
        /// checked for each operation.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UrlKeyInfo> GetUrlKeys(int userId, UserProfileDataAdapter.UrlKeyListName name, out int maxCount);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<UrlKeyInfo> PutUrlKeys(int userId, int maxCount, Guid? originatingSubscription, ICollection<UrlKeyInfo> list, UserProfileDataAdapter.UrlKeyListName name);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<HotKeyInfo> GetHotKeys(int userId, UserProfileDataAdapter.HotKeyListName name, out int numberOfHotKeys);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<HotKeyInfo> PutHotKeys(int userId, Guid? originatingSubscription, ICollection<HotKeyInfo> list, UserProfileDataAdapter.HotKeyListName name, int maxCount);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<RingingSoundInfo> GetRingingSounds(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<RingingSoundInfo> PutRingingSounds(int userId, Guid? originatingSubscription, ICollection<RingingSoundInfo> incomingRingingSoundInfos, int totalNumber);
        /// <summary>
        /// SIP credentials come back only under encrypt-and-sign protection.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        TUserSipCredentialsShort GetSipCredentials(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ForwardingConfiguration GetForwardingConfiguration(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool PutForwardingConfiguration(int userId, ForwardingConfiguration forwardingconfiguration);
        /// <summary>
        /// The media encryption type is a plain int in both the getter and the setter, so the
        /// contract does not restrict its range.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        int GetDefaultMediaEncryptionType(int userId);
        [OperationContract]
        [FaultContract(typeof(TException))]
        void SetDefaultMediaEncryptionType(int userId, int defaultMediaEncryptionType);
        [OperationContract]
        [FaultContract(typeof(TException))]
        FederationConfigInfo GetFederationConfig();
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool PutChatConfiguration(int userId, ChatConfiguration chatConfiguration);
        [OperationContract]
        [FaultContract(typeof(TException))]
        ServerInfo GetServerInfo();
        [OperationContract]
        [FaultContract(typeof(TException))]
        UserFileQuotaInfo GetUserFileQuotas(int userId);
        /// <summary>
        /// Every voice message operation, whether listing, deleting or marking as viewed, requires
        /// encrypt-and-sign.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        List<VoiceMessage> GetVoiceMessages(int userId);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteVoiceMessages(List<int> callIds);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteUserVoiceMessages(int userId);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteGroupVoiceMessages(int groupId);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool SetVoiceMessageViewedAt(int callId, bool viewed);
        /// <summary>
        /// userId and groupId are both int?, so a caller may pass either one, both or neither. How
        /// each null combination is handled is left to the implementation.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool SetVoiceMessageAllViewedAt(int? userId, int? groupId, bool viewed);
        /// <summary>
        /// CallJournal is written with its full namespace, and the operation requires
        /// encrypt-and-sign.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        IpPbx.Configuration.Model.Info.CallJournal GetCallJournal(int userId);
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        NetPromoterScoreAllowed GetNetPromoterScoreAllowed();
        /// <summary>
        /// Returns the extension assignments for one user as a collection.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        ICollection<WebExtensionUserAssignment> GetWebExtensionUserAssignments(int userId);
        /// <summary>
        /// Returns the extension content as a single string, selected by both the user ID and the
        /// web extension ID.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        string GetWebExtensionContent(int userId, int webExtensionId);
    }
}
