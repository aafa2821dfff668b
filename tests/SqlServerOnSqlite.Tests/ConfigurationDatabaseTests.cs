/*
 * Runs the configuration controller's data adapters and the data manager against a freshly
 * installed SQLite database file. xUnit creates a new instance for each test, so the constructor
 * gives every test its own file and schema. Dispose releases pooled connections before deleting
 * the file and its write-ahead-log companions. The tests cover a user's life cycle, the seeded
 * administrator, identity column types, data written by the data manager and read by an adapter,
 * call journal trimming, trunk selection, chunked file data, and columns the database fills
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using SqlServerOnSqlite;
using SWConfigDataLib.Config;
using SWConfigDataLib.Datamanager;
using Xunit;

namespace SqlServerOnSqlite.Tests
{
    /// <summary>The configuration controller's adapters on a new database file of the SQLite stand-in for SQL Server.</summary>
    public class ConfigurationDatabaseTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps the files of parallel or leftover tests apart.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly string connectionString;

        public ConfigurationDatabaseTests()
        {
            // The connection string is written in SQL Server form; Install takes it as it is and
            // creates the schema and initial rows in the file.
            connectionString = "Data Source=" + file + ";Initial Catalog=IpPbx;Integrated Security=True;MultipleActiveResultSets=True";
            SqliteDatabase.Install(connectionString);
        }

        public void Dispose()
        {
            // Pooled connections keep the file open, and File.Delete would fail while they do.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // The -wal and -shm files exist only when the database runs in write-ahead-log mode;
            // File.Delete does nothing for names that do not exist.
            foreach (string path in new[] { file, file + "-wal", file + "-shm" })
                File.Delete(path);
        }

        [Fact]
        public void UserIsCreatedReadChangedAndDeleted()
        {
            var users = new UserDataAdapter(connectionString);
            // The returned object carries the UserID the database assigned, which all the later
            // calls use.
            User created = users.CreateUser(new User { Name = "Alice", Login = "alice", LocationID = 1, ProfileID = 1, FeatureProfileID = 1, AdminProfileID = 2 });

            Assert.Equal("alice", users.GetUser(created.UserID).Login);
            Assert.True(users.SetPasswordExpired(created.UserID, true));
            Assert.True(users.IsUserPasswordExpired(created.UserID));
            // SetLanPhonePin reports success with 0, not with true.
            Assert.Equal(0, users.SetLanPhonePin(created.UserID, "1234"));
            Assert.True(users.UserHasLanPhonePin(created.UserID));
            Assert.True(users.DeleteUser(created.UserID));
            Assert.Null(users.GetUser(created.UserID));
            // A second delete finds no row and returns false instead of throwing.
            Assert.False(users.DeleteUser(created.UserID));
        }

        [Fact]
        public void NewDatabaseHoldsTheAdministratorWithItsLocalPassword()
        {
            // The lookup is by login name, so displayNameMatch stays false.
            FullUserCredentials credentials = new LoginDataAdapter(connectionString).GetUserFullCredentials("admin", out List<UserRole> roles, out bool displayNameMatch);

            // The stored hash must equal a fresh hash of the default password with the stored
            // salt.
            Assert.Equal(UserCredentials.HashPassword("admin", credentials.Salt), credentials.IpPbxPasswordHash);
            Assert.Contains(roles, r => r.RoleName == "IpPbxAdmins");
            Assert.False(displayNameMatch);
        }

        [Fact]
        public void UntypedFillGivesIdentityColumnsAsIntAsSqlServerDoes()
        {
            var table = new DataTable();
            // Factory.Instance is this database's provider factory, used here through plain
            // ADO.NET so that no adapter code shapes the result.
            using (DbConnection connection = Factory.Instance.CreateConnection())
            using (DbDataAdapter adapter = Factory.Instance.CreateDataAdapter())
            {
                connection.ConnectionString = connectionString;
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = "SELECT [UserID] FROM [Users]";
                // The seeded administrator guarantees at least one row for the assertions.
                adapter.Fill(table);
            }

            // Both the column type and the value must be Int32, as SQL Server's int identity
            // gives, and not the 64-bit integer SQLite works with.
            Assert.Equal(typeof(int), table.Columns[0].DataType);
            Assert.IsType<int>(table.Rows[0][0]);
        }

        [Fact]
        public void FeatureProfileStoredByTheDataManagerIsReadByTheAdapter()
        {
            // DBConfig is static: the provider, the identity query and the connection string must
            // be set before the data manager runs, and they stay set for any later code in the
            // process.
            DBConfig.ProviderFactory = Factory.Instance;
            DBConfig.IdentitySql = SqliteDatabase.IdentitySql;
            DBConfig.setDBConnectionString(connectionString);
            var ds = new DataSetFeatureProfile();
            DataRow profile = ds.FeatureProfile.NewRow();
            profile["Name"] = "Sales";
            ds.FeatureProfile.Rows.Add(profile);
            DataRow entry = ds.FeatureProfileEntry.NewRow();
            // The entry is linked to the profile through the key the data set generated for the
            // profile row.
            entry["FeatureProfileID"] = profile["FeatureProfileID"];
            entry["FeatureID"] = Guid.NewGuid();
            ds.FeatureProfileEntry.Rows.Add(entry);
            // After updateDataSet the profile row must hold the database's identity, because the
            // assertion below compares it with the ID the adapter reads.
            new DMFeatureProfiles().updateDataSet(ds);

            var adapter = new FeatureProfileDataAdapter(connectionString);
            int id = adapter.GetFeatureProfileId("Sales");
            Assert.Equal((int)profile["FeatureProfileID"], id);
            // The feature GUID written through the data set must come back as the profile's only
            // entry.
            Assert.Equal(entry["FeatureID"], adapter.GetAllFeatureProfiles().Single(p => p.FeatureProfileID == id).FeatureProfileEntries.Single().FeatureID);
        }

        [Fact]
        public void CallJournalKeepsTheNewestCallsUpToTheListLength()
        {
            var party = new CallParty { Name = "Bob", Number = "200", NumberCanonical = "+200" };
            var journal = new CallJournalDataAdapter(connectionString);
            DateTime start = new DateTime(2024, 5, 6, 7, 8, 9);
            // Two calls with a list length of 2, the argument just before the out parameters, fill
            // the journal.
            for (int call = 1; call <= 2; call++)
                Assert.True(journal.AddPhoneCall(call, 1, party, default(SPCStateModel), start.AddMinutes(call), party, null, start, start, 2, out _, out _, out _));

            // The third call goes past the length of 2: the journal stays at 2 calls, both counted
            // as new, and removed reports 1.
            Assert.True(journal.AddPhoneCall(3, 1, party, default(SPCStateModel), start.AddMinutes(3), party, null, start, start, 2, out int calls, out int newCalls, out int? removed));
            Assert.Equal(2, calls);
            Assert.Equal(2, newCalls);
            Assert.Equal(1, removed);
            // With 99 instead of 1 as the second argument, the call is refused and AddPhoneCall
            // returns false.
            Assert.False(journal.AddPhoneCall(4, 99, party, default(SPCStateModel), start, party, null, start, start, 2, out _, out _, out _));
        }

        [Fact]
        public void TeamsTrunkIsTheOneSwitchedBesideASiteLink()
        {
            // A site link and a Teams trunk, with the port bundle types the database stores for them.
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
            {
                // The rows are written through a direct SQLite connection to the same file,
                // bypassing the adapters.
                connection.Open();
                // Each pass inserts a bundle and then its port, linked by last_insert_rowid(), so
                // every port belongs to the bundle inserted just before it; both ports start
                // disabled.
                foreach (var (name, type) in new[] { ("Site link", (short)SWConfigDataLib.Datamanager.PortBundleType.TrunkSyncCDS5), ("Teams", (short)128) })
                    using (var insert = new System.Data.SQLite.SQLiteCommand("INSERT INTO [PortBundle] ([Name], [PortBundleType], [ProviderID], [ProviderSettingsName]) VALUES (@p0, @p1, '', ''); "
                        + "INSERT INTO [Port] ([PortBundleID], [Name], [Host], [Enabled]) VALUES (last_insert_rowid(), @p0, 'localhost', 0)", connection))
                    {
                        insert.Parameters.AddWithValue("@p0", name);
                        insert.Parameters.AddWithValue("@p1", type);
                        insert.ExecuteNonQuery();
                    }
            }

            // EnableMsTeamsPort must pick the port of the second bundle type, not the site link's
            // port, and switch it on.
            Port port = new PortDataAdapter(connectionString).EnableMsTeamsPort(true, null);
            Assert.Equal("Teams", port.Name);
            Assert.True(port.Enabled);
        }

        [Fact]
        public void FileDataIsAppendedAndReadInChunks()
        {
            var files = new DbFileDataAdapter(connectionString);
            Guid id = Guid.NewGuid();
            // Create writes 3 bytes and Append adds 2, so the size becomes 5.
            files.CreateFileData(id, new byte[] { 1, 2, 3 });
            files.AppendFileData(id, new byte[] { 4, 5 });

            Assert.Equal(5, files.GetFileSize(id));
            // A chunk from offset 3 asking for 10 bytes returns only the 2 that remain; from
            // offset 5, the end, it returns an empty array rather than null.
            Assert.Equal(new byte[] { 4, 5 }, files.GetFileChunkByFileDataId(id, 3, 10));
            Assert.Empty(files.GetFileChunkByFileDataId(id, 5, 10));
            // DeleteFileData returns 0 here; afterwards GetFileSize gives null for the id.
            Assert.Equal(0, files.DeleteFileData(id));
            Assert.Null(files.GetFileSize(id));
        }
    
        /// <summary>Writes through the views and tables whose columns the database fills: the tab list's timestamp, the
        /// failed PIN count of the phone view and the two-factor key, which is the user's.</summary>
        [Fact]
        public void TabListFailedPinCountAndTwoFactorKeyAreStored()
        {
            var tabs = new UserProfileDataAdapter(connectionString);
            // The first put of this list, with 1 as the first argument, comes back with updated
            // set to true.
            tabs.PutTabConfiguration(1, new List<TabInfo> { new TabInfo { TabNumber = 1, PageNumber = 1, Title = "Team" } }, 2, UserProfileDataAdapter.TabListName.@default, out bool updated);
            var users = new UserDataAdapter(connectionString);
            users.AddTwoFactorAuthKey(new UserTwoFactorAuthKey { UserId = 2, CreatedAt = DateTimeOffset.UtcNow, PresharedKey = "KEY" });

            Assert.True(updated);
            Assert.Equal("Team", tabs.GetTabConfiguration(1, UserProfileDataAdapter.TabListName.@default).Single().Title);
            // Each call raises the stored count and returns the new value, 1 and then 2.
            Assert.Equal(1, users.IncreasePhonePinAuthFailedCount(1));
            Assert.Equal(2, users.IncreasePhonePinAuthFailedCount(1));
            Assert.Equal("KEY", users.GetTwoFactorAuthKey(2).PresharedKey);
            // The key was added for user 2 only, so user 1 has none.
            Assert.Null(users.GetTwoFactorAuthKey(1));
        }
    }
}
