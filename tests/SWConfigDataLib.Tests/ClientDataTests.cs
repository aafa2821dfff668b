/*
 * Tests the data managers for client data against a fresh SQLite file per test. Phone client flags
 * stored as small integers are read and written as booleans. User view queries are chosen by a
 * query kind, and locked users are left out when permission is checked. Key-value lists are kept
 * per user and name, with key names getting their ids once.
 */
using System.Linq;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ClientUserData;
using Xunit;

namespace SWConfigDataLib.Tests
{
    public class ClientDataTests
    {
        [Fact]
        public void PhoneClientFlagsAreReadFromAndWrittenToTheirSmallintColumns()
        {
            var ds = new DataSetPhoneClient();
            using (var db = new TestDatabase(ds.Users))
            {
                // Only four columns are given; TestDatabase's defaults fill the other non-null
                // numeric columns with 0, and 2 tests a value that is neither 0 nor 1.
                db.Execute("INSERT INTO [Users] ([UserID], [EnablePhoneCallList], [RedialImmediately], [NewVoicemail]) VALUES (7, 1, 0, 2)");
                var dm = new DMPhoneClient();

                dm.fillDataSet(ds, 7);
                DataSetPhoneClient.UsersRow row = ds.Users.Single();
                Assert.True(row.bEnablePhoneCallList);
                Assert.False(row.bRedialImmediately);
                // A flag the insert left out reads as null, not false.
                Assert.True(row.IsNull("bDelRedialListOnExit"));

                row.bRedialImmediately = true;
                Assert.Equal(1, dm.updateDataSet(ds));
                var reloaded = new DataSetPhoneClient();
                dm.fillDataSet(reloaded, 7);
                Assert.True(reloaded.Users.Single().bRedialImmediately);
                // NewVoicemail is read as a plain int and keeps its 2 through the write, so the
                // update did not fold it into a flag.
                Assert.Equal(2, (int)reloaded.Users.Single()["NewVoicemail"]);
            }
        }

        [Fact]
        public void UserViewQueriesSelectByIdOrNameAndLeaveLockedUsersOutWhenPermissionIsChecked()
        {
            var ds = new DataSetUserView();
            using (var db = new TestDatabase(ds.Users, ds.MobileIdentificationNumbers))
            {
                // The view is created by hand because TestDatabase makes only tables.
                db.Execute("CREATE VIEW [UserLegacyView] AS SELECT [UserID], [IpPbxPassword] FROM [Users]");
                // bob is locked and ann is not, which the permission-checked queries below tell
                // apart.
                db.Execute("INSERT INTO [Users] ([UserID], [Name], [Locked]) VALUES (1, 'ann', 0), (2, 'bob', 1)");
                var dm = new DMUserView();

                dm.fillDataSet(ds, UserViewQuery.GroupByUser, 2, false);
                Assert.Equal("bob", ds.Users.Single().Name);
                // Clearing keeps Single from seeing bob again; the later fills need no clearing,
                // since the first adds nothing and the second adds only ann.
                ds.Clear();
                dm.fillDataSet(ds, UserViewQuery.QueryByUserName, "bob", true);
                Assert.Empty(ds.Users);
                dm.fillDataSet(ds, UserViewQuery.GetAllUsers, null, true);
                Assert.Equal("ann", ds.Users.Single().Name);
                // ForceUserLogout is a query kind that the fill refuses with ArgumentException.
                Assert.Throws<System.ArgumentException>(() => dm.fillDataSet(ds, UserViewQuery.ForceUserLogout, 1, false));
            }
        }

        [Fact]
        public void ClientDataValuesCreateTheirListAndKeysOnceAndAreUpdatedByID()
        {
            using (var db = new TestDatabase())
            {
                db.Execute("CREATE TABLE [ClientUserDataKey] ([ClientUserDataKeyID] INTEGER PRIMARY KEY AUTOINCREMENT, [Name] NVARCHAR)");
                db.Execute("CREATE TABLE [ClientUserDataList] ([ClientUserDataListID] INTEGER PRIMARY KEY AUTOINCREMENT, [UserID] INT, [Name] NVARCHAR, [DisplayName] NVARCHAR, "
                    + "[Created] DATETIME, [Updated] DATETIME, [Imported] DATETIME, [MaxCount] INT, [Filter] INT)");
                db.Execute("CREATE TABLE [ClientUserDataListEntry] ([ClientUserDataListEntryID] INTEGER PRIMARY KEY AUTOINCREMENT, [ClientUserDataListID] INT, [UserDataKey] INT, "
                    + "[ValueInt] INT, [ValueString] NVARCHAR)");
                // Reset clears what ClientDataKeyList holds, so key ids come from this test's
                // fresh table and not from an earlier test.
                ClientDataKeyList.Reset();
                var dm = new DMClientUserData();

                int key = ClientDataKeyList.GetKeyID("EnableForwarding", true);
                Assert.Equal(key, ClientDataKeyList.GetKeyID("EnableForwarding", true));
                // With create false, an unknown name is not added and gives 0.
                Assert.Equal(0, ClientDataKeyList.GetKeyID("Unknown", false));
                var entry = new ClientUserDataListEntry { UserDataKey = key, ValueInt = 1 };
                dm.SaveListEntries(5, "Main", new[] { entry });
                entry.ValueInt = 0;
                // The second save writes the same entry with its int changed, plus a second entry
                // of the same key; afterwards a single entry holds both the int 0 and the string.
                dm.SaveListEntries(5, "Main", new[] { entry, new ClientUserDataListEntry { UserDataKey = key, ValueString = "x" } });

                ClientUserDataListEntry stored = dm.GetListEntries(5, "Main").Single();
                Assert.Equal(0, stored.ValueInt);
                Assert.Equal("x", stored.ValueString);
                Assert.Equal("EnableForwarding", ClientDataKeyList.GetKeyName(stored.UserDataKey));
                Assert.Empty(dm.GetListEntries(6, "Main"));
            }
        }
    }
}
