/*
 * Loads users and their child tables into a DataSetUser, writes them back, and answers single
 * queries on PINs, directory owner SIDs, NT accounts and user files. The fill methods build a
 * parameterized WHERE clause and pass it to FillUsers. FillUsers clears the data set if asked,
 * fills Users, then fills each flagged child table with the UserIDs now in Users. updateDataSet
 * hands the tables to Update in writeOrder, and DeleteCommand replaces the delete of a Users row
 * with a stored procedure. The change-set and security-level methods read row states and original
 * versions, so they only see changes before the data set accepts them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The users (Users) with the tables that hang off a user.</summary>
    public class DMUser : DMBase
    {
        [Flags]
        public enum SubtableNames
        {
            /// <summary>
            /// Three spellings of the same empty set; all equal 0.
            /// </summary>
            None = 0, NONE = None, sntNone = None,
            Membership = 1,
            sntPhoneBook = 2,
            sntSignalRelations = 4,
            UserEmailAddresses = 8,
            UserNTAccounts = 16,
            UserSituations = 32,
            UserIntrusionNumbers = 64,
            FaxForwarding = 128,
            sntUserFileNames = 256,
            InternalNumbers = 512,
            /// <summary>
            /// 1023 is 2^10 − 1, every one of the ten flags 1 through 512 set at once.
            /// </summary>
            ALL = 1023, All = ALL,
        }

        /// <summary>
        /// Each flag selects one list query in getValueLists; flags can be combined.
        /// </summary>
        [Flags]
        public enum ValueLists
        {
            None = 0,
            Locations = 1,
            FeatureProfiles = 2,
            InternalNumbers = 4,
            Charge_Components = 8,
            Groups = 16,
            AdminProfiles = 32,
        }

        /// <summary>The sub tables a user transport carries.</summary>
        public static SubtableNames embeddedSubTables = SubtableNames.Membership | SubtableNames.UserEmailAddresses | SubtableNames.UserNTAccounts | SubtableNames.UserIntrusionNumbers | SubtableNames.InternalNumbers;

        /// <summary>
        /// Pairs each flag with its data set table name. FillSubtables walks the pairs in this
        /// order and loads every table whose flag is set.
        /// </summary>
        private static readonly (SubtableNames flag, string table)[] subtables =
        {
            (SubtableNames.Membership, "Membership"), (SubtableNames.sntPhoneBook, "PhoneBook"), (SubtableNames.sntSignalRelations, "SignalRelations"),
            (SubtableNames.UserEmailAddresses, "UserEmailAddresses"), (SubtableNames.UserNTAccounts, "UserNTAccounts"), (SubtableNames.UserSituations, "UserSituations"),
            (SubtableNames.UserIntrusionNumbers, "UserIntrusionNumbers"), (SubtableNames.FaxForwarding, "FaxForwarding"), (SubtableNames.sntUserFileNames, "UserFileNames"),
            (SubtableNames.InternalNumbers, "InternalNumbers"),
        };

        /// <summary>
        /// The tables in the order Update receives them, with Users ahead of the tables that hold
        /// UserID values. UserFileNames is not in the list; its rows change through
        /// addUserFileEntry and removeFile, which go to the database directly.
        /// </summary>
        private static readonly string[] writeOrder = { "Users", "Membership", "PhoneBook", "SignalRelations", "UserEmailAddresses", "UserNTAccounts", "UserSituations", "UserIntrusionNumbers", "FaxForwarding", "InternalNumbers" };

        public DMUser() { }

        public DMUser(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>
        /// Fills the users that match the filters: a UserID above 0, non-empty strings (LIKE patterns) and
        /// set SBooleans filter; all set filters must match, or any of them with <paramref name="or"/>.
        /// The H323 alias matches the user's name or one of the user's internal numbers.
        /// </summary>
        public void fillDataSet(ref DataSetUser ds, OrderBy[] orderBy, bool clear, bool or, SubtableNames sub, int UserID = 0, string Name = "", string ShortName = "",
            string H323Alias = "", SBoolean H323LoginAllowed = default(SBoolean), SBoolean SipLoginAllowed = default(SBoolean), string LanPhonePin = "",
            string AutoLoginPhone = "", int LocationID = 0, int ProfileID = 0)
        {
            // conditions and args grow together, so the index of each value in args is the number
            // of its placeholder.
            var conditions = new List<string>();
            var args = new List<object>();
            void Add(string condition, object value)
            {
                // Every @v in a condition becomes the same @pN. The H323 alias condition uses @v
                // twice, and both occurrences share one argument.
                conditions.Add(condition.Replace("@v", "@p" + args.Count));
                args.Add(value);
            }
            // Example: UserID 5 and Name "A%" give "[UserID] = @p0 AND [Name] LIKE @p1" with the
            // arguments [5, "A%"]. With or set, they are joined by OR instead.
            if (UserID > 0) Add("[UserID] = @v", UserID);
            if (!string.IsNullOrEmpty(Name)) Add("[Name] LIKE @v", Name);
            if (!string.IsNullOrEmpty(ShortName)) Add("[ShortName] LIKE @v", ShortName);
            // The parentheses keep this inner OR from mixing with the AND that joins the other
            // filters.
            if (!string.IsNullOrEmpty(H323Alias)) Add("([Name] LIKE @v OR [UserID] IN (SELECT [UserID] FROM [InternalNumbers] WHERE [Number] LIKE @v))", H323Alias);
            if (!H323LoginAllowed.IsNull) Add("[IpPbxLoginAllowed] = @v", H323LoginAllowed.Value);
            if (!SipLoginAllowed.IsNull) Add("[SIPLoginAllowed] = @v", SipLoginAllowed.Value);
            if (!string.IsNullOrEmpty(LanPhonePin)) Add("[LanPhonePin] = @v", LanPhonePin);
            if (!string.IsNullOrEmpty(AutoLoginPhone)) Add("[AutoLoginPhone] = @v", AutoLoginPhone);
            if (LocationID > 0) Add("[LocationID] = @v", LocationID);
            if (ProfileID > 0) Add("[ProfileID] = @v", ProfileID);
            FillUsers(ds, clear, orderBy, string.Join(or ? " OR " : " AND ", conditions), sub, args.ToArray());
        }

        /// <summary>
        /// No WHERE clause, so every user is loaded together with the embedded sub tables.
        /// </summary>
        public void fillDataSetAll(ref DataSetUser ds, bool clear, OrderBy[] orderBy) => FillUsers(ds, clear, orderBy, null, embeddedSubTables);

        public void fillDataSetByExistingFaxNumber(ref DataSetUser ds, bool clear, OrderBy[] orderBy) =>
            FillUsers(ds, clear, orderBy, "[UserID] IN (SELECT [UserID] FROM [InternalNumbers] WHERE [IsFaxNumber] = 1)", embeddedSubTables);

        public void fillDataSetByGroupID(ref DataSetUser ds, bool clear, int GroupID, OrderBy[] orderBy) =>
            FillUsers(ds, clear, orderBy, "[UserID] IN (SELECT [UserID] FROM [Membership] WHERE [GroupID] = @p0)", embeddedSubTables, GroupID);

        public void fillDataSetByInternalNumber(ref DataSetUser ds, bool clear, string Number, SubtableNames sub) =>
            FillUsers(ds, clear, null, "[UserID] IN (SELECT [UserID] FROM [InternalNumbers] WHERE [Number] = @p0)", sub, Number);

        /// <summary>The user whose internal number is the longest prefix of the number.</summary>
        public void fillDataSetByLongestNumber(ref DataSetUser ds, bool clear, string Number)
        {
            // Scans every internal number that has a user, keeps those that are an ordinal prefix
            // of Number, and takes the longest. For Number "4711" with "47" (user 2) and "471"
            // (user 9), it picks 9. Between equal lengths, the stable sort keeps the first in
            // query order. With no match, FirstOrDefault gives 0, and the fill looks for UserID 0.
            int userID = Query("SELECT [UserID], [Number] FROM [InternalNumbers] WHERE [UserID] IS NOT NULL").Rows.Cast<DataRow>()
                .Where(r => Number.StartsWith((string)r["Number"], StringComparison.Ordinal))
                .OrderByDescending(r => ((string)r["Number"]).Length).Select(r => (int)r["UserID"]).FirstOrDefault();
            FillUsers(ds, clear, null, "[UserID] = @p0", embeddedSubTables, userID);
        }

        public void fillDataSetByNTAccountName(ref DataSetUser ds, bool clear, string NTAccount) =>
            FillUsers(ds, clear, null, "[UserID] IN (SELECT [UserID] FROM [UserNTAccounts] WHERE [NTAccount] = @p0)", embeddedSubTables, NTAccount);

        /// <summary>Fills the user with the ID (with the embedded sub tables if asked) and returns its row; a user not found is a missing record.</summary>
        public DataSetUser.UsersRow selectSingleEntry(ref DataSetUser ds, int UserID, bool withSubtables)
        {
            // clear is false, so rows already in the data set stay there; the new user is added
            // beside them.
            FillUsers(ds, false, null, "[UserID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, UserID);
            return ds.Users.FindByUserID(UserID) ?? throw new UserDbException(UserDbException.Err.RecordNotFound, "User Not Found");
        }

        /// <summary>
        /// Loads the flagged child tables for this one row's UserID without touching Users.
        /// </summary>
        public void fillDataSetWithChildData(ref DataSetUser ds, DataSetUser.UsersRow row, SubtableNames sub) => FillSubtables(ds, sub, new object[] { row.UserID });

        private void FillUsers(DataSetUser ds, bool clear, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            // Clearing drops every table in the data set, including pending changes that have not
            // been saved.
            if (clear)
                ds.Clear();
            FillWhere(ds.Users, orderBy, where, args);
            // Keys are read after the fill, so the sub tables cover every user in ds.Users,
            // including rows kept from earlier fills when clear is false.
            FillSubtables(ds, sub, Keys(ds.Users, "UserID"));
        }

        private void FillSubtables(DataSetUser ds, SubtableNames sub, IEnumerable<object> userIDs)
        {
            // The IDs are taken into an array once, so every sub table gets the same list.
            object[] ids = userIDs.ToArray();
            foreach (var (flag, table) in subtables)
                if ((sub & flag) != 0)
                    FillChildren(ds.Tables[table], table == "SignalRelations" ? "UserId" : "UserID", ids);
        }

        public int updateDataSet(DataSetUser ds) => Update(ds, writeOrder);

        /// <summary>A user is deleted by the database's procedure, with its numbers, its login and the rows that belong to it.</summary>
        protected override DbCommand DeleteCommand(DbConnection connection, DbTransaction transaction, DataTable table, object[] key)
        {
            // Only Users rows get the procedure; for every other table this returns null.
            if (table.TableName != "Users")
                return null;
            // The procedure is named in the SQL text and takes no positional arguments. Its single
            // parameter is added by hand with the name the procedure expects.
            DbCommand command = Command(connection, "EXEC [dbo].[ixtenex_delUser] @Original_UserID", new object[0], transaction);
            DbParameter userID = command.CreateParameter();
            userID.ParameterName = "@Original_UserID";
            // key[0] is the UserID of the row being deleted.
            userID.Value = key[0];
            command.Parameters.Add(userID);
            return command;
        }

        /// <summary>
        /// Writes the whole data set the row belongs to, not just this row.
        /// </summary>
        public int updateDataSet(DataSetUser.UsersRow row) => updateDataSet((DataSetUser)row.Table.DataSet);

        /// <summary>Writes one sub table of a user.</summary>
        public int updateSubtableDataTable(DataTable table, SubtableNames which, int UserID) => Update(table);

        public void fillDataSetWithRedialItems(ref DataSetUser ds, int UserID) => FillWhere(ds.RedialItems, new[] { new OrderBy("DateTime", true) }, "[UserID] = @p0", UserID);

        /// <summary>
        /// The PSKType value is sent as its short value.
        /// </summary>
        public void FillDataSetWithPSK(DataSetUser ds, int UserID, PSKType type) => FillWhere(ds.PSK, "[UserID] = @p0 AND [Type] = @p1", UserID, (short)type);

        public int UpdateDataSetWithPSK(DataSetUser ds) => Update(ds.PSK);

        /// <summary>Whether a user other than the given one (0: any user) has the phone PIN.</summary>
        public bool IsLanPhonePinUsed(string pin, int exceptUserID) =>
            Scalar<int>("SELECT COUNT(*) FROM [Users] WHERE [LanPhonePin] = @p0 AND [UserID] <> @p1", pin, exceptUserID) > 0;

        /// <summary>All internal numbers with the name of their owner (user or group).</summary>
        public void FillDataSetWithInternalNumberView(DataSetUser ds) => Fill(ds.InternalNumbersView,
            "SELECT n.[InternalNumberID], n.[Number], n.[Hide], n.[IsFaxNumber], n.[UserID], n.[GroupID], COALESCE(u.[Name], g.[Name]) AS [OwnerName] "
            + "FROM [InternalNumbers] n LEFT JOIN [Users] u ON u.[UserID] = n.[UserID] LEFT JOIN [Groups] g ON g.[GroupID] = n.[GroupID]");

        /// <summary>All public numbers with the internal number they route to and its owner.</summary>
        public void FillDataSetWithPublicNumberView(DataSetUser ds) => Fill(ds.PublicNumbersView,
            "SELECT p.[PublicNumberID], p.[Number], p.[Hide], p.[InternalNumberID], n.[Number] AS [InternalNumber], n.[UserID], n.[GroupID], COALESCE(u.[Name], g.[Name]) AS [OwnerName] "
            + "FROM [PublicNumbers] p LEFT JOIN [InternalNumbers] n ON n.[InternalNumberID] = p.[InternalNumberID] "
            + "LEFT JOIN [Users] u ON u.[UserID] = n.[UserID] LEFT JOIN [Groups] g ON g.[GroupID] = n.[GroupID]");

        /// <summary>
        /// Only the lists whose flags are set are queried. Charge_Components reads from the
        /// Profiles table.
        /// </summary>
        public DataSet getValueLists(ValueLists lists) => ValueLists(lists,
            List(ValueLists.Locations, "SELECT [LocationID], [Name] FROM [Locations]"),
            List(ValueLists.FeatureProfiles, "SELECT [FeatureProfileID], [Name] FROM [FeatureProfile]"),
            List(ValueLists.InternalNumbers, "SELECT [InternalNumberID], [Number] FROM [InternalNumbers]"),
            List(ValueLists.Charge_Components, "SELECT [ProfileID], [Name] FROM [Profiles]"),
            List(ValueLists.Groups, "SELECT [GroupID], [Name] FROM [Groups]"),
            List(ValueLists.AdminProfiles, "SELECT [AdminProfileID], [Name] FROM [AdminProfiles]"));

        /// <summary>Users added in the data set and not yet saved.</summary>
        public List<DataSetUser.UsersRow> GetNewUsers(DataSetUser ds) => ds.Users.Where(r => r.RowState == DataRowState.Added).ToList();

        /// <summary>IDs of the saved users whose password policy setting changed in the data set.</summary>
        public ICollection<int> GetUsersWithPasswordPolicyChanged(DataSetUser ds) =>
            ds.Users.Where(r => r.RowState == DataRowState.Modified && !Equals(r["PasswordPolicyEnabled", DataRowVersion.Original], r["PasswordPolicyEnabled"]))
                .Select(r => r.UserID).ToList();

        /// <summary>
        /// Names of the users whose sign-in must be renewed after the save: deleted users and users whose
        /// login, lock, admin profile, expired password or login permissions changed.
        /// </summary>
        public List<string> CreateUserPasswordChangeSet(DataSetUser ds) =>
            ds.Users.Rows.Cast<DataSetUser.UsersRow>().SelectMany(CreateUserPasswordChangeSetForRow).ToList();

        public List<string> CreateUserPasswordChangeSetForRow(DataSetUser.UsersRow row)
        {
            var result = new List<string>();
            // A deleted row's current values cannot be read, so the name comes from the Original
            // version.
            if (row.RowState == DataRowState.Deleted)
                result.Add((string)row["Name", DataRowVersion.Original]);
            else if (row.RowState == DataRowState.Modified && new[] { "Name", "Login", "Locked", "AdminProfileID", "PasswordExpired", "IpPbxLoginAllowed", "WindowsLoginAllowed" }
                         .Any(c => !Equals(row[c, DataRowVersion.Original], row[c])))
                result.Add((string)row["Name", DataRowVersion.Original]);
            return result;
        }

        /// <summary>
        /// The highest security level the admin profiles of the changed users require (original and new
        /// profile). lowerSecurityLevelFound: the calling user's own level is below it; securityLevelError:
        /// a profile has no level.
        /// </summary>
        public short GetMaxSecurityLevelRequired(DataSetUser ds, Dictionary<int, short> requiredSecurityLevels, int currentUserID,
            out bool lowerSecurityLevelFound, out bool securityLevelError)
        {
            bool error = false;
            // Maps a profile ID to its required level. A value that is not an int, such as DBNull,
            // or an ID missing from the dictionary, sets the error flag and counts as 0.
            short Level(object profile)
            {
                if (profile is int id && requiredSecurityLevels.TryGetValue(id, out short level))
                    return level;
                error = true;
                return 0;
            }
            short max = 0;
            foreach (DataRow row in ds.Users.Rows)
            {
                // Unchanged rows cannot raise the required level, so they are skipped.
                if (row.RowState == DataRowState.Unchanged)
                    continue;
                // Added rows have no Original version and deleted rows have no current one, so
                // each version is read only where it exists. A modified row counts both.
                if (row.HasVersion(DataRowVersion.Original))
                    max = Math.Max(max, Level(row["AdminProfileID", DataRowVersion.Original]));
                if (row.RowState != DataRowState.Deleted)
                    max = Math.Max(max, Level(row["AdminProfileID"]));
            }
            // The level required by the calling user's own admin profile.
            short own = Scalar<short>("SELECT p.[RequiredSecurityLevel] FROM [Users] u JOIN [AdminProfiles] p ON p.[AdminProfileID] = u.[AdminProfileID] WHERE u.[UserID] = @p0", currentUserID);
            // Example: a user moved from a profile of level 3 to one of level 7 gives max 7; if
            // the caller's own level is 5, the flag is true. A currentUserID of 0 never sets it.
            lowerSecurityLevelFound = currentUserID > 0 && own < max;
            securityLevelError = error;
            return max;
        }

        /// <summary>
        /// A user without an ADOwner row gets an empty string.
        /// </summary>
        public string GetIpPbxOwnerSIDByUserID(int UserID) => Scalar<string>("SELECT [OwnerSID] FROM [ADOwner] WHERE [UserID] = @p0", UserID) ?? string.Empty;

        public int GetIpPbxUserBySID(string sid) => Scalar<int>("SELECT [UserID] FROM [ADOwner] WHERE [OwnerSID] = @p0", sid);

        public void AddOwnerSID(int UserID, string sid) => Exec("INSERT INTO [ADOwner] ([UserID], [OwnerSID]) VALUES (@p0, @p1)", UserID, sid);

        public void SetOwnerSID(int UserID, string sid) => Exec("UPDATE [ADOwner] SET [OwnerSID] = @p1 WHERE [UserID] = @p0", UserID, sid);

        public void DeleteADOwner(int UserID) => Exec("DELETE FROM [ADOwner] WHERE [UserID] = @p0", UserID);

        /// <summary>The NT account of every user that has exactly one.</summary>
        public Dictionary<int, string> GetUniqueNTAccountMappings() =>
            Query("SELECT [UserID], MIN([NTAccount]) FROM [UserNTAccounts] GROUP BY [UserID] HAVING COUNT(*) = 1").Rows.Cast<DataRow>()
                .ToDictionary(r => (int)r[0], r => (string)r[1]);

        /// <summary>Stores a file of the user and adds its entry to the user's file names.</summary>
        public void addUserFileEntry(ref DataSetUser ds, DataSetUser.UsersRow row, string Name, string FileName, byte[] fileData)
        {
            // The file is written to the database at once, outside the data set and outside
            // updateDataSet.
            Exec("INSERT INTO [UserFiles] ([UserID], [Name], [FileName], [FileData]) VALUES (@p0, @p1, @p2, @p3)", row.UserID, Name, FileName, fileData);
            // The user's file names are then loaded again, so the new entry appears in the data
            // set.
            FillChildren(ds.UserFileNames, "UserID", new object[] { row.UserID });
        }

        public byte[] getFileData(int FileID) => Scalar<byte[]>("SELECT [FileData] FROM [UserFiles] WHERE [FileID] = @p0", FileID);

        /// <summary>
        /// Deletes the file at once; UserFileNames in a loaded data set is not refreshed.
        /// </summary>
        public void removeFile(int FileID) => Exec("DELETE FROM [UserFiles] WHERE [FileID] = @p0", FileID);
    }
}
