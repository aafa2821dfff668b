/*
 * Serializable records for a port bundle, its ports, the parameters of each, the number ranges of
 * a port, and a bundle's line-out number replacements. Every class keeps its values in private
 * fields, and every property setter passes the field by reference, the new value and the property
 * name to the inherited SetValue, so TLoggedConfig sees each assignment under the property's name.
 * DataMember sits on the properties, not the fields, so DataContractSerializer reads through the
 * getters and, when deserializing, writes through the same setters and SetValue. The classes refer
 * to each other only through integer ids such as PortBundleID and PortID, and no code here checks
 * those links.
 */
using System;
using System.Runtime.Serialization;
using RenviLix.ChangeManagement;

namespace RenviLix.Transport.PortBundle
{
    /// <summary>
    /// A port bundle (trunk group).
    /// </summary>
    [DataContract]
    public class TPortBundle : TLoggedConfig
    {
        /// <summary>
        /// Backing field. Writing it directly instead of through PortBundleID skips SetValue, so
        /// the base class never sees that change.
        /// </summary>
        private int _PortBundleID;
        /// <summary>
        /// Same name and int type as the PortBundleID of TPort, TPortBundleParameter and
        /// TPortBundleLineOutNumRepl. These records match a bundle only by equal value.
        /// </summary>
        [DataMember] public int PortBundleID { get => _PortBundleID; set => SetValue(ref _PortBundleID, value, nameof(PortBundleID)); }
        private int _LocationID;
        /// <summary>
        /// An int like the LocationID that TLocationEntry copies from the Locations table. Nothing
        /// here resolves it to a location.
        /// </summary>
        [DataMember] public int LocationID { get => _LocationID; set => SetValue(ref _LocationID, value, nameof(LocationID)); }
        private int _ProfileID;
        [DataMember] public int ProfileID { get => _ProfileID; set => SetValue(ref _ProfileID, value, nameof(ProfileID)); }
        private string _Name;
        [DataMember] public string Name { get => _Name; set => SetValue(ref _Name, value, nameof(Name)); }
        private string _AccessPrefix;
        [DataMember] public string AccessPrefix { get => _AccessPrefix; set => SetValue(ref _AccessPrefix, value, nameof(AccessPrefix)); }
        /// <summary>
        /// A raw short whose values are not defined in these classes.
        /// </summary>
        private short _PortBundleType;
        [DataMember] public short PortBundleType { get => _PortBundleType; set => SetValue(ref _PortBundleType, value, nameof(PortBundleType)); }
        private string _ProviderID;
        [DataMember] public string ProviderID { get => _ProviderID; set => SetValue(ref _ProviderID, value, nameof(ProviderID)); }
        /// <summary>
        /// A plain bool beside ProviderSettingsName. Nothing here makes one depend on the other.
        /// </summary>
        private bool _CustomProviderSettingsEnabled;
        [DataMember] public bool CustomProviderSettingsEnabled { get => _CustomProviderSettingsEnabled; set => SetValue(ref _CustomProviderSettingsEnabled, value, nameof(CustomProviderSettingsEnabled)); }
        private string _ProviderSettingsName;
        [DataMember] public string ProviderSettingsName { get => _ProviderSettingsName; set => SetValue(ref _ProviderSettingsName, value, nameof(ProviderSettingsName)); }
        private string _Description;
        [DataMember] public string Description { get => _Description; set => SetValue(ref _Description, value, nameof(Description)); }
        /// <summary>
        /// The four conversion strings are stored as given. No parsing or validation happens in the
        /// setters apart from whatever SetValue does.
        /// </summary>
        private string _OutBoundCalledNumberConversion;
        [DataMember] public string OutBoundCalledNumberConversion { get => _OutBoundCalledNumberConversion; set => SetValue(ref _OutBoundCalledNumberConversion, value, nameof(OutBoundCalledNumberConversion)); }
        private string _OutBoundCallingNumberConversion;
        [DataMember] public string OutBoundCallingNumberConversion { get => _OutBoundCallingNumberConversion; set => SetValue(ref _OutBoundCallingNumberConversion, value, nameof(OutBoundCallingNumberConversion)); }
        private string _InBoundCalledNumberConversion;
        [DataMember] public string InBoundCalledNumberConversion { get => _InBoundCalledNumberConversion; set => SetValue(ref _InBoundCalledNumberConversion, value, nameof(InBoundCalledNumberConversion)); }
        private string _InBoundCallingNumberConversion;
        [DataMember] public string InBoundCallingNumberConversion { get => _InBoundCallingNumberConversion; set => SetValue(ref _InBoundCallingNumberConversion, value, nameof(InBoundCallingNumberConversion)); }
        private bool _EnableCallRecording;
        [DataMember] public bool EnableCallRecording { get => _EnableCallRecording; set => SetValue(ref _EnableCallRecording, value, nameof(EnableCallRecording)); }
        /// <summary>
        /// Stored as a string, so nothing here checks that it is a number.
        /// </summary>
        private string _MasterPBXPublicAccessPrefix;
        [DataMember] public string MasterPBXPublicAccessPrefix { get => _MasterPBXPublicAccessPrefix; set => SetValue(ref _MasterPBXPublicAccessPrefix, value, nameof(MasterPBXPublicAccessPrefix)); }
    }

