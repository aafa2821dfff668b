/*
 * Declares serializable records for user e-mail addresses, static phone client settings, local fax
 * client settings, fax server settings, remote endpoints and stored files. The four classes
 * derived from TLoggedConfig keep each value in a private backing field. Every setter sends the
 * assignment through the inherited SetValue, passing that field by reference together with the
 * property name from nameof. Whatever the base class does with a change is therefore keyed by that
 * name, and renaming a property changes the key. TEndPoint and TFile use plain auto-properties and
 * a public field, so their assignments never pass through SetValue.
 */
using System;
using System.Runtime.Serialization;
using RenviLix.ChangeManagement;

namespace RenviLix.Transport
{
    /// <summary>
    /// An e-mail address of a user.
    /// </summary>
    [DataContract]
    public class TUserEmailAddress : TLoggedConfig
    {
        /// <summary>
        /// Backing fields are written only through SetValue in the matching setter; assigning one
        /// directly inside the class would skip the base class's handling of the change.
        /// </summary>
        private int _EntryID;
        [DataMember] public int EntryID { get => _EntryID; set => SetValue(ref _EntryID, value, nameof(EntryID)); }
        private int _UserID;
        [DataMember] public int UserID { get => _UserID; set => SetValue(ref _UserID, value, nameof(UserID)); }
        private string _Address;
        /// <summary>
        /// Address is a string, so it can be null as well as empty; nothing here checks its form.
        /// </summary>
        [DataMember] public string Address { get => _Address; set => SetValue(ref _Address, value, nameof(Address)); }
        private short _Type;
        /// <summary>
        /// Type is a short, so the contract carries values from -32768 to 32767; what each value
        /// means is not defined in this class.
        /// </summary>
        [DataMember] public short Type { get => _Type; set => SetValue(ref _Type, value, nameof(Type)); }
    }

    /// <summary>
    /// A user's static phone client settings.
    /// </summary>
    [DataContract]
    public class TUserStaticClient : TLoggedConfig
    {
        private int _UserID;
        [DataMember] public int UserID { get => _UserID; set => SetValue(ref _UserID, value, nameof(UserID)); }
        private bool _EnablePhoneCallList;
        [DataMember] public bool EnablePhoneCallList { get => _EnablePhoneCallList; set => SetValue(ref _EnablePhoneCallList, value, nameof(EnablePhoneCallList)); }
        private bool _RedialImmediately;
        [DataMember] public bool RedialImmediately { get => _RedialImmediately; set => SetValue(ref _RedialImmediately, value, nameof(RedialImmediately)); }
        /// <summary>
        /// Nullable so that an unset limit (null) stays distinct from a limit of 0; the two lengths
        /// are independent, and nothing here checks them against each other or against negative
        /// numbers.
        /// </summary>
        private int? _MaxRedialListLen;
        [DataMember] public int? MaxRedialListLen { get => _MaxRedialListLen; set => SetValue(ref _MaxRedialListLen, value, nameof(MaxRedialListLen)); }
        private int? _MaxPhoneCallListLen;
        [DataMember] public int? MaxPhoneCallListLen { get => _MaxPhoneCallListLen; set => SetValue(ref _MaxPhoneCallListLen, value, nameof(MaxPhoneCallListLen)); }
    }

    /// <summary>
    /// A user's local fax client settings.
    /// </summary>
    [DataContract]
    public class TFaxClientLocalConfig : TLoggedConfig
    {
        private int _UserID;
        [DataMember] public int UserID { get => _UserID; set => SetValue(ref _UserID, value, nameof(UserID)); }
        private string _FaxHeader;
        [DataMember] public string FaxHeader { get => _FaxHeader; set => SetValue(ref _FaxHeader, value, nameof(FaxHeader)); }
        private string _CoverPageFile;
        [DataMember] public string CoverPageFile { get => _CoverPageFile; set => SetValue(ref _CoverPageFile, value, nameof(CoverPageFile)); }
        /// <summary>
        /// bool? gives three states: true, false, or null for a value that was never set. The int?
        /// and string members below work the same way, so callers must handle null before using
        /// them.
        /// </summary>
        private bool? _SendConfirmation;
        [DataMember] public bool? SendConfirmation { get => _SendConfirmation; set => SetValue(ref _SendConfirmation, value, nameof(SendConfirmation)); }
        private int? _ConfirmationMode;
        [DataMember] public int? ConfirmationMode { get => _ConfirmationMode; set => SetValue(ref _ConfirmationMode, value, nameof(ConfirmationMode)); }
        private bool? _NotifyByEmail;
        [DataMember] public bool? NotifyByEmail { get => _NotifyByEmail; set => SetValue(ref _NotifyByEmail, value, nameof(NotifyByEmail)); }
        private string _EmailAddress;
        [DataMember] public string EmailAddress { get => _EmailAddress; set => SetValue(ref _EmailAddress, value, nameof(EmailAddress)); }
        private string _PrinterName;
        [DataMember] public string PrinterName { get => _PrinterName; set => SetValue(ref _PrinterName, value, nameof(PrinterName)); }
    }

