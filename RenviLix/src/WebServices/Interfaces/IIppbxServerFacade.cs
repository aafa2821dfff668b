using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbxCDSLib.Configuration.Client.JsonModels;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using RenviLix.Server.Messages;
using RenviLix.Transport;
using RenviLix.Transport.IppbxServer;
using Membership = IpPbx.Configuration.Controller.Model.Membership;
using SignalRelation = IpPbx.Configuration.Controller.Model.SignalRelation;
using GroupEntry = IpPbx.Configuration.Controller.Model.GroupEntry;

namespace RenviLix.WebServices.Interfaces
{
	/// <summary>
	/// Messages on this contract carry no WCF signing or encryption by default; only operations
	/// that set ProtectionLevel.EncryptAndSign themselves ask for protected messages, and a binding
	/// that cannot give that protection fails those operations instead of sending them in plain
	/// form.
	/// </summary>
	[ServiceContract( ProtectionLevel = System.Net.Security.ProtectionLevel.None )]
	public interface IIppbxServerFacade
	{

		/// <summary>
		/// Declares no fault contract, so an exception thrown here reaches the client as a generic
		/// FaultException, not as a typed TException fault.
		/// </summary>
		[OperationContract()]
		void Ping();

		[OperationContract()]		
		[FaultContract(typeof(TException))]
		string[] GetSupportedClientVersions();
		
		[OperationContract()]
		[FaultContract(typeof(TException))]
		int GetCurrentUserID();

		/// <summary>
		/// Returns the id and passes the name back through the out parameter, so callers get both
		/// in a single round trip.
		/// </summary>
		[OperationContract()]
		[FaultContract(typeof(TException))]
		int GetCurrentUserName(out string UserName);

		[OperationContract()]
		[FaultContract(typeof(TException))]
		void CheckVersion();
		
		[OperationContract()]
		[FaultContract(typeof(TException))]
		bool HasRole( BuildInRoles role );

		[OperationContract()]
		[FaultContract(typeof(TException))]
		string[] GetPossibleIpPbxUserNames();

		[OperationContract()]
		[FaultContract(typeof(TException))]
		TimeSpan GetServerRequestTimeOut();

		[OperationContract()]
		[FaultContract(typeof(TException))]
		string GetCurrentThreadOwner();
		
		/// <summary>
		/// The uint parameter has a plural name and may select several value lists in one request;
		/// the meaning of its bits is not fixed by this contract.
		/// </summary>
		[OperationContract()]
		[FaultContract(typeof(TException))]
		TValueList[] getValueLists( uint ValueLists );

		/// <summary>
		/// Retrieve an access token with VelvoDex scope via ROPC
		/// </summary>
		[OperationContract( ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign )]
		[FaultContract( typeof( TException ) )]
		string GetVelvodexAccessToken();
		
		/// <summary>
		/// The out parameters report how many entries and prefixes could match and the number that
		/// results; ReturnAllPossible controls whether the returned enum holds every candidate or
		/// not.
		/// </summary>
		[OperationContract()]
		[FaultContract(typeof(TException))]
		TMatchingRoutedNumberEnum GetMatchingRoutedNumberEntries( 
				string number,
				string numberServerRepresentation,
                int callingPartyID, int   callingPartyType, 
                string  callingPartyNumber,
				DateTime dateTime, bool ReturnAllPossible,
                out int PossibleMatchingEntries, out int PossibleMatchingPrefixes,
                out string resultingNumber );

		[OperationContract()]
		[FaultContract(typeof(TException))]
		TNumberOwnerListEnum GetMatchingNumberOwners( int callingPartyID, int callingPartyType,
				string number, bool includePublicNumbers, bool includeInternalNumbers, 
				out int PossibleHits, out bool IsNumberConfiguredOnTrunk );

        /// <summary>
        /// Extends GetMatchingNumberOwners with mobile and external number flags; the older
        /// operation stays in place so existing clients keep working.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNumberOwnerListEnum GetMatchingNumberOwnersEx(int callingPartyID, int callingPartyType,
            string number, bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers, bool includeExternalNumbers, 
            out int PossibleHits, out bool IsNumberConfiguredOnTrunk);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        int[] GetSimpleNumberOwnerList( string number, bool includePublicNumbers, bool includeInternalNumbers, bool includeMobilePhoneNumbers );

