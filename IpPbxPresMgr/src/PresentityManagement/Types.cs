namespace IpPbxPresMgr.PresentityManagement
{
	/// <summary>
	/// Enumerates device and application types in the SIP IPPbx.
	/// </summary>
	enum DeviceType
	{
		/// <summary>
		/// SIP IPPbx user application
		/// </summary>
		COMClient = 1,

		/// <summary>
		/// SIP IPPbx user application
		/// </summary>
		H323Client = 2,

		/// <summary>
		/// SIP IPPbx system communication board in an IPPbx
		/// </summary>
		IP600 = 3,

		/// <summary>
		/// SIP IPPbx H.323 gateway
		/// </summary>
		Gateway = 4,

		/// <summary>
		/// SIP IPPbx ISDN gateway
		/// </summary>
		ISDN = 5,

		/// <summary>
		/// SIP IPPbx gateway for SDS service
		/// </summary>
		Script = 6,

		/// <summary>
		/// Reserved
		/// </summary>
		Reserved,

		/// <summary>
		/// SIP terminal device OpenStage 15/40/60
		/// </summary>
		PhoneL6xx,

		/// <summary>
		/// One of deprecated SIP terminal devices (L61, OpenStage 20E and OpenStage 20)
		/// </summary>
		PhoneL6x,

		/// <summary>
		/// SIP IPPbx user application (CTI-Link, remote WAN-Link)
		/// </summary>
		Link,

		/// <summary>
		/// SIP IPPbx user application
		/// </summary>
		RemoteLink,

		/// <summary>
		/// SIP IPPbx conference
		/// </summary>
		Conference,

		/// <summary>
		/// Velvodex it! (obsolete)
		/// </summary>
		VelvodexIt,

		/// <summary>
		/// Velvodex it! CTI master (obsolete)
		/// </summary>
		VelvodexItCTIMaster,

		/// <summary>
		/// Velvodex it! now (obsolete)
		/// </summary>
		VelvodexItNow,

		/// <summary>
		/// Reserved
		/// </summary>
		Reserved2,

		/// <summary>
		/// MEM for CMPlus (obsolete)
		/// </summary>
		MEM,

		/// <summary>
		/// MEM for CMPlus (obsolete)
		/// </summary>
		MEU,

		/// <summary>
		/// SIP IPPbx 3pcc device or service (obsolete B2BUA-based third-party call control)
		/// </summary>
		_3pccService,

		/// <summary>
		/// SIP IPPbx virtual device or service
		/// </summary>
		_3pccVirtualDevice,

		/// <summary>
		/// SIP IPPbx terminal device OpenStage T or Velvodex Fax Server
		/// </summary>
		PhoneLORVENIA,

		/// <summary>
		/// Velvodex for Mac (Desktop App for macOS)
		/// </summary>
		DesktopAppMacOS,

		/// <summary>
		/// Velvodex Mobile App for Android
		/// </summary>
		MobileAppAndroid,

		/// <summary>
		/// Velvodex Mobile App for iOS (iPhone or iPad)
		/// </summary>
		MobileAppIOS,

		/// <summary>
		/// SIP terminal DECT HS/Mobile Devices 5xx
		/// </summary>
		Dect5xx,

		/// <summary>
		/// SIP terminal DECT HS/Mobile Devices 8xx
		/// </summary>
		Dect8xx,

		/// <summary>
		/// 3rd-party SIP client (instead of HMD for large numbers)
		/// </summary>
		SIPClient3rdPty,

		/// <summary>
		/// 3rd-party SIP client (B2BUA-based third-party call control)
		/// </summary>
		SIPClient3rdPtyExtended,

		/// <summary>
		/// Reserved
		/// </summary>
		SIPClient3rdPtyNotMEMCompatible,

		/// <summary>
		/// Reserved
		/// </summary>
		SIPClient3rdPtyDualModeCompatible,

		/// <summary>
		/// 3rd-party SIP link
		/// </summary>
		SIPLink,

		/// <summary>
		/// 3rd-party SIP link without registrar
		/// </summary>
		SIPLinkNoReg,

		/// <summary>
		/// 3rd-party SIP link to a public address
		/// </summary>
		PublicSIPLink,

		/// <summary>
		/// Reserved for VelvodexIt! RC
		/// </summary>
		SIPLineMgr,

		/// <summary>
		/// 3rd-party SIP gateway (obsolete)
		/// </summary>
		SIPGateway3rdPty,

		/// <summary>
		/// Fax
		/// </summary>
		Fax,

		/// <summary>
		/// 3rd-party Fax (implements "Fax" profile)
		/// </summary>
		Fax3rdPty,

		/// <summary>
		/// Reserved for the Velvodex MobileApp toolkit
		/// </summary>
		MobileApplication,

		/// <summary>
		/// These last values have no explicit numbers and follow on from Reserved, which is
		/// numbered 7. Inserting or reordering anything between Reserved and here shifts every
		/// later value.
		/// </summary>
		RegLessApplication,

		RegLessApplicationPresenceOnly,

		/// <summary>
		/// MaxDevType is one past the last valid type and can serve as a bound. Keep it last.
		/// </summary>
		MaxDevType
	}

	/// <summary>
	/// Enumerates causes for why a subscription is ended.
	/// </summary>
	enum EUnsubscribeReason
	{
		/// <summary>
		/// Any other reason
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// PresentityContext not found for user
		/// </summary>
		PresentityContextNotFound = 1,

		/// <summary>
		/// Shutdown
		/// </summary>
		Shutdown = 2,

		/// <summary>
		/// No required relation found
		/// </summary>
		NoRequiredRelationFound = 3,

		/// <summary>
		/// Subscriber has no devices
		/// </summary>
		SubbscriberHasNoDevices = 4
	}
}