    /// <summary>
    /// A port (trunk) of a port bundle.
    /// </summary>
    [DataContract]
    public class TPort : TLoggedConfig
    {
        /// <summary>
        /// Each setter passes nameof of its own property, so renaming a property also renames the
        /// name SetValue receives.
        /// </summary>
        private int _PortID;
        [DataMember] public int PortID { get => _PortID; set => SetValue(ref _PortID, value, nameof(PortID)); }
        private int _PortBundleID;
        /// <summary>
        /// Ties the port to a TPortBundle by value only.
        /// </summary>
        [DataMember] public int PortBundleID { get => _PortBundleID; set => SetValue(ref _PortBundleID, value, nameof(PortBundleID)); }
        private string _Name;
        [DataMember] public string Name { get => _Name; set => SetValue(ref _Name, value, nameof(Name)); }
        private string _Host;
        [DataMember] public string Host { get => _Host; set => SetValue(ref _Host, value, nameof(Host)); }
        /// <summary>
        /// A byte, so it holds 0 to 255. Its values are not defined here.
        /// </summary>
        private byte _NonMatchingNumberBehavior;
        [DataMember] public byte NonMatchingNumberBehavior { get => _NonMatchingNumberBehavior; set => SetValue(ref _NonMatchingNumberBehavior, value, nameof(NonMatchingNumberBehavior)); }
        private string _NonMatchingNumberCallingNumber;
        [DataMember] public string NonMatchingNumberCallingNumber { get => _NonMatchingNumberCallingNumber; set => SetValue(ref _NonMatchingNumberCallingNumber, value, nameof(NonMatchingNumberCallingNumber)); }
        /// <summary>
        /// The three call limits are int?, so null is a state distinct from 0. The other ints in
        /// these classes cannot be null, and a missing value there reads as 0.
        /// </summary>
        private int? _MaxIncommingCalls;
        [DataMember] public int? MaxIncommingCalls { get => _MaxIncommingCalls; set => SetValue(ref _MaxIncommingCalls, value, nameof(MaxIncommingCalls)); }
        private int? _MaxOutgoingCalls;
        [DataMember] public int? MaxOutgoingCalls { get => _MaxOutgoingCalls; set => SetValue(ref _MaxOutgoingCalls, value, nameof(MaxOutgoingCalls)); }
        private int? _MaxCalls;
        [DataMember] public int? MaxCalls { get => _MaxCalls; set => SetValue(ref _MaxCalls, value, nameof(MaxCalls)); }
        private bool _Enabled;
        [DataMember] public bool Enabled { get => _Enabled; set => SetValue(ref _Enabled, value, nameof(Enabled)); }
        private string _Description;
        [DataMember] public string Description { get => _Description; set => SetValue(ref _Description, value, nameof(Description)); }
        /// <summary>
        /// The codec flags are independent bools. Nothing here keeps them consistent with each
        /// other or with CodecPreferenceMode.
        /// </summary>
        private bool _CodecG711;
        [DataMember] public bool CodecG711 { get => _CodecG711; set => SetValue(ref _CodecG711, value, nameof(CodecG711)); }
        private bool _CodecG729;
        [DataMember] public bool CodecG729 { get => _CodecG729; set => SetValue(ref _CodecG729, value, nameof(CodecG729)); }
        private bool _CodecT38;
        [DataMember] public bool CodecT38 { get => _CodecT38; set => SetValue(ref _CodecT38, value, nameof(CodecT38)); }
        private bool _CodecG722;
        [DataMember] public bool CodecG722 { get => _CodecG722; set => SetValue(ref _CodecG722, value, nameof(CodecG722)); }
        /// <summary>
        /// SiteConnectionType, TransportDataType and SyncDataType are plain ints whose values are
        /// not defined in these classes.
        /// </summary>
        private int _SiteConnectionType;
        [DataMember] public int SiteConnectionType { get => _SiteConnectionType; set => SetValue(ref _SiteConnectionType, value, nameof(SiteConnectionType)); }
        private int _TransportDataType;
        [DataMember] public int TransportDataType { get => _TransportDataType; set => SetValue(ref _TransportDataType, value, nameof(TransportDataType)); }
        private int _SyncDataType;
        [DataMember] public int SyncDataType { get => _SyncDataType; set => SetValue(ref _SyncDataType, value, nameof(SyncDataType)); }
        /// <summary>
        /// A short, like the other mode and type values stored as short.
        /// </summary>
        private short _MediaEncryptionType;
        [DataMember] public short MediaEncryptionType { get => _MediaEncryptionType; set => SetValue(ref _MediaEncryptionType, value, nameof(MediaEncryptionType)); }
        private bool _CodecTransparent;
        [DataMember] public bool CodecTransparent { get => _CodecTransparent; set => SetValue(ref _CodecTransparent, value, nameof(CodecTransparent)); }
        private bool _NoSupportOfInitialInvitesWithG711AndT38;
        [DataMember] public bool NoSupportOfInitialInvitesWithG711AndT38 { get => _NoSupportOfInitialInvitesWithG711AndT38; set => SetValue(ref _NoSupportOfInitialInvitesWithG711AndT38, value, nameof(NoSupportOfInitialInvitesWithG711AndT38)); }
        private bool _SupportsFaxmethod3;
        [DataMember] public bool SupportsFaxmethod3 { get => _SupportsFaxmethod3; set => SetValue(ref _SupportsFaxmethod3, value, nameof(SupportsFaxmethod3)); }
        private bool _CodecG711_A_law;
        [DataMember] public bool CodecG711_A_law { get => _CodecG711_A_law; set => SetValue(ref _CodecG711_A_law, value, nameof(CodecG711_A_law)); }
        private short _CodecPreferenceMode;
        [DataMember] public short CodecPreferenceMode { get => _CodecPreferenceMode; set => SetValue(ref _CodecPreferenceMode, value, nameof(CodecPreferenceMode)); }
    }