        /// <summary>
        /// The request array is passed by ref, so results come back in the same elements the caller
        /// sent and the whole array is serialized both ways.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void GetMultipleMatchingNumberOwners( ref TMatchingNumberOwnerRequest[] requests);

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TSignalRelationForUser GetSignalRelations( int iUserID, bool bOnlyLocal, out int iLocalSiteID );

        /// <summary>
        /// Batched form of GetSignalRelations that returns one entry per requested id with one
        /// shared local site id, saving a round trip per user.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TSignalRelationForUser[] GetMultipleSignalRelations(int[] UserIDs, bool bOnlyLocal, out int iLocalSiteID);


        /// <summary>
        /// Both results come back through out parameters in one call so memberships and relations
        /// are read together.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void GetAllSignallingData(out Membership[] memberships, out SignalRelation[] relations);
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPBXPhonebookEnum GetPBXPhonebook( string nameFilter, bool showHidden );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNamesByNumberEnum GetNamesByNumber( string numberFilter, bool showHidden, int UserID );
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetNameByNumberNew(string numberFilter, int userId, out NameByNumberMatchType matchType, out bool hiddenNumber);

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void InitDatabase();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void InitLicensing();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetConfigurationLoadConfirmation( string service, bool withoutErrors );


        [OperationContract()]
        [FaultContract(typeof(TException))]
        TProviderProfileEnum GetAllProviderProfiles();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TProviderProfileEnum GetProviderProfileByID( string providerID );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TProviderProfileEnum GetProviderProfileByPortBundleType( int Type );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNumberProfileEnum GetAllNumberFormatProfiles();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNumberProfileEnum GetNumberFormatProfileByID( string providerID );


        [OperationContract()]
        [FaultContract(typeof(TException))]
        DateTime GetNextRoutingChangeTime();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        DateTime GetNextRoutingChangeTimeForPort( int PortID );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetAllPorts();

        /// <summary>
        /// ICollection&lt;int&gt; is serialized by WCF as a collection contract, so the client
        /// proxy may see an array or a list depending on how it was generated.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        ICollection<int> GetAllPortIds( );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsByName( string Name );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsBySIPUserID( string SIPUserID );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsBySIPUserName( string SIPUserName );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsByPortID( int PortID );

        /// <summary>
        /// could return several ports if public number appears with several extensions
        /// public number/external number
        /// zero or one port
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsByMatchingPublicNumber( string PublicNumber );

        /// <summary>
        /// return port port selection information
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortSelectionEnum GetPortSelection( int PortBundleID, int CallingPartyID, 
                                    int callingPartyType, string CallingNumber, string CalledParty);

        /// <summary>
        /// return port port selection information
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortSelectionEnum GetPortSelectionEx( int PortBundleID, int OriginatingPartyID,
                                        int OriginatingPartyType, string OriginatingNumber,
                                        int RedirectingPartyID, string RedirectingNumber,  
                                        string CalledParty, string NetworkSrcNumber);

        /// <summary>
        /// IsPublicNumberConfiguredOnTrunk
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool IsPublicNumberConfiguredOnTrunk(string PublicNumber, out bool Ambiguous);
        
        /// <summary>
        /// Returns a list of ports that send login requests with accounts of this
        /// user.
        /// </summary>
        /// <param name="gLoginID">user guid</param>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TPortEnum GetPortsByLoginID( System.Guid gLoginID );
        
        
        /// <summary>
        /// Returns a List of known nt accounts
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TUserNTAccountEnum getAllUserNTAccounts();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool SetUserAutoLoginPhone( int UserID, string AutoLoginPhone );
        
        
        
        /// <summary>
        /// Three values come back through out parameters; the method's own return type is void.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void  GetSchemaVersion( out string SchemaVer, out string SchemaDate, out int OldVersions);

        [OperationContract()]
        [FaultContract(typeof(TException))]
        int GetCurrentDBSchema();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        DateTime GetCurrentDBSchemaDate();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        int GetDatabaseEngine( );
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNumberMappingEnum getNumberMappings( int UserID );
        


