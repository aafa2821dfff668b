/*
 * Declares the records held in the binary user-settings blob: hot keys, tabs, line and
 * programmable keys, phone settings, URL keys, callback-on-busy entries, ringing sounds and
 * special relations. They are public fields with no logic and no checks, so every range and count
 * rule rests on the code that reads or writes the blob. Names and types differ from the matching
 * Info classes, which use properties, bools and DateTime where these use ints.
 */
namespace IpPbx.Configuration.Model.Info
{
    // The entries of the binary user-settings blob (IpPbxBLOB.UserSettings). Flags are integers,
    // as the client stores them: any value above 0 counts as set.

    public class HotKeyStruct
    {
        /// <summary>
        /// HotKeyInfo keeps Alt, Ctrl and Shift as bools, while here they are ints, so 2 reads as
        /// set and -1 does not.
        /// </summary>
        public int Key;
        public int ScanCode;
        public int Command;
        public int Alt;
        public int Ctrl;
        public int Shift;
        public bool Dirty;
        public bool IsRegistered;
    }

    public class CTab
    {
        /// <summary>
        /// GroupID and PageNumber have no range check; TabInfo carries the same two plus a
        /// TabNumber that this entry lacks.
        /// </summary>
        public string Title;
        public int GroupID;
        public int PageNumber;
    }

    public class CLineKeySetting
    {
        public string Title;
        public string ExtensionOutGoing;
        public string ExtensionInComing;
        public int DefaultLine;
        public int ExtOutByAdmin;
        public int HideDialNumber;
        public int EnableWrapUpTime;
        public int WrapUpTimeout;
        public int LineDisabled;
    }

    public class CProgKeySetting
    {
        public int ItspKeyCode;
        public int SortOfKey;
        public int Mapping;
    }

    public class CPhoneSettings
    {
        public string PhoneType;
        public int RingingToneInternal;
        public int VolumeOfRingingToneInternal;
        public int RingingToneExternal;
        public int VolumeOfRingingToneExternal;
        public int VolumeOfHandsfreeSpeaker;
        public int VolumeOfHandsetSpeaker;
        public int VolumeOfHeadsetSpeaker;
        public int VolumeOfHandsfreeMicrophone;
        public int LabelContrastValue;
        public int LcdContrastValue;
        public int OptionLabelContrastValue1;
        public int OptionLabelContrastValue2;
        public int OptionLabelContrastValue3;
        public int OptionLabelContrastValue4;
        public uint SelfLabelingFlags;
        /// <summary>
        /// NumberOfProgKeys is stored apart from m_ProgKeySettings and nothing here ties it to the
        /// array's Length, so the two must be set together.
        /// </summary>
        public int NumberOfProgKeys;
        public CProgKeySetting[] m_ProgKeySettings;
    }

    public class CUrlSetting
    {
        public string Title;
        public string CommandLine;
        public string CurrentDirectory;
        public string UserBitmap;
    }

    public class CCallbackOnBusyItem
    {
        public int ItemId;
        public string PeersNumber;
        public string PeersPbxUserName;
        public int PeerUserId;
        public string OwnExtension;
        public int OwnLine;
        public int Signaled;
        /// <summary>
        /// The request time is split into six ints with no range check, so a Month of 13 can be
        /// stored; CallbackOnBusyRequest holds the time as one DateTime instead.
        /// </summary>
        public int Year;
        public int Month;
        public int Day;
        public int Hour;
        public int Minute;
        public int Second;
    }

    public class CRingingSoundSetting
    {
        public string Name;
        public string Number;
        public string FileName;
        public int RingingInterval;
        public uint SWWaveEndpoingRingingLevel;
    }

    public class CSpecialRelation
    {
        /// <summary>
        /// Both are uint, so they hold 0 to 4294967295 and no negative id fits.
        /// </summary>
        public uint PartnerUserId;
        public uint RelationType;
    }
}