    /// <summary>
    /// A parameter of a port.
    /// </summary>
    [DataContract]
    public class TPortParameter : TLoggedConfig
    {
        /// <summary>
        /// EntryID and PortID are plain ints. PortID ties the parameter to a TPort by value.
        /// </summary>
        private int _EntryID;
        [DataMember] public int EntryID { get => _EntryID; set => SetValue(ref _EntryID, value, nameof(EntryID)); }
        private int _PortID;
        [DataMember] public int PortID { get => _PortID; set => SetValue(ref _PortID, value, nameof(PortID)); }
        private string _Name;
        [DataMember] public string Name { get => _Name; set => SetValue(ref _Name, value, nameof(Name)); }
        /// <summary>
        /// A short beside seven value slots of different types. Nothing here ties a ValueType to
        /// the slot that is filled, or clears the other slots when one is set.
        /// </summary>
        private short _ValueType;
        [DataMember] public short ValueType { get => _ValueType; set => SetValue(ref _ValueType, value, nameof(ValueType)); }
        /// <summary>
        /// ValueString and ValueText are both plain strings with no length limit in this class.
        /// </summary>
        private string _ValueString;
        [DataMember] public string ValueString { get => _ValueString; set => SetValue(ref _ValueString, value, nameof(ValueString)); }
        private string _ValueText;
        [DataMember] public string ValueText { get => _ValueText; set => SetValue(ref _ValueText, value, nameof(ValueText)); }
        /// <summary>
        /// The typed slots are nullable, so an unused slot can stay null instead of holding 0,
        /// false or Guid.Empty.
        /// </summary>
        private int? _ValueInt;
        [DataMember] public int? ValueInt { get => _ValueInt; set => SetValue(ref _ValueInt, value, nameof(ValueInt)); }
        private decimal? _ValueDecimal;
        [DataMember] public decimal? ValueDecimal { get => _ValueDecimal; set => SetValue(ref _ValueDecimal, value, nameof(ValueDecimal)); }
        private Guid? _ValueGuid;
        [DataMember] public Guid? ValueGuid { get => _ValueGuid; set => SetValue(ref _ValueGuid, value, nameof(ValueGuid)); }
        /// <summary>
        /// Holds an array reference. Changing the array's contents after assignment does not go
        /// through this setter, so SetValue does not see it.
        /// </summary>
        private byte[] _ValueBinary;
        [DataMember] public byte[] ValueBinary { get => _ValueBinary; set => SetValue(ref _ValueBinary, value, nameof(ValueBinary)); }
        /// <summary>
        /// Three states: null, true and false.
        /// </summary>
        private bool? _ValueBit;
        [DataMember] public bool? ValueBit { get => _ValueBit; set => SetValue(ref _ValueBit, value, nameof(ValueBit)); }
    }