        /// <summary>
        /// Results in userfound=false groupfound=false foundentryid=-1 if number is not found. 
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void GetPublicNumberOwner(string PublicNumber, out bool userFound, out bool groupFound, out int FoundEntryID, out string FoundName);

        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetMatchingPublicNumber(int UserID, int PortID, int PortBundleID, string InternalNumber);
    
    
        [OperationContract()]
        [FaultContract(typeof(TException))]
        GetAllowedInternalNumberListReturnModel[] GetAllAllowedInternalNumbers(bool includeGroups);


        /// <summary>
        /// Features is passed by ref and filled in on the server, so the caller's array is replaced
        /// by the returned one.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string FillFeatureList(int UserID, ref TFeature[] Features);



        [OperationContract()]
        [FaultContract(typeof(TException))]
        TFeatureProfile[] GetAllFeatureInfo();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<UserAddOnFeature> GetUserAddOnFeatures(int userId);

        /// <summary>
        /// Returns a TUserEnum object containing all users
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TUserEnum GetUserEnum();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        ICollection<int> GetAllUserIds();

        /// <summary>
        /// Returns a subtable of users
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TUserEnum.TUserEntry[] GetUserView( int QueryType, object value, bool CheckPermission );
        
        
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        int[] GetUserByVanitiyNumberAndExistingFile(string VanityNumber, string FileName, string FileCategory, bool bIncludeHiddenFiles, bool bIncludePrivateFiles);


        /// <summary>
        /// If "MOC Server Enable Unified Extension" is idle, no array is created (=Empty Array) and false is returned
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool[] GetMEUEnabledFlags(int[] UserIDs);



        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<NumMessages> GetAllMessageCounts();



        [OperationContract()]
        [FaultContract(typeof(TException))]
        NumMessages GetUserMessageCounts(int userId);
        
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        int     addEditablePhoneBookEntry (string Name, string Number, string SearchNumber, string Description, bool  Hide);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void    modifyEditablePhoneBookEntry (int  EntryID, string Name, string Number, string SearchNumber, string Description, bool   Hide);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void       deleteEditablePhoneBookEntry (int   EntryID);
        

        
        /// <summary>
        /// returns false, if another call with SAME PhoneCallID is already in database
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool AddUserPhoneCall(int ipPbxPhoneCallID, int userId, CallParty callingParty, SPCState callState, DateTime dateTime, CallParty calledParty, CallParty connectedParty, DateTime connectedDate, DateTime endDate);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void AddUserPhoneCallbackRequest(int IpPbxPhoneCallID, int UserID, string CalledNumber, string CalledName, int CalledUserID, SPCState State);
        

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallState(int UserID, int IpPbxPhoneCallID, SPCState State);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetUserPhoneCallbackRequestState(int IpPbxPhoneCallID, SPCBState State);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void DeleteUserPhoneCallbackRequestByPeers( int UserID1, int UserID2 );


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void GetNewOldPhoneCallCount( int iUserID, out int newCallCount, out int oldCallCount );
         
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TRedialItemEnum GetRedialItemEnum();


        /// <summary>
        /// The redial entry is passed by ref, so any values the server sets on it are returned in
        /// the caller's variable.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void AddRedialItem( int UserID, ref TRedialItemEnum.TRedialItemEntry RedialEntry);
        
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        VoiceMessageServerDefaultSettings GetVoiceMessageServerDefaultSettings();
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool AddVoiceMessage(IpPbx.Configuration.Model.Parameters.NewVoiceMessageParameters newVoiceMessageParameters);
        
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool AddVoiceNotice(IpPbx.Configuration.Model.Parameters.NewVoiceNoticeParameters newVoiceNoticeParameters);
        
        

        /// <summary>
        /// If VoiceMessage Count >= VoiceMessage QUOTA then delete Oldest VoiceMessage
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool DeleteOldestUserVoiceMessage(int userId, string reason);
        
        

        /// <summary>
        /// If VoiceMessage Count >= VoiceMessage QUOTA then delete Oldest VoiceMessage
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool DeleteOldestGroupVoiceMessage(int groupId, string reason);
        
        