    /// <summary>
    /// The settings of a fax server.
    /// </summary>
    [DataContract]
    public class TFaxServerConfig : TLoggedConfig
    {
        /// <summary>
        /// ServerID is a plain int, so a new instance carries 0 until it is assigned.
        /// </summary>
        private int _ServerID;
        [DataMember] public int ServerID { get => _ServerID; set => SetValue(ref _ServerID, value, nameof(ServerID)); }
        private string _H323Alias;
        [DataMember] public string H323Alias { get => _H323Alias; set => SetValue(ref _H323Alias, value, nameof(H323Alias)); }
        private int? _QueueScanInterval;
        [DataMember] public int? QueueScanInterval { get => _QueueScanInterval; set => SetValue(ref _QueueScanInterval, value, nameof(QueueScanInterval)); }
        private int? _Bps;
        [DataMember] public int? Bps { get => _Bps; set => SetValue(ref _Bps, value, nameof(Bps)); }
        private string _FaxHeader;
        [DataMember] public string FaxHeader { get => _FaxHeader; set => SetValue(ref _FaxHeader, value, nameof(FaxHeader)); }
        private bool? _JournalIncomingEnabled;
        [DataMember] public bool? JournalIncomingEnabled { get => _JournalIncomingEnabled; set => SetValue(ref _JournalIncomingEnabled, value, nameof(JournalIncomingEnabled)); }
        private bool? _JournalOutgoingEnabled;
        [DataMember] public bool? JournalOutgoingEnabled { get => _JournalOutgoingEnabled; set => SetValue(ref _JournalOutgoingEnabled, value, nameof(JournalOutgoingEnabled)); }
        private string _CoverPageFile;
        [DataMember] public string CoverPageFile { get => _CoverPageFile; set => SetValue(ref _CoverPageFile, value, nameof(CoverPageFile)); }
        private int? _ActivityLogType;
        [DataMember] public int? ActivityLogType { get => _ActivityLogType; set => SetValue(ref _ActivityLogType, value, nameof(ActivityLogType)); }
        /// <summary>
        /// Nullable DateTime, so null means no journal print time is recorded; no DateTimeKind is
        /// enforced here.
        /// </summary>
        private DateTime? _LastJournalPrintTime;
        [DataMember] public DateTime? LastJournalPrintTime { get => _LastJournalPrintTime; set => SetValue(ref _LastJournalPrintTime, value, nameof(LastJournalPrintTime)); }
    }

    /// <summary>
    /// Host and port of a remote connector endpoint.
    /// </summary>
    [DataContract]
    public class TEndPoint
    {
        /// <summary>
        /// TEndPoint has no base class, so assigning its auto-properties reports nothing; Port is
        /// an int and is not checked against the 0 to 65535 port range here.
        /// </summary>
        [DataMember] public int EndPointId { get; set; }
        [DataMember] public string Protocol { get; set; }
        [DataMember] public string Host { get; set; }
        [DataMember] public string Path { get; set; }
        [DataMember] public int Port { get; set; }
    }

    /// <summary>
    /// A stored file and, when one is uploaded, its data.
    /// </summary>
    [DataContract]
    public class TFile
    {
        [DataMember] public Guid FileID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public int Scope { get; set; }
        [DataMember] public string Category { get; set; }
        /// <summary>
        /// UserID and GroupID are both nullable and independent; nothing here requires that exactly
        /// one of them be set.
        /// </summary>
        [DataMember] public int? UserID { get; set; }
        [DataMember] public int? GroupID { get; set; }
        [DataMember] public bool Private { get; set; }
        [DataMember] public bool Hidden { get; set; }
        [DataMember] public DateTime LastModification { get; set; }
        [DataMember] public bool SystemFile { get; set; }
        [DataMember] public string Culture { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public bool ReadOnly { get; set; }
        [DataMember] public bool Compressed { get; set; }
        [DataMember] public int OriginalFileSize { get; set; }
        /// <summary>
        /// OriginalFileSize and FileSize are separate ints, each capped at int.MaxValue
        /// (2,147,483,647 bytes); nothing here ties them to Compressed or to the length of
        /// fileData.
        /// </summary>
        [DataMember] public int FileSize { get; set; }
        [DataMember] public byte FileDataLocation { get; set; }
        [DataMember] public Guid FileDataID { get; set; }
        /// <summary>
        /// fileData is a public field rather than a property. DataMember still serializes it, under
        /// the member name fileData because no Name is given. As a byte array it may be null, and
        /// then no bytes travel with the metadata.
        /// </summary>
        [DataMember] public byte[] fileData;
    }
}
