/*
 * Exercises server facades and data adapters against the shared test database. Each test sets up
 * what it needs through Database: users, rows inserted by SQL, and a sign-in that makes a user the
 * caller. It then makes one call on the code under test and reads the outcome back through the
 * same or another adapter. Tests that need no user read Database.ConnectionString only so that
 * Database's static constructor runs, which installs the database and points the data layer at it.
 * The tests run one at a time in one database and see rows earlier tests left, so each uses its
 * own names and IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using IpPbx.Cloud.Configuration.Controller;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using Newtonsoft.Json.Linq;
using RenviLix.Server.PowerCloud.Model;
using RenviLix.Server.PowerCloud.Profiles;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Transport.Users;
using RenviLix.WebServices;
using VelbeNo.Certificate;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class FacadeTests
    {
        [Fact]
        public void InternalNumberCollidesWithTheNumbersItIsAPrefixOf()
        {
            int userId = Database.CreateUser("numbered", "Number-2024!");
            // 205 begins with 20, so a lookup of 20 must report it as its one collision, found in
            // the internal numbers.
            Database.Execute("INSERT INTO InternalNumbers (Number, UserID) VALUES ('205', @p0)", userId);
            Database.SignIn("admin", "admin");

            var collisions = new CInternalNumberEnumImpl().GetCollisionInfosForInternalNumber("20");

            var collision = Assert.Single(collisions);
            Assert.Equal("205", collision.Number);
            Assert.Equal("Internals", collision.SourceTable);
        }

        [Fact]
        public void ImportedAdminProfileGetsExactlyThePublishedRoles()
        {
            // A published list marked Changed, with one profile, Helpdesk, whose entries are the
            // given role names.
            AdminProfileInfoList Published(params string[] roles) => new AdminProfileInfoList
            {
                Changed = true,
                AdminProfiles = new List<AdminProfile> { new AdminProfile { Name = "Helpdesk", DisplayName = "Helpdesk", AdminProfileEntries = roles.Select(r => new AdminProfileEntry { APIRoleName = r }).ToList() } },
            };

            AdminProfileImport.ImportListFromPowerCloud(Published("ConfigRead", "Administrators"));
            // The second import drops Administrators and adds SecureValuesR; the asserts below
            // require the stored roles to be replaced, not merged.
            AdminProfileImport.ImportListFromPowerCloud(Published("ConfigRead", "SecureValuesR"));

            // Looks up the ID the imports gave Helpdesk, so the user created with it signs in with
            // the imported roles.
            int profileId = new UserDataAdapter().GetAdministratorProfileId("Helpdesk");
            Database.CreateUser("helper", "Helper-2024!", profileId);
            var principal = Database.SignIn("helper", "Helper-2024!");
            Assert.True(principal.IsInRole("SecureValuesR"));
            Assert.False(principal.IsInRole("Administrators"));
        }

        [Fact]
        public void AdministratorDeletesASignalRelation()
        {
            int signalled = Database.CreateUser("signalled", "Signal-2024!");
            int signalling = Database.CreateUser("signalling", "Signal-2024!");
            // Inserted by SQL so the facade only has to read and delete the relation; both site
            // IDs are 0.
            Database.Execute("INSERT INTO SignalRelations (UserId, Type, SignalToUserId, SiteId, SignalToSiteId) VALUES (@p0, 3, @p1, 0, 0)", signalling, signalled);
            Database.SignIn("admin", "admin");
            var facade = new CUserEnumImpl();
            // Reads the relations afresh on each call: first the entry of the signalling user,
            // then that entry's signal relations.
            TSignalRelationEnum Relations() => facade.GetSignalRelations(facade.getEnumUserIDFilterEx(signalling, true).UsersEntries.Single());

            // Single also checks that exactly one relation existed before the deletion.
            facade.DeleteSignalRelation(Relations().SignalRelationsEntries.Single());

            Assert.Empty(Relations().SignalRelationsEntries);
        }

        [Fact]
        public void NewNumberHistoryEntriesKeepTheirOwnNumbers()
        {
            int userId = Database.CreateUser("historian", "History-2024!", adminProfileId: 2);
            Database.SignIn("historian", "History-2024!");
            var facade = new CPhoneClientFacadeImpl();

            // Two new entries, history numbers 0 and 1, with different dial numbers; each must be
            // stored with its own.
            facade.UpdateNumberHistoryList(new SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryList
            {
                UserID = userId,
                Name = "default",
                NumberHistoryListEntries =
                {
                    new SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryListEntry { HistoryNumber = 0, DialNumber = "111" },
                    new SWConfigDataLib.Datamanager.ClientUserData.NumberHistoryListEntry { HistoryNumber = 1, DialNumber = "222" },
                },
            });

            // Sorted by HistoryNumber, so the check doesn't depend on the order the list comes
            // back in: 0 must give 111 and 1 must give 222.
            var stored = facade.GetNumberHistoryList(userId, "default").NumberHistoryListEntries.OrderBy(x => x.HistoryNumber);
            Assert.Equal(new[] { "111", "222" }, stored.Select(x => x.DialNumber));
        }

        [Fact]
        public void NameKeysOfTheMobileListAreStoredUnderThatList()
        {
            int userId = Database.CreateUser("mobilist", "Mobile-2024!");
            var adapter = new UserProfileDataAdapter();

            // Only what gets stored is checked; both out values are discarded.
            adapter.ReplaceNameKeys(userId, NameKeyListListName.mobile, new List<NameKeyListEntry> { new NameKeyListEntry { NameKeyNumber = 0, DialNumber = "123", Label = "Desk", UserBitmap = "" } }, 5, out _, out _);

            var stored = adapter.GetNameKeyList(userId, NameKeyListListName.mobile);
            Assert.NotNull(stored);
            Assert.Equal("123", Assert.Single(stored.NameKeyListEntries).DialNumber);
            // The same user's default list must stay absent, showing the entry did not land there.
            Assert.Null(adapter.GetNameKeyList(userId, NameKeyListListName.@default));
        }

        [Fact]
        public void StoredSecretSurvivesABatchThatChangesOnlyItsAccessLevel()
        {
            // Reading the field runs Database's static constructor, so the adapters below find the
            // database installed.
            _ = Database.ConnectionString;
            // A 1024-bit exportable root certificate; the same one is passed to both writes and
            // the read.
            var generator = new X509CertGenerator { KeySize = 1024 };
            generator.SetDistinguishedNames("configuration", "DE", null, null, "Example", null);
            var certificate = generator.CreateRootCert(X509KeyStorageFlags.Exportable);
            var adapter = new ServiceConfigDataAdapter();
            ServiceSetting Secret(SettingAccessLevel level) => new ServiceSetting { Service = "Mail", HostName = "pbx", Key = "Password", ValueType = ServiceSettingValueType.String, ValueString = "s3cret", Level = level };

            adapter.PutServiceConfiguration(new List<ServiceSetting> { Secret(SettingAccessLevel.Standard) }, certificate, change => { });
            // Same service, host, key and value as before; only Level goes from Standard to
            // Critical. Afterwards exactly one setting must remain, with the new level and the
            // value still readable.
            adapter.PutServiceConfiguration(new List<ServiceSetting> { Secret(SettingAccessLevel.Critical) }, certificate, change => { });

            var stored = Assert.Single(adapter.GetServiceConfiguration("Mail", "pbx", "Password", certificate));
            Assert.Equal(SettingAccessLevel.Critical, stored.Level);
            Assert.Equal("s3cret", stored.ValueString);
        }

        [Fact]
        public void ServerFacadeKeepsTheFreeStatusTextItIsGiven()
        {
            int userId = Database.CreateUser("freestatus", "Free-2024!");
            Database.SignIn("admin", "admin");
            var facade = new CIppbxServerFacadeImpl();

            facade.SetFreeStatusText(userId, "back at two");

            Assert.Equal("back at two", facade.GetFreeStatusText(userId));
        }

        [Fact]
        public void ChangedDectSystemNameIsLoggedAsAChange()
        {
            Database.SignIn("admin", "admin");
            var facade = new CLorveniaFacadeImpl();
            DectSystem created = facade.CreateDectSystem(new DectSystem { Name = "Hall", Sari = "1", Pin = "1234" });

            facade.PutDectSystem(new DectSystem { DectSystemId = created.DectSystemId, Name = "Hall B", Sari = "1", Pin = "1234" });

            // The window runs from one day before to one day after now, so the entries just
            // written fall inside it; the out value is ignored.
            var logged = new PlatformDataAdatper().GetChangeLog(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), null, null, out _);
            Assert.Equal((int)KindOfChange.Change, logged.Single(x => x.ItemName == "Hall B" && x.AttributeName == "Name").Kind);
        }

        [Fact]
        public void PortTaskReplacingAnUnfinishedOneIsARetryAndOneTheBackendReportedSucceededAnUpdate()
        {
            _ = Database.ConnectionString;
            var adapter = new ProvisioningTasksDataAdapter();
            // Reads ProcessStep from the JSON request document of the port's current task.
            string Step(int port) => (string)JObject.Parse(adapter.GetProvisioningInfoForPort(port).RequestDocument)["ProcessStep"];
            adapter.AddPortProvisioningTask(9001, "Teams", "{}", "{}");
            adapter.AddPortProvisioningTask(9002, "Teams", "{}", "{}");
            // Port 9001 keeps an unfinished task, while the task of port 9002 is set Finished with
            // result Succeeded.
            adapter.SetProvisioningTaskState(adapter.GetProvisioningInfoForPort(9002).Id, ProvTaskState.Finished, "done", null, ProvTaskResult.Succeeded);

            // A second task for each port: the expected step is Retry where the earlier task never
            // finished, and Update where it succeeded.
            adapter.AddPortProvisioningTask(9001, "Teams", "{}", "{}");
            adapter.AddPortProvisioningTask(9002, "Teams", "{}", "{}");

            Assert.Equal("Retry", Step(9001));
            Assert.Equal("Update", Step(9002));
        }

        [Fact]
        public void TrunkRecordingLogSortsByUserNameAndByAction()
        {
            _ = Database.ConnectionString;
            var adapter = new TrunkRecordingDataAdapter();
            int id = adapter.AddTrunkRecording(new NewTrunkRecordingParam { CallId = 7, FileFullName = "call.wav", StartTimeUtc = DateTime.UtcNow, EndTimeUtc = DateTime.UtcNow, TrunkName = "T",
                OriginationAddress = "1", OriginationAddressCanonical = "1", OriginationName = "A", InternalAddress = "2", InternalAddressCanonical = "2", InternalName = "B", RemoteAddress = "3", RemoteAddressCanonical = "3", RemoteName = "C" });
            Guid fileId = Guid.NewGuid();
            // The file ID is set by SQL after the recording is added, so the download log entry
            // below refers to this recording's file.
            Database.Execute("UPDATE TrunkRecording SET FileId = @p0 WHERE TrunkRecordingId = @p1", fileId.ToString(), id);
            adapter.AddDownloadLogEntry(fileId, "rec-b");
            // Two log entries on one recording: rec-b downloads and rec-a deletes. Sorted by user
            // name they come a then b; sorted by action the test expects b's entry first.
            adapter.DeleteTrunkRecording(id, "rec-a", out _);
            IEnumerable<string> Users(TrunkRecordingLogSorting sorting) => adapter.GetTrunkRecordingLog(new TrunkRecordingLogQueryParameters { UsernameFilter = "rec-", SortColumn = sorting }, out _).Select(x => x.Username);

            Assert.Equal(new[] { "rec-a", "rec-b" }, Users(TrunkRecordingLogSorting.Username));
            Assert.Equal(new[] { "rec-b", "rec-a" }, Users(TrunkRecordingLogSorting.Action));
        }

        [Fact]
        public void RemovingTheDayOneConfigurationQueuesADeprovisioningTask()
        {
            _ = Database.ConnectionString;
            // Signals that the day-one configuration was removed; a new task for it must now be
            // queued.
            PortProvisioningTasks.OnAudioCodesDayOneConfigRemoved();

            // Single fails unless exactly one new task has Item "Remove Customer".
            var task = new ProvisioningTasksDataAdapter().GetProvisioningTasks(ProvTaskState.New).Single(x => x.Item == "Remove Customer");
            Assert.Equal(ProvTaskType.Deprovision, task.TaskType);
            // The request document must carry the same task type, as an integer in its Action
            // field.
            Assert.Equal((int)ProvTaskType.Deprovision, (int)JObject.Parse(task.RequestDocument)["Action"]);
        }

        [Fact]
        public void SynchronousProfileSaveThatFailsTwiceReachesTheCaller()
        {
            int userId = Database.CreateUser("profiler", "Profile-2024!", adminProfileId: 2);
            Database.SignIn("profiler", "Profile-2024!");

            // ThrowsAny also accepts exceptions derived from FaultException, so any fault type the
            // save raises passes, but it must reach the caller.
            Assert.ThrowsAny<FaultException>(() => new CPhoneClientFacadeImpl().setUserProfileDataSync(userId, new byte[] { 1, 2, 3, 4 }));
        }
    }
}