    /// <summary>
    /// A parameter of a port bundle.
    /// </summary>
    [DataContract]
    public class TPortBundleParameter : TLoggedConfig
    {
        /// <summary>
        /// Same layout as TPortParameter, but tied to a bundle through PortBundleID instead of a
        /// port.
        /// </summary>
        private int _EntryID;
        [DataMember] public int EntryID { get => _EntryID; set => SetValue(ref _EntryID, value, nameof(EntryID)); }
        private int _PortBundleID;
        [DataMember] public int PortBundleID { get => _PortBundleID; set => SetValue(ref _PortBundleID, value, nameof(PortBundleID)); }
        private string _Name;
        [DataMember] public string Name { get => _Name; set => SetValue(ref _Name, value, nameof(Name)); }
        private short _ValueType;
        [DataMember] public short ValueType { get => _ValueType; set => SetValue(ref _ValueType, value, nameof(ValueType)); }
        private string _ValueString;
        [DataMember] public string ValueString { get => _ValueString; set => SetValue(ref _ValueString, value, nameof(ValueString)); }
        private string _ValueText;
        [DataMember] public string ValueText { get => _ValueText; set => SetValue(ref _ValueText, value, nameof(ValueText)); }
        private int? _ValueInt;
        [DataMember] public int? ValueInt { get => _ValueInt; set => SetValue(ref _ValueInt, value, nameof(ValueInt)); }
        private decimal? _ValueDecimal;
        [DataMember] public decimal? ValueDecimal { get => _ValueDecimal; set => SetValue(ref _ValueDecimal, value, nameof(ValueDecimal)); }
        private Guid? _ValueGuid;
        [DataMember] public Guid? ValueGuid { get => _ValueGuid; set => SetValue(ref _ValueGuid, value, nameof(ValueGuid)); }
        /// <summary>
        /// As in TPortParameter, edits inside the array bypass the setter.
        /// </summary>
        private byte[] _ValueBinary;
        [DataMember] public byte[] ValueBinary { get => _ValueBinary; set => SetValue(ref _ValueBinary, value, nameof(ValueBinary)); }
        private bool? _ValueBit;
        [DataMember] public bool? ValueBit { get => _ValueBit; set => SetValue(ref _ValueBit, value, nameof(ValueBit)); }
    }

