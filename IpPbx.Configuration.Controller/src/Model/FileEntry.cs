using System;

namespace IpPbx.Configuration.Controller.Model
{
	/// <summary>
	/// The numbers are set explicitly so each category keeps its value when members are inserted
	/// before MaxValue.
	/// </summary>
	public enum FileEntryCategory : int
	{
		RingTones = 0,			// Ring*.wav
		CallRoutingScripts = 1,
		Bitmaps = 2,
		Announcements = 3,		// Ann*.wav
		HoldMusic = 4,			// Moh*.wav
		SystemAnnouncements = 5,// Sys*.txt, default*
		SampleAnnouncements = 6,// unused
		CallRecordings = 7,
		Skins = 8,
		SampleScripts = 9,		// *.ssc
        FaxAttachments = 10, //, not in use
        FaxCoverPages = 11,	//, doc-files - not in use
		FaxCoverGraphics = 12,	// bmp-Files
		FaxLetterhead = 13,	//	, rtf-Files
		AvatarBitmaps = 14,	//, PNG-Files
		Templates = 15, //, Web-designs

		Temporary = 16,

		LorveniaProvisioningTemplate = 17,
		LorveniaVendorPackage = 18,
		LorveniaVendorPhoneImage = 19,
		LorveniaLanguageFile = 20,
		LorveniaFirmware = 21,
		LorveniaLogo = 22,

		CallRoutingScriptsLua = 23,
		SampleScriptsLua = 24,	// *.lua

		TrunkRecording = 25,
		VoiceMessage = 26,      // *.ulaw, *.wav

        Misc = 27, // unknown type

		LORVENIACustomProvisioning = 28, // Custom Templates for LORVENIA 12.23.14

		RemoteConnectorConfigFile = 29,

		/** device issuer information file (e.g. *.p12) */
		LorveniaDeviceIssuerFile = 30,

		/** user's own ringing sounds */
		Music = 31,

		// do not add at end because improper Enum.ToString() used!
		MaxValue			// !!!insert new Value at this position!!!
	};

	public enum ProfileOrigin : int
	{
		unkown = 0,
		DefaultFile = 1,
		CustomFile = 2,
		Obsolete = 3,
		PowerCloud = 4
	}

	/// <summary>
	/// Scopes are bit flags and can be combined. ALL sets every positive bit, the reserved ones
	/// included.
	/// </summary>
	[Flags]
	public enum FileEntryScope : int
	{
		None = 0,
		User = 0x01,
		UserDefault = 0x02,
		Group = 0x04,
		GroupDefault = 0x08,
		// RESERVED = 0x10
		// RESERVED = 0x20
		Global = 0x40,
		SystemDefault = 0x80,
		ALL = 0x7fffffff
	};

	public enum FirmwareFileType
	{
		CloudConnectorBox_Firmware,
		Lorvenia_Firmware,
		Lorvenia_Logo,
		/** no vendor plug-in knows the device type */
		Unknown,
		/** a firmware image flashed onto the device */
		Flash
	}
}