        /// <summary>
        /// Voice message operations set EncryptAndSign so that message lists, file ids and
        /// deletions are only exchanged on a binding that signs and encrypts them; removing the
        /// setting lets them go out unprotected on this contract.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        List<VoiceMessage> GetUserVoiceMessages(int userId);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        List<VoiceMessage> GetGroupVoiceMessages(int groupId);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteVoiceMessage(int callId);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteUserVoiceMessages(int userId);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        void DeleteGroupVoiceMessages(int groupId);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool SetVoiceMessageViewedAt(int callId, bool viewed, int viewedByUserId, string viewedByFallback);
        

        /// <summary>
        /// Both ids are nullable so the same call can mark messages for a user, for a group, or for
        /// whichever of the two is given.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool SetVoiceMessageAllViewedAt(int? userId, int? groupId, bool viewed, int viewedByUserId, string viewedByFallback);

        /// <summary>
        /// Forwards a VoiceMessageCallHistory to user and/or group.
        /// If newFile is supplicated, this file will be copied to new location.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool ForwardVoiceMessage(int callId, int forwardToUserId, int forwardToGroupId, int newCallId, Guid newFileId, string newCallingName);


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        Guid GetVoiceMessageFileId(int callId);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        TLocationEnum GetLocationEnum();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        TLocationEnum.TLocationEntry[] GetLocationByID(int LocationID);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetLocationUndeliverableCallsNumberByID(int LocationID);



        [OperationContract()]
        [FaultContract(typeof(TException))]
        RecordingCodecType[] GetRecordingCodecs();
        
        

        
        /// <summary>
        /// The name states that the login id is invalidated by this call, so a second call with the
        /// same Guid should not be counted on to return the same user id.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        int GetUserIDAndInvalidateLoginID(Guid LoginID, IpPbx.Model.Info.LoginIdType type);


        /// <summary>
        /// The returned Guid is sent with the contract default protection level.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]		
        Guid ResetPortLoginID( int UserID );


        [OperationContract()]
        [FaultContract(typeof(TException))]
        int GetTrunkIDByLoginID(Guid LoginID);



        /// <summary>
        /// The returned byte array demands EncryptAndSign, like the credential and certificate
        /// operations.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]		
        byte[] ResetDynamicUserPSK( int UserID );


        /// <summary>
        /// Same protection level as ResetDynamicUserPSK: EncryptAndSign.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]		
        byte[] ResetDynamicPortPSK( int PortID );



        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetFastDialDestination( string mobileId );
        
        

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void FullSync( bool Public, bool Internal );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        TSiteContext[] GetAllPresenceContexts();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetFreeStatusText( int iUserID );

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetFreeStatusText( int iUserID, string strText );

        /// <summary>
        /// The expiration date lets the away and do-not-disturb flags lapse on their own;
        /// GetRichPresenceInfo does not return this date.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetRichPresenceInfo( int iUserID, bool bIsAway, bool bDoNotDisturb, DateTime dExpirationDate );


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void GetRichPresenceInfo( int iUserID, out bool bIsAway, out bool bDoNotDisturb );





        /// <summary>
        /// User number mappings are the return value and internal mappings the out parameter, both
        /// read in the same call.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TUserNumberMapping[] GetAllUserNumberMappings(out TUserInternalNumberMapping[] internalUserMappings);

        
        
        /// <summary>
        /// Determines whether the specified ICallingPartyID is call allowed.
        /// </summary>
        /// <param name="iCallingPartyID">The ICalling party ID.</param>
        /// <param name="iCallingPartyType">Type of the ICalling party.</param>
        /// <param name="sNumber">The Number.</param>
        /// <param name="sPublicAccessPrefix">The Public access prefix.</param>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool IsCallAllowed(Int32 iCallingPartyID, Int32 iCallingPartyType, String sNumber, String sPublicAccessPrefix);



