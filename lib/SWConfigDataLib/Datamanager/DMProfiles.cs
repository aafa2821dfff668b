using System;
using System.Data;
using System.Linq;
using SWConfigDataLib.Config;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The feature profiles (FeatureProfile) with the features they grant (FeatureProfileEntry).</summary>
    public class DMFeatureProfiles : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, Features = 1, All = 1 }

        public static SubtableNames embeddedSubTables = SubtableNames.Features;

        public DMFeatureProfiles() { }

        public DMFeatureProfiles(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetAll(ref DataSetFeatureProfile ds, SubtableNames sub) => FillProfiles(ds, null, sub);

        public void fillDataSetByFeatureProfileID(ref DataSetFeatureProfile ds, int FeatureProfileID, SubtableNames sub) => FillProfiles(ds, "[FeatureProfileID] = @p0", sub, FeatureProfileID);

        public void fillDataSetByUserID(ref DataSetFeatureProfile ds, int UserID, SubtableNames sub) =>
            FillProfiles(ds, "[FeatureProfileID] IN (SELECT [FeatureProfileID] FROM [Users] WHERE [UserID] = @p0)", sub, UserID);

        public DataSetFeatureProfile.FeatureProfileRow selectSingleEntry(ref DataSetFeatureProfile ds, int FeatureProfileID, bool withSubtables)
        {
            FillProfiles(ds, "[FeatureProfileID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, FeatureProfileID);
            return ds.FeatureProfile.FindByFeatureProfileID(FeatureProfileID);
        }

        private void FillProfiles(DataSetFeatureProfile ds, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.FeatureProfile, where, args);
            if ((sub & SubtableNames.Features) != 0)
                FillChildren(ds.FeatureProfileEntry, "FeatureProfileID", Keys(ds.FeatureProfile, "FeatureProfileID"));
        }

        public int updateDataSet(DataSetFeatureProfile ds) => Update(ds, "FeatureProfile", "FeatureProfileEntry");

        /// <summary>How many users each of the feature profiles is assigned to, in the order of the IDs.</summary>
        public int[] GetFeatureUsage(int[] ProfileIDs) =>
            ProfileIDs.Select(id => Scalar<int>("SELECT COUNT(*) FROM [Users] WHERE [FeatureProfileID] = @p0", id)).ToArray();

        /// <summary>Adds every user feature the server knows to the feature list (FeatureList) where it is missing.</summary>
        public void CheckFeatureListConfiguration(SDBConnection connection)
        {
            var dm = new DMFeatureProfiles(connection);
            foreach (Guid id in FeatureListBase.AllUserFeatureIDs)
                if (dm.Scalar<int>("SELECT COUNT(*) FROM [FeatureList] WHERE [FeatureID] = @p0", id) == 0)
                    dm.Exec("INSERT INTO [FeatureList] ([FeatureID], [Name], [Description]) VALUES (@p0, @p1, @p2)", id, FeatureListBase.GetFeatureName(id), string.Empty);
        }
    }

    /// <summary>The calling rights profiles (Profiles) with their items (ProfileItem).</summary>
    public class DMRightsProfile : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, Items = 1, All = 1 }

        public static SubtableNames embeddedSubTables = SubtableNames.Items;

        public DMRightsProfile() { }

        public DMRightsProfile(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSetAll(ref DataSetRightsProfile ds, OrderBy[] orderBy, SubtableNames sub) => FillProfiles(ds, orderBy, null, sub);

        public void fillDataSetByID(ref DataSetRightsProfile ds, int ProfileID, SubtableNames sub) => FillProfiles(ds, null, "[ProfileID] = @p0", sub, ProfileID);

        public DataSetRightsProfile.ProfilesRow selectSingleEntry(ref DataSetRightsProfile ds, int ProfileID, bool withSubtables)
        {
            FillProfiles(ds, null, "[ProfileID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, ProfileID);
            return ds.Profiles.FindByProfileID(ProfileID);
        }

        private void FillProfiles(DataSetRightsProfile ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.Profiles, orderBy, where, args);
            if ((sub & SubtableNames.Items) != 0)
                FillChildren(ds.ProfileItem, "ProfileID", Keys(ds.Profiles, "ProfileID"));
        }

        public int updateDataSet(DataSetRightsProfile ds) => Update(ds, "Profiles", "ProfileItem");
    }

    /// <summary>The editable entries of the PBX phonebook (EditablePhonebook).</summary>
    public class DMEditablePhoneBook : DMBase
    {
        public DMEditablePhoneBook() { }

        public DMEditablePhoneBook(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSet(ref DataSetEditablePhoneBook ds) => FillWhere(ds.EditablePhonebook, null);

        public void fillDataSet(ref DataSetEditablePhoneBook ds, int EntryID, bool unused) => FillWhere(ds.EditablePhonebook, "[EntryID] = @p0", EntryID);

        public DataSetEditablePhoneBook.EditablePhonebookRow selectSingleEntry(int EntryID)
        {
            var ds = new DataSetEditablePhoneBook();
            return selectSingleEntry(ref ds, EntryID, false);
        }

        /// <summary>Fills the entry into the data set and returns its row, or null (the entry has no sub tables).</summary>
        public DataSetEditablePhoneBook.EditablePhonebookRow selectSingleEntry(ref DataSetEditablePhoneBook ds, int EntryID, bool withSubtables)
        {
            fillDataSet(ref ds, EntryID, withSubtables);
            return ds.EditablePhonebook.FindByEntryID(EntryID);
        }

        /// <summary>The first entry with the name, or null.</summary>
        public DataSetEditablePhoneBook.EditablePhonebookRow selectSingleEntry(string Name)
        {
            var ds = new DataSetEditablePhoneBook();
            FillWhere(ds.EditablePhonebook, "[Name] = @p0", Name);
            return ds.EditablePhonebook.FirstOrDefault();
        }

        /// <summary>Stores a new entry from an unbound row and returns it as saved, with its EntryID.</summary>
        public DataSetEditablePhoneBook.EditablePhonebookRow insertSingleEntry(DataSetEditablePhoneBook.EditablePhonebookRow row)
        {
            if (row.RowState == DataRowState.Detached)
                row.Table.Rows.Add(row);
            Update(row.Table);
            return row;
        }

        public int updateDataSet(DataSetEditablePhoneBook ds) => Update(ds.EditablePhonebook);
    }

    /// <summary>The users as the welcome mails and the presence contexts see them.</summary>
    public class DMUserView : DMBase
    {
        public DMUserView() { }

        public DMUserView(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>
        /// All users with their crypted PBX password (UserLegacyView) and mobile identification numbers;
        /// no system phone flag is stored, so UseAsSystemPhone stays NULL.
        /// </summary>
        public void fillDataSet(DataSetUserView ds) => FillUsers(ds, null);

        /// <summary>
        /// The users a query selects (see <see cref="UserViewQuery"/>); with checkPermission only users whose
        /// login is permitted, that is who are not locked. A forced logout is resolved by the caller.
        /// </summary>
        public void fillDataSet(DataSetUserView ds, UserViewQuery query, object value, bool checkPermission)
        {
            string where;
            switch (query)
            {
                case UserViewQuery.GetAllUsers:
                case UserViewQuery.GetAllUsersCached:
                    where = null;
                    break;
                case UserViewQuery.GroupByUser:
                    where = "u.[UserID] = @p0";
                    break;
                case UserViewQuery.QueryByUserName:
                    where = "u.[Name] = @p0";
                    break;
                default:
                    throw new ArgumentException("Query " + query + " selects no users", nameof(query));
            }
            if (checkPermission)
                where = (where == null ? "" : where + " AND ") + "u.[Locked] = 0";
            FillUsers(ds, where, value);
        }

        private void FillUsers(DataSetUserView ds, string where, params object[] args)
        {
            Fill(ds.Users, "SELECT u.[UserID], u.[Name], u.[ShortName], u.[LocationID], u.[Locked], u.[IpPbxLoginAllowed], u.[WindowsLoginAllowed], u.[SIPLoginAllowed], "
                + "u.[MobileExtensionEnabled], u.[NumberMobilePhone], u.[LanPhonePin], u.[AutoLogin], u.[AutoLoginPhone], l.[IpPbxPassword], u.[EMailAddr], u.[RIPIN] "
                + "FROM [Users] u LEFT JOIN [UserLegacyView] l ON l.[UserID] = u.[UserID]" + (where == null ? "" : " WHERE " + where), where == null ? new object[0] : args);
            FillChildren(ds.MobileIdentificationNumbers, "UserID", Keys(ds.Users, "UserID"));
        }

        /// <summary>For each user ID whether the user's mobile extension is enabled (false for unknown users).</summary>
        public bool[] GetMEUEnabledFlags(int[] UserIDs) =>
            UserIDs.Select(id => Scalar<bool>("SELECT [MobileExtensionEnabled] FROM [Users] WHERE [UserID] = @p0", id)).ToArray();

        /// <summary>Every user with its internal numbers, one row per user and number (table UserInternals).</summary>
        public void fillDataSetWithUserInternals(DataSet ds)
        {
            DataTable table = ds.Tables["UserInternals"] ?? ds.Tables.Add("UserInternals");
            Fill(table, "SELECT u.[UserID], u.[Name], n.[Number] FROM [Users] u LEFT JOIN [InternalNumbers] n ON n.[UserID] = u.[UserID] ORDER BY u.[UserID]");
        }
    }

    /// <summary>The user overview of the administration (UserAdminView1).</summary>
    public class DMAdmin : DMBase
    {
        public DMAdmin() { }

        public DMAdmin(SDBConnection connection, bool unused = false) : base(connection) { }

        /// <summary>
        /// Fills one row per user (or only the user with a UserID above 0): login, location name, first
        /// e-mail address, and the internal and public numbers (and fax numbers) joined with ";".
        /// </summary>
        public void fillDataSetWithUserView1(ref DataSetAdmin ds, int UserID = 0, int LocationID = 0, int GroupID = 0, bool unused = false)
        {
            DataSetAdmin.UserAdminView1DataTable view = ds.UserAdminView1;
            Fill(view, "SELECT u.[UserID], u.[Name], u.[Login], l.[Name] AS [Location], "
                + "COALESCE((SELECT MIN(e.[Address]) FROM [UserEmailAddresses] e WHERE e.[UserID] = u.[UserID]), u.[EMailAddr]) AS [UserEmailAddress] "
                + "FROM [Users] u LEFT JOIN [Locations] l ON l.[LocationID] = u.[LocationID] "
                + "WHERE (@p0 <= 0 OR u.[UserID] = @p0) AND (@p1 <= 0 OR u.[LocationID] = @p1) AND (@p2 <= 0 OR u.[UserID] IN (SELECT [UserID] FROM [Membership] WHERE [GroupID] = @p2))",
                UserID, LocationID, GroupID);
            var numbers = Query("SELECT n.[UserID], n.[Number], n.[IsFaxNumber], p.[Number] AS [PublicNumber] FROM [InternalNumbers] n "
                + "LEFT JOIN [PublicNumbers] p ON p.[InternalNumberID] = n.[InternalNumberID] WHERE n.[UserID] IS NOT NULL").Rows.Cast<DataRow>().ToList();
            foreach (DataSetAdmin.UserAdminView1Row row in view)
            {
                var own = numbers.Where(n => (int)n["UserID"] == row.UserID).ToList();
                string Join(bool fax, string column) => string.Join(";", own.Where(n => (bool)n["IsFaxNumber"] == fax && !(n[column] is DBNull)).Select(n => (string)n[column]).Distinct());
                row.InternalNumbers = Join(false, "Number");
                row.InternalFaxNumbers = Join(true, "Number");
                row.PublicNumbers = Join(false, "PublicNumber");
                row.PublicFaxNumbers = Join(true, "PublicNumber");
            }
            view.AcceptChanges();
        }
    }

    /// <summary>The users whose client data (profile blobs) the server caches.</summary>
    public class DMClientUserData : DMBase
    {
        public DMClientUserData() { }

        public DMClientUserData(SDBConnection connection, bool unused = false) : base(connection) { }

        public System.Collections.Generic.List<int> GetAllUserIDs() => Column<int>("SELECT [UserID] FROM [Users] ORDER BY [UserID]");

        /// <summary>The client data keys (ClientUserDataKey) by id.</summary>
        public System.Collections.Generic.Dictionary<int, string> GetKeys() =>
            Query("SELECT [ClientUserDataKeyID], [Name] FROM [ClientUserDataKey] WHERE [Name] IS NOT NULL").Rows.Cast<DataRow>().ToDictionary(r => To<int>(r[0]), r => (string)r[1]);

        /// <summary>Adds a client data key and returns its id.</summary>
        public int AddKey(string name) => Scalar<int>("INSERT INTO [ClientUserDataKey] ([Name]) VALUES (@p0); " + DBConfig.IdentitySql, name);

        /// <summary>The values of a user's client data list (none when the user has no list of that name).</summary>
        public System.Collections.Generic.List<ClientUserData.ClientUserDataListEntry> GetListEntries(int UserID, string listName) =>
            Query("SELECT e.[ClientUserDataListEntryID], e.[ClientUserDataListID], e.[UserDataKey], e.[ValueInt], e.[ValueString] FROM [ClientUserDataListEntry] e "
                + "JOIN [ClientUserDataList] l ON l.[ClientUserDataListID] = e.[ClientUserDataListID] WHERE l.[UserID] = @p0 AND l.[Name] = @p1", UserID, listName)
            .Rows.Cast<DataRow>().Select(r => new ClientUserData.ClientUserDataListEntry
            {
                ClientUserDataListEntryID = To<int>(r[0]), ClientUserDataListID = To<int>(r[1]), UserDataKey = To<int>(r[2]), ValueInt = To<int>(r[3]), ValueString = To<string>(r[4]),
            }).ToList();

        /// <summary>
        /// Writes values of a user's client data list, which is created when missing: an entry without id takes
        /// the id of the list's entry of its key, or is added; the list's Updated time is set.
        /// </summary>
        public void SaveListEntries(int UserID, string listName, System.Collections.Generic.IEnumerable<ClientUserData.ClientUserDataListEntry> entries)
        {
            DateTime now = DateTime.UtcNow;
            int listID = Scalar<int>("SELECT [ClientUserDataListID] FROM [ClientUserDataList] WHERE [UserID] = @p0 AND [Name] = @p1", UserID, listName);
            if (listID == 0)
                listID = Scalar<int>("INSERT INTO [ClientUserDataList] ([UserID], [Name], [Created], [Updated], [MaxCount], [Filter]) VALUES (@p0, @p1, @p2, @p2, 0, 0); "
                    + DBConfig.IdentitySql, UserID, listName, now);
            else
                Exec("UPDATE [ClientUserDataList] SET [Updated] = @p1 WHERE [ClientUserDataListID] = @p0", listID, now);
            foreach (ClientUserData.ClientUserDataListEntry entry in entries)
            {
                entry.ClientUserDataListID = listID;
                if (entry.ClientUserDataListEntryID == 0)
                    entry.ClientUserDataListEntryID = Scalar<int>("SELECT [ClientUserDataListEntryID] FROM [ClientUserDataListEntry] WHERE [ClientUserDataListID] = @p0 AND [UserDataKey] = @p1",
                        listID, entry.UserDataKey);
                if (entry.ClientUserDataListEntryID == 0)
                    entry.ClientUserDataListEntryID = Scalar<int>("INSERT INTO [ClientUserDataListEntry] ([ClientUserDataListID], [UserDataKey], [ValueInt], [ValueString]) "
                        + "VALUES (@p0, @p1, @p2, @p3); " + DBConfig.IdentitySql, listID, entry.UserDataKey, entry.ValueInt, entry.ValueString);
                else
                    Exec("UPDATE [ClientUserDataListEntry] SET [ValueInt] = @p1, [ValueString] = @p2 WHERE [ClientUserDataListEntryID] = @p0",
                        entry.ClientUserDataListEntryID, entry.ValueInt, entry.ValueString);
            }
        }
    }

    /// <summary>Maintenance of the configuration database.</summary>
    public class DMChangeManagement : DMBase
    {
        public DMChangeManagement(string connectionString) : base(connectionString) { }

        /// <summary>Refreshes the query optimizer's statistics of the database (sp_updatestats).</summary>
        public void UpdateStatistics()
        {
            CommandTimeout = 600;
            Exec("EXEC sp_updatestats");
        }
    }
}