    /// <summary>
    /// A number range of a port.
    /// </summary>
    [DataContract]
    public class TPortNumberRange : TLoggedConfig
    {
        private int _PortNumberRangeID;
        [DataMember] public int PortNumberRangeID { get => _PortNumberRangeID; set => SetValue(ref _PortNumberRangeID, value, nameof(PortNumberRangeID)); }
        /// <summary>
        /// Ties the range to a TPort by value only.
        /// </summary>
        private int _PortID;
        [DataMember] public int PortID { get => _PortID; set => SetValue(ref _PortID, value, nameof(PortID)); }
        /// <summary>
        /// A plain int whose values are not defined in these classes.
        /// </summary>
        private int _NumberType;
        [DataMember] public int NumberType { get => _NumberType; set => SetValue(ref _NumberType, value, nameof(NumberType)); }
        /// <summary>
        /// CountryCode and AreaCode are strings like the Locations columns of the same names.
        /// Nothing here links them to a location.
        /// </summary>
        private string _CountryCode;
        [DataMember] public string CountryCode { get => _CountryCode; set => SetValue(ref _CountryCode, value, nameof(CountryCode)); }
        private string _AreaCode;
        [DataMember] public string AreaCode { get => _AreaCode; set => SetValue(ref _AreaCode, value, nameof(AreaCode)); }
        /// <summary>
        /// Value joins these three: HeadNumber "555", TailNumberStart "100" and TailNumberEnd "199"
        /// give "555100 - 555199". A null part counts as an empty string, so all three null give "
        /// - ".
        /// </summary>
        private string _HeadNumber;
        [DataMember] public string HeadNumber { get => _HeadNumber; set => SetValue(ref _HeadNumber, value, nameof(HeadNumber)); }
        /// <summary>
        /// Start and end are strings, so nothing here compares them, pads them, or checks that the
        /// start is not after the end.
        /// </summary>
        private string _TailNumberStart;
        [DataMember] public string TailNumberStart { get => _TailNumberStart; set => SetValue(ref _TailNumberStart, value, nameof(TailNumberStart)); }
        private string _TailNumberEnd;
        [DataMember] public string TailNumberEnd { get => _TailNumberEnd; set => SetValue(ref _TailNumberEnd, value, nameof(TailNumberEnd)); }
        /// <summary>
        /// Realm and the codes take no part in Value. Value is a computed getter without
        /// DataMember, so it is neither serialized nor routed through SetValue.
        /// </summary>
        private string _Realm;
        [DataMember] public string Realm { get => _Realm; set => SetValue(ref _Realm, value, nameof(Realm)); }

        /// <summary>The range as the change log names it: its first and last number.</summary>
        public string Value => HeadNumber + TailNumberStart + " - " + HeadNumber + TailNumberEnd;
    }

    /// <summary>
    /// A line-out number replacement of a port bundle.
    /// </summary>
    [DataContract]
    public class TPortBundleLineOutNumRepl : TLoggedConfig
    {
        private int _EntryID;
        [DataMember] public int EntryID { get => _EntryID; set => SetValue(ref _EntryID, value, nameof(EntryID)); }
        /// <summary>
        /// Ties the replacement to a TPortBundle by value only.
        /// </summary>
        private int _PortBundleID;
        [DataMember] public int PortBundleID { get => _PortBundleID; set => SetValue(ref _PortBundleID, value, nameof(PortBundleID)); }
        private string _Number;
        /// <summary>
        /// Stored as given, with no check of its format.
        /// </summary>
        [DataMember] public string Number { get => _Number; set => SetValue(ref _Number, value, nameof(Number)); }
        /// <summary>
        /// ReplacementType and PartyType are raw ints whose values are not defined here.
        /// </summary>
        private int _ReplacementType;
        [DataMember] public int ReplacementType { get => _ReplacementType; set => SetValue(ref _ReplacementType, value, nameof(ReplacementType)); }
        private int _PartyType;
        [DataMember] public int PartyType { get => _PartyType; set => SetValue(ref _PartyType, value, nameof(PartyType)); }
        /// <summary>
        /// Nothing in this class applies Replacement to Number; both are only stored and passed
        /// through SetValue.
        /// </summary>
        private string _Replacement;
        [DataMember] public string Replacement { get => _Replacement; set => SetValue(ref _Replacement, value, nameof(Replacement)); }
    }
}
