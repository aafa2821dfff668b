/*
 * Declares the WCF service contract through which clients read and change user records and their
 * attached data, including paged user lookups, call lists, files, Active Directory owners, keys,
 * SIP and login credentials, and add-on features. The contract fixes only the wire shape of each
 * operation: its parameter and return types, whether it can send a typed TException fault, and
 * which message protection it needs. Parameter names and types become message elements, so any
 * change here changes the contract that existing clients were built against.
 */
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Transport;
using RenviLix.Transport.Users;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.ServiceModel;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// None is the default protection for every operation that does not set its own. Operations
    /// marked EncryptAndSign override it, and WCF refuses to open the service or channel if the
    /// binding cannot encrypt and sign those messages.
    /// </summary>
    [ServiceContract(ProtectionLevel = ProtectionLevel.None)]
    public interface IUserEnum
    {
        /// <summary>
        /// Ping has no FaultContract, so a client cannot catch a typed TException from it. Any
        /// failure reaches the client only as an untyped fault.
        /// </summary>
        [OperationContract]
        void Ping();

        /// <summary>
        /// Declaring FaultContract(typeof(TException)) lets the service throw
        /// FaultException&lt;TException&gt; and lets clients catch it typed. The same pattern
        /// applies to each operation below that carries it.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract, FaultContract(typeof(TException))]
        int GetCurrentUserID();

        /// <summary>
        /// The out string travels only in the response, beside the int return value. Nothing from
        /// the client's variable is sent to the service.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        int GetCurrentUserName(out string UserName);

        [OperationContract, FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract, FaultContract(typeof(TException))]
        bool HasRole(BuildInRoles role);

        [OperationContract, FaultContract(typeof(TException))]
        string[] GetPossibleIpPbxUserNames();

        [OperationContract, FaultContract(typeof(TException))]
        TimeSpan GetServerRequestTimeOut();

        [OperationContract, FaultContract(typeof(TException))]
        void Clear(Guid RowId);

        [OperationContract, FaultContract(typeof(TException))]
        TOrderBy[] getOrderByList();

        /// <summary>
        /// Because entry is ref, WCF serializes it into the request and serializes the service's
        /// value back into the response. The client's variable is replaced by that returned copy,
        /// so any changes the service makes become visible to the caller.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        void updateEntry(ref TUserEnum.TUserEntry entry, bool validateAndSave);

        /// <summary>
        /// The same ref round trip applies to the whole enum here and in reloadEnum below. A large
        /// enum is therefore serialized twice for each call.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        void updateEnum(ref TUserEnum tEnum);

        [OperationContract, FaultContract(typeof(TException))]
        void reloadEnum(ref TUserEnum tEnum);

        [OperationContract, FaultContract(typeof(TException))]
        TValueList[] getValueLists(uint ValueLists);

        [OperationContract, FaultContract(typeof(TException))]
        void deleteUserEntry(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void LockUser(int userID, bool value);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByNameFilter(Guid aRowId, int firstRow, int maxRows, string szFilter, TOrderBy[] orderByList);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByLocationFilter(Guid aRowId, int firstRow, int maxRows, int LocationID, TOrderBy[] orderByList);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByProfileFilter(Guid aRowId, int firstRow, int maxRows, int ProfileID, TOrderBy[] orderByList);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByInternalNameFilter(Guid aRowId, int firstRow, int maxRows, string szInternalName, TOrderBy[] orderByList);

        /// <summary>
        /// Unlike the name, location, profile and internal-name filters above, this lookup takes no
        /// TOrderBy list.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumUserIDFilter(Guid aRowId, int firstRow, int maxRows, int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumUserIDFilterEx(int UserID, bool forUpdate);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByNameOrH323Alias(Guid aRowId, int firstRow, int maxRows, string szFilter);

        /// <summary>
        /// The flag parameter name differs from the one in addUserByH323Name. WCF uses parameter
        /// names as message element names, so renaming either one breaks clients generated from the
        /// current contract.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByH323Alias(Guid aRowId, int firstRow, int maxRows, string szFilter, bool chekLoginPermission);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByVanityNumberName(Guid aRowId, int firstRow, int maxRows, string szFilter);

        /// <summary>
        /// Here orderByList comes before firstRow and maxRows, the reverse of the other paged
        /// filters. Arguments copied positionally from a neighbouring call will not compile or will
        /// land in the wrong slot.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByUsersWithFaxNumber(Guid aRowId, TOrderBy[] orderByList, int firstRow, int maxRows);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByLanPhonePin(Guid aRowId, int firstRow, int maxRows, string LanPhonePin);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByAutoLoginPhone(Guid aRowId, int firstRow, int maxRows, string AutoLoginPhone);

        /// <summary>
        /// Returns a single TUserEntry rather than a TUserEnum, keyed only by the Guid.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry removeUserFromDataSet(Guid aRowId);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByNTAccountName(string ntAccount);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByLongestNumber(string number);

        /// <summary>
        /// Unlike the other add operations, which return one entry, this returns an array of
        /// entries for a single account name.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry[] addUserByNTAccountName(Guid DataRowID, string ntAccount);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum getEnumByGroupID(int GroupID, TOrderBy[] orderBy);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry addUserByUserID(Guid DataRowID, int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry addUserByName(Guid DataRowID, string UserName);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry addUserByH323Name(Guid DataRowID, string H323Alias, bool checkLoginPermission);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry addUserByLanPhonePin(Guid DataRowID, string LanPhonePin);

        [OperationContract, FaultContract(typeof(TException))]
        TUserEnum.TUserEntry addUserByAutoLoginPhone(Guid DataRowID, string AutoLoginPhone);

        [OperationContract, FaultContract(typeof(TException))]
        bool IsUserId(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        TRedialItemEnum GetRedialItems(TUserEnum.TUserEntry tEntry);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteRedialItems(int UserID);

        /// <summary>
        /// RedialEntry is ref, so values the service assigns to it come back in the response.
        /// UserEntry is sent one way only.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        void AddRedialItem(TUserEnum.TUserEntry UserEntry, ref TRedialItemEnum.TRedialItemEntry RedialEntry);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteRedialItem(int RedialItemID);

        [OperationContract, FaultContract(typeof(TException))]
        TUserSituationEnum GetSituations(TUserEnum.TUserEntry tEntry);

        [OperationContract, FaultContract(typeof(TException))]
        void SetSituations(TUserEnum.TUserEntry tEntry, TUserSituationEnum situationItemList);

        [OperationContract, FaultContract(typeof(TException))]
        TUserPhoneCallListEnum GetUserPhoneCallList(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        TUserPhoneCallListEnum GetUserPhoneCallListEx(int UserID, bool OnlyNew);

        [OperationContract, FaultContract(typeof(TException))]
        bool HasUserNewPhoneCalls(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteUserPhoneCalls(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequests(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequests(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteUserPhoneCall(int UserID, int PhoneCallID);

        [OperationContract, FaultContract(typeof(TException))]
        void SetUserPhoneCallbackRequestState(int PhoneCallID, short CallBackState);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID);

        [OperationContract, FaultContract(typeof(TException))]
        void SetUserPhoneCallsViewed(int UserID, bool value);

        [OperationContract, FaultContract(typeof(TException))]
        TPhoneBookEnum GetPhoneBook(TUserEnum.TUserEntry tEntry, string name);

        [OperationContract, FaultContract(typeof(TException))]
        void SetPhoneBook(TUserEnum.TUserEntry tEntry, TPhoneBookEnum tEntries);

        [OperationContract, FaultContract(typeof(TException))]
        TUserFileNameEnum GetUserFileNames(TUserEnum.TUserEntry tEntry);

        /// <summary>
        /// tEntry is ref, so the entry the service returns after adding the file replaces the
        /// client's copy. RemoveFile below follows the same rule.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        void AddUserFile(ref TUserEnum.TUserEntry tEntry, string Name, string FileName, TFile tFile);

        /// <summary>
        /// The file bytes are returned whole in one message. The binding's maximum received message
        /// size therefore caps the size of file a client can fetch.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        byte[] GetUserFileData(int FileID);

        [OperationContract, FaultContract(typeof(TException))]
        void RemoveFile(ref TUserEnum.TUserEntry tEntry, int FileID);

        [OperationContract, FaultContract(typeof(TException))]
        TSignalRelationEnum GetSignalRelations(TUserEnum.TUserEntry tEntry);

        [OperationContract, FaultContract(typeof(TException))]
        void SetSignalRelations(TUserEnum.TUserEntry tEntry, TSignalRelationEnum signalRelationItemList);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteSignalRelation(TSignalRelationEnum.TSignalRelationEntry tSignalRelationEntry);

        /// <summary>
        /// User data is passed as a raw byte array in both directions. getUserData and setUserData
        /// are bounded by the same message size limit as file data.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        byte[] getUserData(TUserEnum.TUserEntry tEntry);

        [OperationContract, FaultContract(typeof(TException))]
        void setUserData(TUserEnum.TUserEntry tEntry, byte[] userData);

        [OperationContract, FaultContract(typeof(TException))]
        void CopyUserProfile(int sourceUserId, int targetUserId);

        [OperationContract, FaultContract(typeof(TException))]
        void WriteDefaultUserProfile(int targetUserId);

        [OperationContract, FaultContract(typeof(TException))]
        int getUTCBias(int LocationID);

        /// <summary>
        /// nextDLSTSwitchDate is out, so it exists only in the response, alongside the int bias
        /// returned by the method.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        int getUTCBiasEx(int LocationID, out DateTime nextDLSTSwitchDate);

        [OperationContract, FaultContract(typeof(TException))]
        void CheckUserFolder(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void CheckAllUsersFolder();

        [OperationContract, FaultContract(typeof(TException))]
        int GetUserLocationId(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        string[] getIntrusionNumbers(Guid RowID);

        [OperationContract, FaultContract(typeof(TException))]
        string[] GetIntrusionNumbersByUserId(int userId);

        /// <summary>
        /// The return is declared as ICollection, so the data contract serializer sends it as a
        /// plain collection. The generated client proxy may expose it as an array or a list,
        /// depending on how the proxy was built.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        ICollection<CallIntrusionInfo> GetIntrusionInfo(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        TPublicNumbersWithOwnersViewEnum GetPublicNumberWithOwnerView();

        [OperationContract, FaultContract(typeof(TException))]
        TInternalNumbersWithOwnersViewEnum GetInternalNumberWithOwnerView();

        [OperationContract, FaultContract(typeof(TException))]
        int[] GetAssignedUserCountsForFeatureProfile(int[] ProfileIDs);

        /// <summary>
        /// The current SID and a string array of older SIDs are both sent, and the result is a
        /// single int.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        int GetIpPbxUserByOwnerSID(string sid, string[] oldSids);

        [OperationContract, FaultContract(typeof(TException))]
        void SetADOwner(int UserID, string Sid);

        [OperationContract, FaultContract(typeof(TException))]
        void DeleteADOwner(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        string GetADOwner(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void AutoAssignADOwners(string[] Sids);

        [OperationContract, FaultContract(typeof(TException))]
        System.Collections.Generic.IList<string> GetADUserSids(string suggestion);

        [OperationContract, FaultContract(typeof(TException))]
        string GetADUserAccountName(string sid);

        [OperationContract, FaultContract(typeof(TException))]
        string GetADUserSid(string samAccountName);

        [OperationContract, FaultContract(typeof(TException))]
        bool AddNtAccount(int userId, string ntAccount);

        [OperationContract, FaultContract(typeof(TException))]
        bool RemoveNtAccounts(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        string[] GetNtAccounts(int userId);

        /// <summary>
        /// The key bytes are read and written under EncryptAndSign, which covers both the request
        /// and the response. DeleteStaticPSK below carries only an id and uses the contract default
        /// of None.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        byte[] GetStaticPSK(int UserID);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        void SetStaticPSK(int UserID, byte[] PSK);

        [OperationContract, FaultContract(typeof(TException))]
        bool DeleteStaticPSK(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        int GetLocalSiteID();

        [OperationContract, FaultContract(typeof(TException))]
        string[] GetUserMINs(int UserID);

        [OperationContract, FaultContract(typeof(TException))]
        void SetUserMINs(int UserID, string[] MINs);

        /// <summary>
        /// The user id is nullable, so a client may send the call with no id at all.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        void RevokeRefreshToken(int? userId);

        [OperationContract, FaultContract(typeof(TException))]
        bool DeleteTwoFactorAuthKey(int userId);

        /// <summary>
        /// The SIP credential operations from here down to DoesThirdPartySipCredentialsExist all
        /// require EncryptAndSign. This holds even for those that take no credentials and return
        /// only a bool.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        void SetSipCredentials(int userId, string sipUserId, string sipUserName, string sipPassword);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        bool DeleteSipCredentials(int userId);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        ICollection<TUserSipCredentialsShort> GetAllSipCredentials();

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        TUserSipCredentialsShort GetSipCredentials(int userId);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        TUserSipCredentialsShort GetSipCredentialsBySipUserId(string sipUserId);

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        void RemoveAllThirdPartySipCredentials();

        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        bool DoesThirdPartySipCredentialsExist();

        /// <summary>
        /// EncryptAndSign is set here because the password travels in the request.
        /// GetUserCredentials and CreateUserPasswordResetRequest below keep the contract-level
        /// protection of None.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        UserPasswordSetResult SetUserCredentials(int userId, string login, string password, bool userHasToChangePassword);

        [OperationContract, FaultContract(typeof(TException))]
        UserCredentialsInfo GetUserCredentials(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        bool DeleteUserCredentials(int userId);

        /// <summary>
        /// The string returned here travels in the response. EncryptAndSign on the operation
        /// protects that response as well as the request.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        string ResetUserCredentials(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        UserPasswordResetRequestResult CreateUserPasswordResetRequest(int userId);

        /// <summary>
        /// This setter and SetUserCredentialsLogin below use the contract default of None, even
        /// though the login name travels in the request.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        bool SetUserCredentialsExpired(int userId, bool value);

        [OperationContract, FaultContract(typeof(TException))]
        bool SetUserCredentialsLogin(int userId, string login);

        [OperationContract, FaultContract(typeof(TException))]
        List<Feature> GetPossibleAddOnFeaturesForUser(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        List<Feature> GetCurrentAddOnFeaturesForUser(int userId);

        [OperationContract, FaultContract(typeof(TException))]
        bool AssignAddOnFeaturesForUser(int userId, Guid featureId);

        /// <summary>
        /// Takes a list of feature Guids and returns an int, unlike AssignAddOnFeaturesForUser,
        /// which takes one Guid and returns a bool.
        /// </summary>
        [OperationContract, FaultContract(typeof(TException))]
        int RetainAddOnFeaturesForUser(int userId, List<Guid> featureIds);

        [OperationContract, FaultContract(typeof(TException))]
        bool AssignAddOnFeatureToUsers(Guid featureId, List<int> userIds);

        [OperationContract, FaultContract(typeof(TException))]
        List<int> GetUsersWithAddOnFeature(Guid featureId);

        /// <summary>
        /// The user information of administrators is returned only over an encrypted and signed
        /// message.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        ICollection<UserInfo> GetUserInfoFromAdministrators();

        /// <summary>
        /// The password is sent in the request, which is why this operation sets EncryptAndSign.
        /// The method returns an int.
        /// </summary>
        [OperationContract(ProtectionLevel = ProtectionLevel.EncryptAndSign), FaultContract(typeof(TException))]
        int CreateOrUpdateServiceUser(string loginName, string password, string serviceName, string host);
    }
}