        /// <summary>
        /// Returns list of MINs (with application ID) for the specified user ID.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string[] GetUserMINs(int UserID);
    
    
        /// <summary>
        /// Sets list of MINs (with application ID) for the specified user ID.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetUserMINs(int UserID, string[] MINs);
    
    
        /// <summary>
        /// Returns list of Parallel Call Numbers for the specified user ID.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string[] GetUserParallelCalls(int UserID);
    
    
        /// <summary>
        /// Sets list of Parallel Call Numbers for the specified user ID.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetUserParallelCalls(int UserID, string[] Numbers);
    
        
        
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TSyncPortsViewEnum GetSyncPortsView();
        
        
        /// <summary>
        /// Return the local SiteID
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        int GetThisSiteID();
        

        /// <summary>
        /// Returns the connected Site Enum from the given Site Guid from the SignalRelay Config.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TConnectedSiteEnum.TConnectedSiteEntry GetConnectedSiteBySiteGuid(Guid siteGuid);
        

        /// <summary>
        /// Returns the connected Site Enum from the given SiteId.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TConnectedSiteEnum.TConnectedSiteEntry GetConnectedSiteBySiteId(int siteId);


        /// <summary>
        /// Returns the connected Sites from the SignalRelay Config.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TConnectedSiteEnum GetConnectedSites();






        /// <summary>
        /// Returns the number of possible hits if GetMatchingNumberOwners would be called of multiple VELVODEX databases using the DB sharing proxy.
        /// </summary>
        /// <param name="number">Number to be searched for.</param>
        /// <param name="searchPublicNumbers">If the search shall return user/group objects with matching public number.</param>
        /// <param name="searchInternalNumbers">If the search shall return user/group objects with matching internal number.</param>
        /// <param name="searchMobileNumbers">If the search shall return user/group objects with matching mobile number.</param>
        /// <param name="searchExternalNumbers">If the search shall return user/group objects with matching external number.</param>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        TNumberPossibleHitsResult GetNumberPossibleHits(string number, bool searchPublicNumbers, bool searchInternalNumbers, bool searchMobileNumbers, bool searchExternalNumbers);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        int IncreaseVoicemail(int userID);



        [OperationContract()]
        [FaultContract(typeof(TException))]
        int SetNewVoicemailNum(int userID, int number);
        
        

        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetDefaultForwardingEnabled(int userID, bool value);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetDefaultForwardingNumber(int userID, string number);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardOnBusyEnabled(int userID, bool value);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardOnBusyNumber(int userID, string number);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardOnNoAnswerEnabled(int userID, bool value);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardOnNoAnswerNumber(int userID, string number);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardOnNoAnswerTimeout(int userID, int timeout);
        
        
        /// <summary>
        /// Sets the whole forwarding configuration in one call, in place of the separate
        /// Set...Enabled, Number and Timeout operations.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetForwardingConfig(int userID, IpPbx.Configuration.Model.Parameter.ForwardingConfigParameters parameters);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetVoiceMailFile(int userID, string voiceMailFile);
 
       
        /// <summary>
        /// The int parameter is named voiceMailFile but, by the method name, holds the recording
        /// length.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetVoiceMailRecLen(int userID, int voiceMailFile);




        /// <summary>
        /// Sets the email address
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetEmailAddress(int userID, string emailAddress);




        /// <summary>
        /// Sets the Lan Phone Pin
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetLanPhonePin(int userID, string pin);




        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<GroupEntry> GetAllGroups();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool SetGroupCallDeliveryDisabledFlag(int groupId, int userId, bool value);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        void ResetGroupCallDeliveryDisabledFlag(int? groupId);
        
        
        
        /// <summary>
        /// deliver thumbprints of our certificates to a client that wants to whitelist
        /// the remote certificate store
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string[]  GetThumbprints() ;



        /// <summary>
        /// Returns the root and server-certificate
        /// If the root cert is not readable the return value is false and Certificates
        /// remains unchanged.
        /// Certificates is an xml document with 2 base64 sections:
        /// <certificates>
        ///    <rootcert>base64 section</rootcert>
        ///    <servercert>base64 section</servercert>
        /// </certificates>
        /// The base64 seclion are created by converting the certificate store entry
        /// with crt.RawData)
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool GetRootAndServerCertificate(out string Certificates);
        
        



