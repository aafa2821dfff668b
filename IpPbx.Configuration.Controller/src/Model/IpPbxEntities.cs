/*
 * Declares the column properties of entity types whose navigation properties and constructors live
 * in the companion partial files of the same name. On the annotated types,
 * Required(AllowEmptyStrings = true) rejects null but lets an empty string pass, MaxLength and
 * StringLength cap text at the same length, and properties without Required, such as DisplayName,
 * Imported or OriginDate, may be null. Port, PortBundle, PortNumberRange, PublicAccessPrefix,
 * PublicNumber and PublicNumberInPortRange declare bare properties, linked by numeric IDs: a
 * bundle's ports carry its PortBundleID, and a port's number ranges carry its PortID.
 */
namespace IpPbx.Configuration.Controller.Model
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
	using System.Collections.Generic;

	using System.ComponentModel.DataAnnotations;
	using System.ComponentModel.DataAnnotations.Schema;

	using IpPbx.Configuration.Model.Entities;

    /// <summary>
    /// Number history list
    /// </summary>
    public partial class NumberHistoryList
    {

		/// <summary>
		/// Number history list ID
		/// </summary>
		[Required]
		[Display(Name = "Number history list ID")]
		public int NumberHistoryListId { get; set; }

		/// <summary>
		/// User ID
		/// </summary>
		[Required]
		[Display(Name = "User ID")]
		public int UserId { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Display name
		/// </summary>
        [MaxLength(100)]
        [StringLength(100)]
		[Display(Name = "Display name")]
		public string DisplayName { get; set; }

		/// <summary>
		/// Created
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Created")]
		public System.DateTime Created { get; set; }

		/// <summary>
		/// Updated
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Updated")]
		public System.DateTime Updated { get; set; }

		/// <summary>
		/// Imported
		/// </summary>
		[DataType(DataType.DateTime)]
		[Display(Name = "Imported")]
		public System.DateTime? Imported { get; set; }

		/// <summary>
		/// Max history count
		/// </summary>
		[Required]
		[Display(Name = "Max history count")]
		public int MaxHistoryCount { get; set; }

		/// <summary>
		/// Timestamp
		/// </summary>
		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }
		/// <summary>
		/// Entries of this list; the constructor in the companion partial file sets it to an empty
		/// list, and each entry's NumberHistoryListId carries this list's NumberHistoryListId.
		/// </summary>
		public virtual ICollection<NumberHistoryListEntry> NumberHistoryListEntries { get; set; }
    }

    /// <summary>
    /// Number history list entry
    /// </summary>
    public partial class NumberHistoryListEntry
    {

		/// <summary>
		/// Number history list entry ID
		/// </summary>
		[Required]
		[Display(Name = "Number history list entry ID")]
		public int NumberHistoryListEntryId { get; set; }

		/// <summary>
		/// Number history list ID
		/// </summary>
		[Required]
		[Display(Name = "Number history list ID")]
		public int NumberHistoryListId { get; set; }

		/// <summary>
		/// History number
		/// </summary>
		[Required]
		[Display(Name = "History number")]
		public int HistoryNumber { get; set; }

		/// <summary>
		/// Dial number
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
		[Display(Name = "Dial number")]
		public string DialNumber { get; set; }
    }

    public partial class Port
    {
        /// <summary>
        /// Key that PortNumberRange.PortID refers to; Port.PortNumberRanges and
        /// PortNumberRange.Port navigate the same link from both sides.
        /// </summary>
        public int PortID { get; set; }
        /// <summary>
        /// ID of the owning bundle, reached through the Port.PortBundle navigation;
        /// PortBundle.Ports is the reverse side.
        /// </summary>
        public int PortBundleID { get; set; }
        public string Name { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Kept as a raw byte code; no enum in this file names its values.
        /// </summary>
        public byte NonMatchingNumberBehavior { get; set; }
        public string NonMatchingNumberCallingNumber { get; set; }
        /// <summary>
        /// Limits for incoming, outgoing and total calls are three independent ints with no range
        /// check in this class.
        /// </summary>
        public int MaxIncommingCalls { get; set; }
        public int MaxOutgoingCalls { get; set; }
        public int MaxCalls { get; set; }
        public bool Enabled { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Codec support is kept as separate boolean flags, here and in CodecTransparent and
        /// CodecG711_A_law below, rather than as one list.
        /// </summary>
        public bool CodecG711 { get; set; }
        public bool CodecG729 { get; set; }
        public bool CodecT38 { get; set; }
        public bool CodecG722 { get; set; }
        /// <summary>
        /// Typed as the TrunkSiteConnectionType enum, unlike the transport, sync, encryption and
        /// preference codes below, which are plain int and short values.
        /// </summary>
        public TrunkSiteConnectionType SiteConnectionType { get; set; }
        public int TransportDataType { get; set; }
        public int SyncDataType { get; set; }
        public short MediaEncryptionType { get; set; }
        public bool CodecTransparent { get; set; }
        public bool NoSupportOfInitialInvitesWithG711AndT38 { get; set; }
        public bool SupportsFaxmethod3 { get; set; }
        public bool CodecG711_A_law { get; set; }
        public short CodecPreferenceMode { get; set; }
    }

    public partial class PortBundle
    {
        /// <summary>
        /// Key that each Port.PortBundleID refers to; the Ports collection, set to an empty list by
        /// the constructor in PortBundle.cs, holds those ports.
        /// </summary>
        public int PortBundleID { get; set; }
        public int LocationID { get; set; }
        public int ProfileID { get; set; }
        public string Name { get; set; }
        public string AccessPrefix { get; set; }
        public short PortBundleType { get; set; }
        public string ProviderID { get; set; }
        public bool CustomProviderSettingsEnabled { get; set; }
        public string ProviderSettingsName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Four separate conversion strings, one per direction and number side; nothing in this
        /// class parses them.
        /// </summary>
        public string OutBoundCalledNumberConversion { get; set; }
        public string OutBoundCallingNumberConversion { get; set; }
        public string InBoundCalledNumberConversion { get; set; }
        public string InBoundCallingNumberConversion { get; set; }
        public bool EnableCallRecording { get; set; }
        public string MasterPBXPublicAccessPrefix { get; set; }
    }

    public partial class PortNumberRange
    {
        public int PortNumberRangeID { get; set; }
        /// <summary>
        /// ID of the port that owns this range, paired with the PortNumberRange.Port navigation in
        /// the companion partial file.
        /// </summary>
        public int PortID { get; set; }
        /// <summary>
        /// Chooses how the range is read: 0 means country, area, head and tail digits, 1 means a
        /// SIP pattern from HeadNumber and Realm; IsNumberInRange matches nothing for other values,
        /// and both GetPossibleMappingFromRange overloads return null for anything but 0.
        /// </summary>
        public int NumberType { get; set; }
        /// <summary>
        /// CountryCode, AreaCode and HeadNumber are joined after '+' with no separator, so they
        /// must be digits for the '+digits' check in IsNumberInRange to pass; the mapping methods
        /// treat a null AreaCode or HeadNumber as empty.
        /// </summary>
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        /// <summary>
        /// For NumberType 1 this is the user part placed before the realm; empty or '*' lets any
        /// user part match.
        /// </summary>
        public string HeadNumber { get; set; }
        /// <summary>
        /// Inclusive tail bounds compared ordinally as strings, which follows numeric order only
        /// when tail and bounds have equal width, as with 00 and 99; with both bounds empty only
        /// the bare prefix matches in IsNumberInRange.
        /// </summary>
        public string TailNumberStart { get; set; }
        public string TailNumberEnd { get; set; }
        /// <summary>
        /// Used only for NumberType 1, appended directly after HeadNumber in the SIP pattern.
        /// </summary>
        public string Realm { get; set; }
    }

    public partial class ProviderProfile
    {

		/// <summary>
		/// Provider profile ID
		/// </summary>
		[Required]
		[Display(Name = "Provider profile ID")]
		public int ProviderProfileId { get; set; }

		/// <summary>
		/// Provider ID
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
		[Display(Name = "Provider ID")]
		public string ProviderId { get; set; }

		/// <summary>
		/// Provider name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(30)]
        [StringLength(30)]
		[Display(Name = "Provider name")]
		public string ProviderName { get; set; }

		/// <summary>
		/// Profile type
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(20)]
        [StringLength(20)]
		[Display(Name = "Profile type")]
		public string ProfileType { get; set; }

		/// <summary>
		/// File ID
		/// </summary>
		[Required]
		[Display(Name = "File ID")]
		public int FileId { get; set; }

		/// <summary>
		/// Node
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(int.MaxValue)]
        [StringLength(int.MaxValue)]
		[Display(Name = "Node")]
		public string Node { get; set; }

		/// <summary>
		/// Port bundle type
		/// </summary>
		[Required]
		[Display(Name = "Port bundle type")]
		public IpPbx.Configuration.Model.Info.PortBundleType PortBundleType { get; set; }

		/// <summary>
		/// Origin
		/// </summary>
		[Required]
		[Display(Name = "Origin")]
		public ProfileOrigin Origin { get; set; }

		/// <summary>
		/// Origin date
		/// </summary>
		[DataType(DataType.DateTime)]
		[Display(Name = "Origin date")]
		public DateTimeOffset? OriginDate { get; set; }
    }

    public partial class PublicAccessPrefix
    {
		/// <summary>
		/// One prefix row per entry; LocationID matches the Location navigation in the companion
		/// partial file.
		/// </summary>
		public int PublicAccessPrefixID { get; set; }
		public string Prefix { get; set; }
		public int LocationID { get; set; }
    }

    public partial class PublicNumber
    {
		public int PublicNumberID { get; set; }
		/// <summary>
		/// Ties this public number to an internal number; Hide and IsTeamsNumber are independent
		/// flags with no logic in this class.
		/// </summary>
		public int InternalNumberID { get; set; }
		public string Number { get; set; }
		public bool Hide { get; set; }
		public bool IsTeamsNumber { get; set; }
    }

    /// <summary>
    /// view
    /// </summary>
    public partial class PublicNumberInPortRange
    {
		/// <summary>
		/// Carries a PortNumberRangeID next to the PublicNumber columns PublicNumberID, Number and
		/// InternalNumberID.
		/// </summary>
		public int PublicNumberID { get; set; }
		public string Number { get; set; }
		public int PortNumberRangeID { get; set; }
		public int InternalNumberID { get; set; }
    }

    /// <summary>
    /// Ringing sound setting
    /// </summary>
    public partial class RingingSoundSetting
    {

		/// <summary>
		/// Ringing sound setting ID
		/// </summary>
		[Required]
		[Display(Name = "Ringing sound setting ID")]
		public int RingingSoundSettingId { get; set; }

		/// <summary>
		/// Ringing sound setting list ID
		/// </summary>
		[Required]
		[Display(Name = "Ringing sound setting list ID")]
		public int RingingSoundSettingListId { get; set; }

		/// <summary>
		/// Ringing sound setting number
		/// </summary>
		[Required]
		[Display(Name = "Ringing sound setting number")]
		public int RingingSoundSettingNumber { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Number
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
		[Display(Name = "Number")]
		public string Number { get; set; }

		/// <summary>
		/// File name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(256)]
        [StringLength(256)]
		[Display(Name = "File name")]
		public string FileName { get; set; }

		/// <summary>
		/// Ringing interval
		/// </summary>
		[Required]
		[Display(Name = "Ringing interval")]
		public int RingingInterval { get; set; }

		/// <summary>
		/// Ringing level
		/// </summary>
		[Required]
		[Display(Name = "Ringing level")]
		public int RingingLevel { get; set; }

		/// <summary>
		/// Timestamp
		/// </summary>
		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }
    }

    /// <summary>
    /// Ringing sound setting list
    /// </summary>
    public partial class RingingSoundSettingList
    {

		/// <summary>
		/// Ringing sound setting list ID
		/// </summary>
		[Required]
		[Display(Name = "Ringing sound setting list ID")]
		public int RingingSoundSettingListId { get; set; }

		/// <summary>
		/// User ID
		/// </summary>
		[Required]
		[Display(Name = "User ID")]
		public int UserId { get; set; }

		/// <summary>
		/// Name
		/// </summary>
		[Required(AllowEmptyStrings = true)]
        [MaxLength(50)]
        [StringLength(50)]
		[Display(Name = "Name")]
		public string Name { get; set; }

		/// <summary>
		/// Display name
		/// </summary>
        [MaxLength(100)]
        [StringLength(100)]
		[Display(Name = "Display name")]
		public string DisplayName { get; set; }

		/// <summary>
		/// Created
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Created")]
		public System.DateTime Created { get; set; }

		/// <summary>
		/// Updated
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Updated")]
		public System.DateTime Updated { get; set; }

		/// <summary>
		/// Imported
		/// </summary>
		[DataType(DataType.DateTime)]
		[Display(Name = "Imported")]
		public System.DateTime? Imported { get; set; }

		/// <summary>
		/// Max count
		/// </summary>
		[Required]
		[Display(Name = "Max count")]
		public int MaxCount { get; set; }

		/// <summary>
		/// Timestamp
		/// </summary>
		[Display(Name = "Timestamp")]
		public byte[] Timestamp { get; set; }
    }

    public partial class SchemaVersion
    {

		/// <summary>
		/// Version
		/// </summary>
		[Required]
		[Display(Name = "Version")]
		public int Version { get; set; }

		/// <summary>
		/// Date time
		/// </summary>
		[Required]
		[DataType(DataType.DateTime)]
		[Display(Name = "Date time")]
		public System.DateTime DateTime { get; set; }

		/// <summary>
		/// Dac pack version
		/// </summary>
        [MaxLength(50)]
        [StringLength(50)]
		[Display(Name = "Dac pack version")]
		public string DacPackVersion { get; set; }
    }
}
