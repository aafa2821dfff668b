// Typed DataSet DataSetUser: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetUser : TypedDataSet
    {
        /// <summary>
        /// The base constructor receives every table of the set, and the Relate calls below name
        /// tables by the strings those tables pass to their own base constructors, so a table must
        /// be in this list before any relation can refer to it. Fifteen tables are passed in, and
        /// ten of them are tied to Users below.
        /// </summary>
        public DataSetUser() : base("DataSetUser", new UsersDataTable(), new MembershipDataTable(), new PSKDataTable(), new PhoneBookDataTable(), new RedialItemsDataTable(), new SignalRelationsDataTable(), new UserEmailAddressesDataTable(), new UserNTAccountsDataTable(), new UserSituationsDataTable(), new UserIntrusionNumbersDataTable(), new FaxForwardingDataTable(), new UserFileNamesDataTable(), new InternalNumbersDataTable(), new InternalNumbersViewDataTable(), new PublicNumbersViewDataTable())
        {
            // Each Relate call takes a relation name, the parent table and column, then the child
            // table and column. The relation name is the same string that UsersRow passes to
            // Children, so renaming one without the other breaks that accessor. Every relation
            // here hangs off Users.UserID.
            Relate("FK_Users_Membership", "Users", "UserID", "Membership", "UserID");
            Relate("FK_Users_PhoneBook", "Users", "UserID", "PhoneBook", "UserID");
            // The child column is spelled "UserId" here because that is how
            // SignalRelationsDataTable declares it; the other relations use "UserID".
            Relate("FK_Users_SignalRelations", "Users", "UserID", "SignalRelations", "UserId");
            Relate("FK_Users_UserEmailAddresses", "Users", "UserID", "UserEmailAddresses", "UserID");
            Relate("FK_Users_UserNTAccounts", "Users", "UserID", "UserNTAccounts", "UserID");
            Relate("FK_Users_UserSituations", "Users", "UserID", "UserSituations", "UserID");
            Relate("FK_Users_UserIntrusionNumbers", "Users", "UserID", "UserIntrusionNumbers", "UserID");
            Relate("FK_Users_FaxForwarding", "Users", "UserID", "FaxForwarding", "UserID");
            Relate("FK_Users_UserFileNames", "Users", "UserID", "UserFileNames", "UserID");
            // PSK, RedialItems, InternalNumbersView and PublicNumbersView also carry UserID
            // columns but get no relation in this constructor. UsersRow therefore has no child
            // accessor for them, and their rows are matched to users by comparing UserID values.
            // UserIntrusionNumbers.InternalNumberID is likewise not related to InternalNumbers.
            Relate("FK_Users_InternalNumbers", "Users", "UserID", "InternalNumbers", "UserID");
        }

        /// <summary>
        /// Typed table accessors like this one look the table up by name on each call, so the
        /// string must equal the name the table's own constructor passes to its base.
        /// </summary>
        public UsersDataTable Users => Table<UsersDataTable>("Users");

        public class UsersDataTable : TypedTable<UsersRow>
        {
            /// <summary>
            /// The first argument is the table name and the second the key column that FindByUserID
            /// searches. The third is a space-separated list of Name:type column specs that the row
            /// properties read by name. UsersRow exposes only some of these columns; the rest are
            /// reached through the row indexer using the same spelling.
            /// </summary>
            public UsersDataTable() : base("Users", "UserID", "UserID:int+ Name:string! Login:string DefaultFwd:short SuppressOwnNumber:short DelRedialListOnExit:short DelPhoneCallListOnExit:short DelPhoneCBListOnExit:short SecondCallEnabled:short FwdSecCall:short EnablePhoneCallList:short RedialImmediately:short DefaultFwdNum:string MaxRedialListLen:int MaxPhoneCallListLen:int Comment:string EMailAddr:string ShortName:string ScriptPath:string Locked:bool! FwdOnBusy:short FwdOnNoAnswer:short FwdOnBusyNumber:string FwdOnNoAnswerNumber:string FwdOnNoAnswerTimeout:int VoiceMailFile:string MaxVoiceMailRecLen:int NewVoicemail:int! ExchangeMailbox:string ExchangeMailboxID:string CodecG711:bool! CodecG729:bool! CodecT38:bool! ConferenceUser:bool! RecordingCodec:byte SIPLoginAllowed:bool! SIPAuthMode:byte! LoginDeviceType:byte! ProfileID:int! LocationID:int! FeatureProfileID:int! WindowsLoginAllowed:bool! AdminProfileID:int! RIEnabled:bool RIUsePIN:bool RIPIN:bytes EnableParallelCalls:bool MobileExtensionEnabled:bool! NumberMobilePhone:string IpPbxLoginAllowed:bool! CodecG722:bool! MediaEncryptionType:short! CodecTransparent:bool! NoSupportOfInitialInvitesWithG711AndT38:bool! SupportsFaxmethod3:bool! CodecG711_A_law:bool! CodecPreferenceMode:short! UseServerDefaultCodecs:bool! RecordingWizard:bool! PasswordExpired:bool! PasswordPolicyEnabled:byte! CertificateThumbprint:string LanPhonePin:string AutoLogin:bool! FederatedLoginAllowed:bool! AppMode:int! VoiceTranscriptionEnabled:int! ACDEnabled:int VoiceMessageQuotaHandling:int LoginTime:DateTime AutoLoginPhone:string ChatUserId:string") { }
            public UsersRow NewUsersRow() => NewTypedRow();
            /// <summary>
            /// Rows.Add is the standard DataRowCollection.Add, which throws if the row already
            /// belongs to a table, so a row from NewUsersRow is added exactly once.
            /// </summary>
            public void AddUsersRow(UsersRow row) => Rows.Add(row);
            /// <summary>
            /// Find takes a single key value because the key here is the single UserID column; a
            /// table with a two-column key, such as Membership, has no such one-argument finder.
            /// </summary>
            public UsersRow FindByUserID(int userID) => Find(userID);
        }

        public class UsersRow : TypedRow
        {
            /// <summary>
            /// The constructor is internal and takes a DataRowBuilder, so callers never create rows
            /// with new; rows come from their table. The same holds for every row class in this
            /// file.
            /// </summary>
            internal UsersRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Getters read through F&lt;T&gt; with the column name, and setters write through the
            /// DataRow indexer, which throws on an unknown column name or a value of the wrong
            /// type. A misspelled name therefore fails at run time, not at compile time.
            /// </summary>
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public string Login { get => F<string>("Login"); set => this["Login"] = value; }
            public string Comment { get => F<string>("Comment"); set => this["Comment"] = value; }
            public string EMailAddr { get => F<string>("EMailAddr"); set => this["EMailAddr"] = value; }
            public bool Locked { get => F<bool>("Locked"); set => this["Locked"] = value; }
            public int NewVoicemail { get => F<int>("NewVoicemail"); set => this["NewVoicemail"] = value; }
            public int ProfileID { get => F<int>("ProfileID"); set => this["ProfileID"] = value; }
            public int LocationID { get => F<int>("LocationID"); set => this["LocationID"] = value; }
            public int FeatureProfileID { get => F<int>("FeatureProfileID"); set => this["FeatureProfileID"] = value; }
            public bool WindowsLoginAllowed { get => F<bool>("WindowsLoginAllowed"); set => this["WindowsLoginAllowed"] = value; }
            public int AdminProfileID { get => F<int>("AdminProfileID"); set => this["AdminProfileID"] = value; }
            /// <summary>
            /// RIPIN holds raw bytes; where the column may be empty, test it with IsRIPINNull
            /// before reading.
            /// </summary>
            public byte[] RIPIN { get => F<byte[]>("RIPIN"); set => this["RIPIN"] = value; }
            public bool MobileExtensionEnabled { get => F<bool>("MobileExtensionEnabled"); set => this["MobileExtensionEnabled"] = value; }
            public bool IpPbxLoginAllowed { get => F<bool>("IpPbxLoginAllowed"); set => this["IpPbxLoginAllowed"] = value; }
            public bool SupportsFaxmethod3 { get => F<bool>("SupportsFaxmethod3"); set => this["SupportsFaxmethod3"] = value; }
            public byte PasswordPolicyEnabled { get => F<byte>("PasswordPolicyEnabled"); set => this["PasswordPolicyEnabled"] = value; }
            public int ACDEnabled { get => F<int>("ACDEnabled"); set => this["ACDEnabled"] = value; }
            public int VoiceMessageQuotaHandling { get => F<int>("VoiceMessageQuotaHandling"); set => this["VoiceMessageQuotaHandling"] = value; }
            public DateTime LoginTime { get => F<DateTime>("LoginTime"); set => this["LoginTime"] = value; }
            /// <summary>
            /// The null helpers exist only for some columns: EMailAddr can be tested and cleared,
            /// LoginTime can only be cleared, and RIPIN can only be tested. Clearing writes
            /// DBNull.Value rather than null, which is how a DataRow marks an empty field.
            /// </summary>
            public bool IsEMailAddrNull() => IsNull("EMailAddr");
            public void SetEMailAddrNull() => this["EMailAddr"] = DBNull.Value;
            public void SetLoginTimeNull() => this["LoginTime"] = DBNull.Value;
            public bool IsRIPINNull() => IsNull("RIPIN");
            /// <summary>
            /// Each child accessor follows the relation named in its string and returns the linked
            /// rows of that table as an array. The name must match one given to Relate in the
            /// dataset constructor.
            /// </summary>
            public MembershipRow[] GetMembershipRows() => Children<MembershipRow>("FK_Users_Membership");
            public PhoneBookRow[] GetPhoneBookRows() => Children<PhoneBookRow>("FK_Users_PhoneBook");
            public SignalRelationsRow[] GetSignalRelationsRows() => Children<SignalRelationsRow>("FK_Users_SignalRelations");
            public UserEmailAddressesRow[] GetUserEmailAddressesRows() => Children<UserEmailAddressesRow>("FK_Users_UserEmailAddresses");
            public UserNTAccountsRow[] GetUserNTAccountsRows() => Children<UserNTAccountsRow>("FK_Users_UserNTAccounts");
            public UserSituationsRow[] GetUserSituationsRows() => Children<UserSituationsRow>("FK_Users_UserSituations");
            public UserIntrusionNumbersRow[] GetUserIntrusionNumbersRows() => Children<UserIntrusionNumbersRow>("FK_Users_UserIntrusionNumbers");
            public FaxForwardingRow[] GetFaxForwardingRows() => Children<FaxForwardingRow>("FK_Users_FaxForwarding");
            public UserFileNamesRow[] GetUserFileNamesRows() => Children<UserFileNamesRow>("FK_Users_UserFileNames");
            public InternalNumbersRow[] GetInternalNumbersRows() => Children<InternalNumbersRow>("FK_Users_InternalNumbers");
        }

        public MembershipDataTable Membership => Table<MembershipDataTable>("Membership");

        public class MembershipDataTable : TypedTable<MembershipRow>
        {
            /// <summary>
            /// The key lists two columns, UserID and GroupID, so a user can belong to many groups
            /// but holds only one row per group. This table has no typed add or find method.
            /// </summary>
            public MembershipDataTable() : base("Membership", "UserID,GroupID", "UserID:int! GroupID:int! Position:int CallDeliveryDisabled:bool") { }
        }

        public class MembershipRow : TypedRow
        {
            internal MembershipRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public int GroupID { get => F<int>("GroupID"); set => this["GroupID"] = value; }
        }

        public PSKDataTable PSK => Table<PSKDataTable>("PSK");

        public class PSKDataTable : TypedTable<PSKRow>
        {
            /// <summary>
            /// The key is UserID and Type together, so each user holds at most one PSK row per Type
            /// value.
            /// </summary>
            public PSKDataTable() : base("PSK", "UserID,Type", "UserID:int! Type:short! PSK:bytes") { }
            /// <summary>
            /// The arguments go in the same order as the columns in the spec (UserID, Type, PSK),
            /// and the new row is returned to the caller.
            /// </summary>
            public PSKRow AddPSKRow(int UserID, short Type, byte[] PSK) => AddValues(UserID, Type, PSK);
        }

        public class PSKRow : TypedRow
        {
            internal PSKRow(DataRowBuilder builder) : base(builder) { }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public short Type { get => F<short>("Type"); set => this["Type"] = value; }
            /// <summary>
            /// This property reads the PSK column of the row; the table and the dataset property
            /// share the same name.
            /// </summary>
            public byte[] PSK { get => F<byte[]>("PSK"); set => this["PSK"] = value; }
        }

        public PhoneBookDataTable PhoneBook => Table<PhoneBookDataTable>("PhoneBook");

        public class PhoneBookDataTable : TypedTable<PhoneBookRow>
        {
            /// <summary>
            /// EntryID is the key; UserID links each entry to its owner through FK_Users_PhoneBook.
            /// </summary>
            public PhoneBookDataTable() : base("PhoneBook", "EntryID", "EntryID:int+ UserID:int! Name:string Number:string SearchNumber:string Hide:bool!") { }
        }

        public class PhoneBookRow : TypedRow
        {
            internal PhoneBookRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public RedialItemsDataTable RedialItems => Table<RedialItemsDataTable>("RedialItems");

        public class RedialItemsDataTable : TypedTable<RedialItemsRow>
        {
            /// <summary>
            /// RedialItems has a UserID column but no relation to Users in this set, so its rows
            /// are found with FindById or by scanning for a UserID, not from a UsersRow.
            /// </summary>
            public RedialItemsDataTable() : base("RedialItems", "Id", "Id:int+ UserID:int! Number:string DateTime:DateTime! Name:string StartTime:DateTime EndTime:DateTime NumberCanonical:string") { }
            public RedialItemsRow FindById(int id) => Find(id);
        }

        public class RedialItemsRow : TypedRow
        {
            internal RedialItemsRow(DataRowBuilder builder) : base(builder) { }
            public int Id { get => F<int>("Id"); set => this["Id"] = value; }
            public int UserID { get => F<int>("UserID"); set => this["UserID"] = value; }
            public string Number { get => F<string>("Number"); set => this["Number"] = value; }
            public DateTime DateTime { get => F<DateTime>("DateTime"); set => this["DateTime"] = value; }
            public string Name { get => F<string>("Name"); set => this["Name"] = value; }
            public DateTime StartTime { get => F<DateTime>("StartTime"); set => this["StartTime"] = value; }
            public DateTime EndTime { get => F<DateTime>("EndTime"); set => this["EndTime"] = value; }
            public string NumberCanonical { get => F<string>("NumberCanonical"); set => this["NumberCanonical"] = value; }
            /// <summary>
            /// The existence of these checks marks StartTime, EndTime and NumberCanonical as
            /// columns that can hold DBNull; test them before reading the matching property.
            /// </summary>
            public bool IsEndTimeNull() => IsNull("EndTime");
            public bool IsNumberCanonicalNull() => IsNull("NumberCanonical");
            public bool IsStartTimeNull() => IsNull("StartTime");
        }

        public SignalRelationsDataTable SignalRelations => Table<SignalRelationsDataTable>("SignalRelations");

        public class SignalRelationsDataTable : TypedTable<SignalRelationsRow>
        {
            /// <summary>
            /// SigRelID is the key. Both UserId and GroupId appear in the spec, but only UserId
            /// takes part in FK_Users_SignalRelations.
            /// </summary>
            public SignalRelationsDataTable() : base("SignalRelations", "SigRelID", "SigRelID:int+ UserId:int GroupId:int Type:int! SignalToUserId:int SignalToGroupId:int SignalToSiteId:int! SiteId:int! GlobalID:Guid") { }
        }

        public class SignalRelationsRow : TypedRow
        {
            internal SignalRelationsRow(DataRowBuilder builder) : base(builder) { }
            public int SigRelID { get => F<int>("SigRelID"); set => this["SigRelID"] = value; }
            public int UserId { get => F<int>("UserId"); set => this["UserId"] = value; }
        }

        public UserEmailAddressesDataTable UserEmailAddresses => Table<UserEmailAddressesDataTable>("UserEmailAddresses");

        public class UserEmailAddressesDataTable : TypedTable<UserEmailAddressesRow>
        {
            /// <summary>
            /// Each address is its own row keyed by EntryID. This sits alongside the single
            /// EMailAddr column on UsersRow, which is a separate field.
            /// </summary>
            public UserEmailAddressesDataTable() : base("UserEmailAddresses", "EntryID", "EntryID:int+ UserID:int! Address:string! Type:short!") { }
        }

        public class UserEmailAddressesRow : TypedRow
        {
            internal UserEmailAddressesRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            /// <summary>
            /// This is the only child row in the set that navigates back to its user. Reading
            /// follows FK_Users_UserEmailAddresses to the parent UsersRow, and setting hands the
            /// new parent to SetParent under the same relation name.
            /// </summary>
            public UsersRow UsersRow { get => Parent<UsersRow>("FK_Users_UserEmailAddresses"); set => SetParent("FK_Users_UserEmailAddresses", value); }
        }

        public UserNTAccountsDataTable UserNTAccounts => Table<UserNTAccountsDataTable>("UserNTAccounts");

        public class UserNTAccountsDataTable : TypedTable<UserNTAccountsRow>
        {
            /// <summary>
            /// Keyed by EntryID, so one user can have several NTAccount rows, each linked through
            /// FK_Users_UserNTAccounts.
            /// </summary>
            public UserNTAccountsDataTable() : base("UserNTAccounts", "EntryID", "EntryID:int+ UserID:int! NTAccount:string!") { }
        }

        public class UserNTAccountsRow : TypedRow
        {
            internal UserNTAccountsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public UserSituationsDataTable UserSituations => Table<UserSituationsDataTable>("UserSituations");

        public class UserSituationsDataTable : TypedTable<UserSituationsRow>
        {
            public UserSituationsDataTable() : base("UserSituations", "EntryID", "EntryID:int+ UserID:int! Situation:int! Number:string") { }
        }

        public class UserSituationsRow : TypedRow
        {
            internal UserSituationsRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
        }

        public UserIntrusionNumbersDataTable UserIntrusionNumbers => Table<UserIntrusionNumbersDataTable>("UserIntrusionNumbers");

        public class UserIntrusionNumbersDataTable : TypedTable<UserIntrusionNumbersRow>
        {
            /// <summary>
            /// InternalNumberID refers to an internal number by value only; no relation in this set
            /// links it to InternalNumbersRow.
            /// </summary>
            public UserIntrusionNumbersDataTable() : base("UserIntrusionNumbers", "EntryID", "EntryID:int+ UserID:int! InternalNumberID:int!") { }
        }

        public class UserIntrusionNumbersRow : TypedRow
        {
            internal UserIntrusionNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int EntryID { get => F<int>("EntryID"); set => this["EntryID"] = value; }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
        }

        public FaxForwardingDataTable FaxForwarding => Table<FaxForwardingDataTable>("FaxForwarding");

        public class FaxForwardingDataTable : TypedTable<FaxForwardingRow>
        {
            /// <summary>
            /// FaxForwardingID is the key, so a user can have several forwarding rows, which
            /// GetFaxForwardingRows returns together.
            /// </summary>
            public FaxForwardingDataTable() : base("FaxForwarding", "FaxForwardingID", "FaxForwardingID:int+ UserID:int! Type:short! Address:string Data:string") { }
        }

        public class FaxForwardingRow : TypedRow
        {
            internal FaxForwardingRow(DataRowBuilder builder) : base(builder) { }
            public int FaxForwardingID { get => F<int>("FaxForwardingID"); set => this["FaxForwardingID"] = value; }
        }

        public UserFileNamesDataTable UserFileNames => Table<UserFileNamesDataTable>("UserFileNames");

        public class UserFileNamesDataTable : TypedTable<UserFileNamesRow>
        {
            /// <summary>
            /// ExtendedProperties is the standard DataTable property bag. Storing "UserFiles" under
            /// the "DbTable" key keeps a second name with this table that differs from its
            /// in-memory name, UserFileNames, for any code that reads that key.
            /// </summary>
            public UserFileNamesDataTable() : base("UserFileNames", "FileID", "FileID:int+ UserID:int! Name:string! FileName:string!") { ExtendedProperties["DbTable"] = "UserFiles"; }
        }

        public class UserFileNamesRow : TypedRow
        {
            internal UserFileNamesRow(DataRowBuilder builder) : base(builder) { }
            public int FileID { get => F<int>("FileID"); set => this["FileID"] = value; }
        }

        public InternalNumbersDataTable InternalNumbers => Table<InternalNumbersDataTable>("InternalNumbers");

        public class InternalNumbersDataTable : TypedTable<InternalNumbersRow>
        {
            /// <summary>
            /// InternalNumbers carries both UserID and GroupID, but only UserID is related to Users
            /// in this set.
            /// </summary>
            public InternalNumbersDataTable() : base("InternalNumbers", "InternalNumberID", "InternalNumberID:int+ Number:string! Hide:bool! UserID:int GroupID:int IsFaxNumber:bool!") { }
        }

        public class InternalNumbersRow : TypedRow
        {
            internal InternalNumbersRow(DataRowBuilder builder) : base(builder) { }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
        }

        public InternalNumbersViewDataTable InternalNumbersView => Table<InternalNumbersViewDataTable>("InternalNumbersView");

        public class InternalNumbersViewDataTable : TypedTable<InternalNumbersViewRow>
        {
            /// <summary>
            /// Both view tables are keyed by their own ID columns and take part in no relation, so
            /// their rows stand apart from Users. OwnerName appears only in these two views.
            /// </summary>
            public InternalNumbersViewDataTable() : base("InternalNumbersView", "InternalNumberID", "InternalNumberID:int! Number:string! Hide:bool! IsFaxNumber:bool! UserID:int GroupID:int OwnerName:string") { }
        }

        public class InternalNumbersViewRow : TypedRow
        {
            internal InternalNumbersViewRow(DataRowBuilder builder) : base(builder) { }
            public int InternalNumberID { get => F<int>("InternalNumberID"); set => this["InternalNumberID"] = value; }
        }

        public PublicNumbersViewDataTable PublicNumbersView => Table<PublicNumbersViewDataTable>("PublicNumbersView");

        public class PublicNumbersViewDataTable : TypedTable<PublicNumbersViewRow>
        {
            /// <summary>
            /// Each public number row also carries InternalNumberID and InternalNumber directly,
            /// with no relation to InternalNumbers.
            /// </summary>
            public PublicNumbersViewDataTable() : base("PublicNumbersView", "PublicNumberID", "PublicNumberID:int! Number:string! Hide:bool! InternalNumberID:int InternalNumber:string UserID:int GroupID:int OwnerName:string") { }
        }

        public class PublicNumbersViewRow : TypedRow
        {
            internal PublicNumbersViewRow(DataRowBuilder builder) : base(builder) { }
            public int PublicNumberID { get => F<int>("PublicNumberID"); set => this["PublicNumberID"] = value; }
        }
    }
}