        /// <summary>
        /// SIP credentials are only returned on operations that require EncryptAndSign; keep this
        /// level on any new operation that hands out credentials or keys.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<SipCredentials> GetAllSipCredentials();


        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<SipCredentials> GetUserSipCredentials(int userId);




        /// <summary>
        ///  Get all client versions for all VELVODEX users
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        ICollection<UserEntryUaCsta> GetUserEntriesUaCsta();


        /// <summary>
        /// Get client version for user by given user id
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        UserEntryUaCsta GetUserEntryUaCstaByUserId(int userId);



        /// <summary>
        /// Returns all LORVENIA device infos which are available in the IPPBX Master DB.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfos();


        /// <summary>
        /// Returns all LORVENIA device infos which are related to the given user ID.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<LorveniaDeviceInfo> GetLorveniaDeviceInfosByUserId(int userId);


        /// <summary>
        /// Returns the register_failed webpage (Content-Type: text/html) for the given MAC address.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        string GetLorveniaRegisterFailedContent(string macAddress);


        /// <summary>
        /// Updates a LORVENIA device info and adds a new entry if the device entry is not yet available.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgentInfo(string hardwareId, SipUserAgentInfo info);


        /// <summary>
        /// Updates a LORVENIA device info and adds a new entry if the device entry is not yet available.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgentString(string hardwareId, string sipUserAgentString);


        /// <summary>
        /// Get software devices for user.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        ICollection<UserSoftwareDevice> GetUserSoftwareDevices(int? userId);


        /// <summary>
        /// Put software device of user, update if it already exists.
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool PutUserSoftwareDevice(UserSoftwareDevice device);


        /// <summary>
        /// Returns the current server type.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        ServerType GetCurrentServerType();


        /// <summary>
        /// Writes CDRs to database
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void WriteCallDetailRecords(ICollection<CallDetailRecord> records);

        /// <summary>
        /// Returns meta-data associated to CDR csv file export
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        CallDetailRecordFileMetaData GetCallDetailRecordFileMetaData();

        /// <summary>
        /// Sets meta-data associated to CDR csv file export
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetCallDetailRecordFileMetaData(CallDetailRecordFileMetaData data);


        /// <summary>
        /// Retrieves Service specific settings from database 
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<ServiceSetting> GetServiceSettings(string service, string hostname);


        /// <summary>
        /// Stores Service specific settings to database
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void SetServiceSettings(List<ServiceSetting> settings);


        /// <summary>
        /// Deletes Service specific setting
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        void DeleteServiceSetting(string serviceName, string hostName, string key);


        /// <summary>
        /// Create a new trunk call recording entry
        /// </summary>
        [OperationContract(ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign)]
        [FaultContract(typeof(TException))]
        bool AddTrunkRecording(NewTrunkRecordingParam param);


        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<UserFileQuotaInfo> GetAllUserFileQuotas();


        [OperationContract()]
        [FaultContract(typeof(TException))]
        UserFileQuotaInfo GetUserFileQuotas(int userId);


        /// <summary>
        /// Returns the mail sender address configured in the customer database
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetMailSenderAddress();

        [OperationContract()]
        [FaultContract(typeof(TException))]
        CalendarBasedRoutingInfo GetCalendarBasedRoutingInfo();



        /// <summary>
        ///  Put persistent script variable
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        PersistentScriptVariable PutPersistentScriptVariable(PersistentScriptVariable persistentVariable);


        /// <summary>
        /// Get persistent script variable
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        PersistentScriptVariable GetPersistentScriptVariable(PersistentScriptVariableQueryParameters queryParameters);


        /// <summary>
        /// Returns only the value string, with the same query parameters as
        /// GetPersistentScriptVariable.
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        string GetPersistentScriptVariableValue(PersistentScriptVariableQueryParameters queryParameters);


        /// <summary>
        /// Delete persistent script variable
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        bool DeletePersistentScriptVariable(PersistentScriptVariableQueryParameters parameters);

        /// <summary>
        /// Get all Teams configured users
        /// </summary>
        [OperationContract()]
        [FaultContract(typeof(TException))]
        List<TeamsDirectRoutingUserInfo> GetTeamsDirectUserList();
    }
}
