/*
 * Declares the COM-visible presence contract: the service-type and busy-status enums, the main
 * presence manager interface, the site subscription interface and a publication interface. Each
 * interface carries a fixed Guid, so COM clients bind to a stable interface ID. Object parameters
 * are marshaled as IDispatch, so late-bound callers can pass their subscription callback objects.
 * Results come back as return values or through out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace IpPbxPresMgr
{
	/// <summary>
	/// Enumerates service types for presence notifications.
	/// </summary>
	[ComVisible(true)]
	public enum ServiceType
	{
		/// <summary>
		/// No service type
		/// </summary>
		None = 0x0,
		/// <summary>
		/// Voice service type
		/// </summary>
		Voice = 0x1,
		/// <summary>
		/// Voice mail service type
		/// </summary>
		VoiceMem = 0x2,
		/// <summary>
		/// Messenger service type
		/// </summary>
		IM = 0x4
	}


	/// <summary>
	/// Enumerates statuses (availability) of users.
	/// </summary>
	[ComVisible(true)]
	public enum BusyStatus
	{
		/// <summary>
		/// User is free
		/// </summary>
		Free = 0,

		/// <summary>
		/// User is busy
		/// </summary>
		Busy = 1,

		/// <summary>
		/// User is not to be disturbed
		/// </summary>
		Disabled = 2,

		/// <summary>
		/// User is not signed on to the IP PBX
		/// </summary>
		NotLoggedIn = 3
	}



	/// <summary>
	/// The Guid fixes this interface's COM ID. Changing it, or reordering or editing members,
	/// changes the layout that COM clients bound to this interface expect.
	/// </summary>
	[ComVisible(true)]
	[Guid("f8e555bd-4c00-11d3-80bc-00105a653379")]
	public interface IPresenceManager
	{
		Boolean Setup(Boolean bReplace);

		/// <summary>
		/// The intersite subscription manager arrives as an IDispatch object, so it is typed Object
		/// here and is not a managed interface.
		/// </summary>
		Boolean Init([MarshalAs(UnmanagedType.IDispatch)] Object cIntersiteSubscriptionManager, Boolean bIsMasterOrStandalone);

		void Stop();

		void SetActiveState(Boolean bIsActiveState);

		void RegisterTrunkDevice(Int32 iTrunkID, String strDeviceSessionID, String strIPAddress, Int32 iDeviceType, String strVersionString, String MacAddress, Int64 iLoginTimeUTC);

		void UnregisterTrunkDevice(Int32 iTrunkID, String strDeviceSessionID);

		/// <summary>
		/// Returns a BusyStatus, whose numbers 0 to 3 are part of what COM callers see.
		/// </summary>
		BusyStatus GetBusyState(Int32 iUserID, String sInternalNumber);

		Boolean IsDeviceInStateAvailable(Int32 iUserID, String sSessionID);

		/// <summary>
		/// iPrivateBytes is an out parameter, so every implementation must assign it before
		/// returning.
		/// </summary>
		void CreateTestRepository(Int32 times, out Int32 iPrivateBytes);

		/// <summary>
		/// Hands the manager back through an out parameter marshaled as IDispatch rather than as a
		/// typed return value.
		/// </summary>
		void GetSiteSubscriptionManager([MarshalAs(UnmanagedType.IDispatch)] out Object iSiteSubscriptionManager);

		/// <summary>
		/// SpeakingState is a plain Int32, so nothing in this contract limits its range.
		/// </summary>
		void SetSpeakingState(Int32 iUserID, Guid gDeviceInfoID, Int32 SpeakingState);

		Boolean IsDirectCallAllowedToUser(Int32 iFromUserID, Int32 iToUserID);

		Boolean IsDirectCallAllowedToAddress(Int32 iFromUserID, String sNameOrNumber);

		/// <summary>
		/// Returns the state as an Int32 rather than as a BusyStatus.
		/// </summary>
		Int32 GetSimpleUserState(String sNameOrNumber);

		Int32 GetSimpleUserStateById(Int32 iUserID);

		Int32 GetSimpleUserStateWithAuthorization(Int32 iRequestingUserID, String sNameOrNumber);

		/// <summary>
		/// This is a positional COM signature. Adding, removing or reordering any of its fifteen
		/// parameters changes the method for COM callers.
		/// </summary>
		void RegisterUserDevice(Int32 iUserID, String strDeviceSessionID, String strDeviceName, String strIPAddress, String strPrivateIPAddress, Int32 iDeviceType, String strVersion, String MacAddress, Boolean bIsCTI, Int64 iLoginTimeUTC, String strLanguage, String strOS, String OSVersion, String strPlainUserAgent, Boolean bIsViaRemoteConnector);

		void UnregisterUserDevice(Int32 iUserID, String strDeviceSessionID);

		void SetSpeakingState2(Int32 iUserID, String strDeviceSessionID, Int32 SpeakingState);

		String GetFreeStatusText(Int32 iRequestingUserID, String sNameOrNumber);

		String GetUserFreeStatusTextByUserID(Int32 iUserID);

		String GetUserFreeStatusTextByNameOrNumber(String sNameOrNumber);

		/// <summary>
		/// Returns a bool plus two out values. Both out parameters must be assigned even when the
		/// result is false.
		/// </summary>
		Boolean IsUserInAppointment(Int32 iUserID, out Boolean bIncludesFederatedAppointments, out Int32 iShowAs);
	}

	/// <summary>
	/// Fixed COM ID for the subscription interface. Its callback objects are passed in as
	/// IDispatch, so the interface never names their types.
	/// </summary>
	[ComVisible(true)]
	[Guid("f8e555be-4c00-11d3-80bc-00105a653379")]
	public interface ISiteSubscriptionManager
	{
		void SubscribeByUserID(Int32 iSubscriberUserID, Int32 iUserID, [MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp, Int32 iTimeoutInSeconds, Boolean bIgnoreStatusRelation);

		/// <summary>
		/// Besides subscribing, it returns an Int32 through iSubscribedUserID.
		/// </summary>
		void SubscribeByNameOrNumber(Int32 iSubscriberUserID, String sNumberOrName, [MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp, Int32 iTimeoutInSeconds, Boolean bIgnoreStatusRelation, out Int32 iSubscribedUserID);

		void SubscribeIntersiteSyncData(String sSourceHost, [MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp, Int32 iTimeoutInSeconds);

		void SubscribeIntersitePresence(Guid gAddressedSiteID, String sAddressedHost, String sSourceHost, [MarshalAs(UnmanagedType.IDispatch)] Object cIntersiteSubscriptionDisp, Int32 iTimeoutInSeconds);

		void ReSubscribe([MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp);

		void ReSubscribeIntersite([MarshalAs(UnmanagedType.IDispatch)] Object cIntersiteSubscriptionDisp);

		void UnSubscribe([MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp);

		void ReceivePresencePublication(Int32 iUserID, UInt32 uiDeviceID, String sPresencePublicationDocument);

		void UnSubscribeAll();

		/// <summary>
		/// Adds bSignalAlertingState and three out Int32 values next to SubscribeByNameOrNumber,
		/// whose signature stays unchanged.
		/// </summary>
		void SubscribeByNameOrNumber2(Int32 iSubscriberUserID, String sNumberOrName, [MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp, Int32 iTimeoutInSeconds, Boolean bIgnoreStatusRelation, Boolean bSignalAlertingState, out Int32 iSubscribedEntityType, out Int32 iSubscribedSiteID, out Int32 iSubscribedEntityID);

		/// <summary>
		/// Adds bSignalAlertingState next to SubscribeByUserID and leaves that method's signature
		/// unchanged.
		/// </summary>
		void SubscribeByUserID2(Int32 iSubscriberUserID, Int32 iUserID, [MarshalAs(UnmanagedType.IDispatch)] Object cSubscriptionDisp, Int32 iTimeoutInSeconds, Boolean bIgnoreStatusRelation, Boolean bSignalAlertingState);
	}

	/// <summary>
	/// Fixed COM ID for the publication interface.
	/// </summary>
	[ComVisible(true)]
	[Guid("f8e555c0-4c00-11d3-80bc-00105a653379")]
	public interface IPublication
	{
		Boolean ReceivePublicationForUserByNumberOrName(String sNumber, String szPubication);

		Boolean ReceivePublicationForUserByID(Int32 iUserID, String szPubication);
	}
}
