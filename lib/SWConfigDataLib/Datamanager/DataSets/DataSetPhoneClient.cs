// Typed DataSet DataSetPhoneClient: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetPhoneClient : TypedDataSet
    {
        /// <summary>
        /// Six tables and no relations: Users and PhoneClientView each hold one row per UserID, and
        /// the other tables refer to a user only through their own UserID column.
        /// </summary>
        public DataSetPhoneClient() : base("DataSetPhoneClient", new UsersDataTable(), new MobileIdentificationNumbersDataTable(), new ParallelCallsDataTable(), new PhoneBookDataTable(), new PBXPhoneBookDataTable(), new PhoneClientViewDataTable())
        {
        }

        /// <summary>
        /// Each table property fetches its table by the name string that the table's constructor
        /// gives the base class.
        /// </summary>
        public UsersDataTable Users => Table<UsersDataTable>("Users");

        /// <summary>
        /// The user's settings a phone client reads and changes (Users): call lists, forwarding, remote inquiry,
        /// media, voicemail counter, mobile extension and the PBX password. A flag column "bName" holds the
        /// smallint column Name as a bool.
        /// </summary>
        public class UsersDataTable : TypedTable<UsersRow>
        {
            /// <summary>
            /// UserID is the single key column; most settings columns carry no '!', while the
            /// codec, encryption, voicemail counter and mobile extension columns do.
            /// </summary>
            public UsersDataTable() : base("Users", "UserID", "UserID:int! bEnablePhoneCallList:bool bRedialImmediately:bool bDelRedialListOnExit:bool bDelPhoneCallListOnExit:bool "
                + "bDelPhoneCBListOnExit:bool bSuppressOwnNumber:bool MaxRedialListLen:int MaxPhoneCallListLen:int DefaultFwd:short DefaultFwdNum:string FwdOnBusy:short "
                + "FwdOnBusyNumber:string FwdOnNoAnswer:short FwdOnNoAnswerNumber:string FwdOnNoAnswerTimeout:int SecondCallEnabled:short FwdSecCall:short EnableParallelCalls:bool "
                + "LoginDeviceType:byte! VoiceMailFile:string MaxVoiceMailRecLen:int RecordingCodec:byte EMailAddr:string VoiceTranscriptionEnabled:int! RIEnabled:bool RIUsePIN:bool "
                + "RIPIN:bytes CodecG711:bool! CodecG711_A_law:bool! CodecG722:bool! CodecG729:bool! CodecT38:bool! CodecTransparent:bool! CodecPreferenceMode:short! "
                + "UseServerDefaultCodecs:bool! MediaEncryptionType:short! NewVoicemail:int! MobileExtensionEnabled:bool! NumberMobilePhone:string IpPbxPassword:bytes")
            {
                // Strips the leading b from each flag column name and stores the rest under the
                // DbColumn extended property: bEnablePhoneCallList gets EnablePhoneCallList and
                // bSuppressOwnNumber gets SuppressOwnNumber, while UserID and RIEnabled get no
                // entry because they do not start with a lowercase b. The second character is read
                // only after the first has matched, so a column named just b would throw; every
                // name here is longer.
                foreach (DataColumn column in Columns)
                    if (column.ColumnName[0] == 'b' && char.IsUpper(column.ColumnName[1]))
                        column.ExtendedProperties["DbColumn"] = column.ColumnName.Substring(1);
            }
        }

        public class UsersRow : TypedRow
        {
            internal UsersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            /// <summary>
            /// These flag columns carry no '!'; bool has no null value, so the IsNull tests below
            /// are how an unset flag is told apart from false.
            /// </summary>
            public bool bEnablePhoneCallList { get => F<bool>("bEnablePhoneCallList"); set => this["bEnablePhoneCallList"] = value; }
            public bool bRedialImmediately { get => F<bool>("bRedialImmediately"); set => this["bRedialImmediately"] = value; }
            public bool IsbEnablePhoneCallListNull() => IsNull("bEnablePhoneCallList");
            public bool IsbRedialImmediatelyNull() => IsNull("bRedialImmediately");
        }

        public PhoneClientViewDataTable PhoneClientView => Table<PhoneClientViewDataTable>("PhoneClientView");

        /// <summary>What a phone client shows of a user (read from Users): name, location, profiles, app mode and remote inquiry.</summary>
        public class PhoneClientViewDataTable : TypedTable<PhoneClientViewRow>
        {
            /// <summary>
            /// Same UserID key as Users but a different choice of columns; NewVoicemail, EMailAddr
            /// and the three RI columns appear in both tables.
            /// </summary>
            public PhoneClientViewDataTable() : base("PhoneClientView", "UserID", "UserID:int! Name:string! ShortName:string EMailAddr:string LocationID:int! FeatureProfileID:int! "
                + "AppMode:int! Locked:bool! NewVoicemail:int! RIEnabled:bool RIUsePIN:bool RIPIN:bytes")
            {
                // Stores Users under the DbTable extended property, naming the table whose rows
                // this one reads, since its own name PhoneClientView differs.
                ExtendedProperties["DbTable"] = "Users";
            }
        }

        public class PhoneClientViewRow : TypedRow
        {
            internal PhoneClientViewRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
        }

        public MobileIdentificationNumbersDataTable MobileIdentificationNumbers => Table<MobileIdentificationNumbersDataTable>("MobileIdentificationNumbers");

        public class MobileIdentificationNumbersDataTable : TypedTable<MobileIdentificationNumbersRow>
        {
            /// <summary>
            /// Composite key UserID and MIN: one user may hold several MINs, but the same MIN twice
            /// for one user repeats the key.
            /// </summary>
            public MobileIdentificationNumbersDataTable() : base("MobileIdentificationNumbers", "UserID,MIN", "UserID:int! MIN:string!") { }
            public MobileIdentificationNumbersRow AddMobileIdentificationNumbersRow(int UserID, string MIN) => AddValues(UserID, MIN);
        }

        public class MobileIdentificationNumbersRow : TypedRow
        {
            internal MobileIdentificationNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string MIN { get => F<string>("MIN"); set => this["MIN"] = value; }
        }

        public ParallelCallsDataTable ParallelCalls => Table<ParallelCallsDataTable>("ParallelCalls");

        public class ParallelCallsDataTable : TypedTable<ParallelCallsRow>
        {
            /// <summary>
            /// EntryID is marked '+' and is the key, so parallel call numbers are told apart by
            /// EntryID rather than by UserID; one user can have any number of them, and nothing in
            /// this definition keeps a user from listing the same number twice.
            /// </summary>
            public ParallelCallsDataTable() : base("ParallelCalls", "EntryID", "EntryID:int+ UserID:int! Number:string!") { }
            /// <summary>
            /// EntryID is left out; the two values follow the remaining column order, UserID then
            /// Number.
            /// </summary>
            public ParallelCallsRow AddParallelCallsRow(int UserID, string Number) => AddValues(UserID, Number);
        }

        public class ParallelCallsRow : TypedRow
        {
            internal ParallelCallsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
        }

        public PhoneBookDataTable PhoneBook => Table<PhoneBookDataTable>("PhoneBook");

        public class PhoneBookDataTable : TypedTable<PhoneBookRow>
        {
            /// <summary>
            /// Keyed on EntryID alone, which is why FindByEntryID takes a single argument; UserID
            /// only marks the owner, so entries of many users share the table.
            /// </summary>
            public PhoneBookDataTable() : base("PhoneBook", "EntryID", "EntryID:int+ UserID:int! Name:string Number:string SearchNumber:string Hide:bool!") { }
            public PhoneBookRow FindByEntryID(int entryID) => Find(entryID);
        }

        public class PhoneBookRow : TypedRow
        {
            internal PhoneBookRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public PBXPhoneBookDataTable PBXPhoneBook => Table<PBXPhoneBookDataTable>("PBXPhoneBook");

        public class PBXPhoneBookDataTable : TypedTable<PBXPhoneBookRow>
        {
            /// <summary>
            /// No key columns are named, so there is no Find helper. UserID is the last column and
            /// is not among the arguments of AddPBXPhoneBookRow.
            /// </summary>
            public PBXPhoneBookDataTable() : base("PBXPhoneBook", "", "Name:string Number:string Hide:bool! IsEditable:bool! Comment:string EditableEntryID:int Status:short! UserID:int!") { }
            /// <summary>
            /// Values follow column order from Name through Status. EditableEntryID is a plain int
            /// here and cannot be passed as null, so a row without an editable entry is added and
            /// then passed through SetEditableEntryIDNull.
            /// </summary>
            public PBXPhoneBookRow AddPBXPhoneBookRow(string Name, string Number, bool Hide, bool IsEditable, string Comment, int EditableEntryID, short Status) => AddValues(Name, Number, Hide, IsEditable, Comment, EditableEntryID, Status);
        }

        public class PBXPhoneBookRow : TypedRow
        {
            internal PBXPhoneBookRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// The add helper takes no value for UserID; this property is the typed way to set it
            /// on a new row.
            /// </summary>
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            /// <summary>
            /// Writes DBNull.Value straight into the column; the row has no typed EditableEntryID
            /// property that could carry a null.
            /// </summary>
            public void SetEditableEntryIDNull() => this["EditableEntryID"] = DBNull.Value;
        }
    }
}
