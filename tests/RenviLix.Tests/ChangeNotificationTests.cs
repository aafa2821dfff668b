/*
 * Checks that configuration changes reach subscribed clients and change logs. Each test stores
 * data in the shared test database through data managers, detectors or the blob manager. It then
 * either waits on a recording client for the callback the change manager makes, or reads the
 * entries a change log collected. The recording client is a remoting proxy for the callback
 * interface, so every call made on it lands in a blocking queue that tests take from with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Interfaces;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.Transport.PortBundle;
using SWConfigDataLib.Datamanager;
using Xunit;
using KindOfChange = IpPbx.Configuration.Model.Info.KindOfChange;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class ChangeNotificationTests
    {
        /// <summary>A subscribed client: records the callbacks the change manager makes.</summary>
        private sealed class Client : RealProxy
        {
            /// <summary>
            /// One entry per callback, holding the method name and its first argument; taking with
            /// a timeout lets a test wait for a call made on another thread, or show that none
            /// came.
            /// </summary>
            public readonly BlockingCollection<Tuple<string, TChangeInfo>> Calls = new BlockingCollection<Tuple<string, TChangeInfo>>();

            public Client() : base(typeof(ICDSFacadeCallback)) { }

            public ICDSFacadeCallback Callback => (ICDSFacadeCallback)GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Keeps the first in-argument only when it is a TChangeInfo; calls without
                // arguments or with another first argument are recorded with null, so a test may
                // read Item2 only for methods that pass change info.
                Calls.Add(Tuple.Create(call.MethodName, call.InArgs.Length > 0 ? call.InArgs[0] as TChangeInfo : null));
                // Answers every call as completed with no return value and no out arguments, so
                // the caller's call returns at once whatever method it invoked.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void GroupChangeReachesTheSubscriptionsOfThatGroupOnly()
        {
            Database.Execute("INSERT INTO Groups (Name, ProfileID, LocationID) VALUES ('Sales', 1, 1)");
            var dm = new DMGroup();
            var stored = new DataSetGroups();
            dm.fillDataSetByName(ref stored, "Sales", DMGroup.embeddedSubTables);
            // The insert by SQL returns no ID, so the group is read back by name to learn the ID
            // the database gave it.
            int groupId = stored.Groups[0].GroupID;
            var ofGroup = new Client();
            var ofOtherGroup = new Client();
            ChangeManager.AddSubscription(Guid.NewGuid(), SubscriptionType.Groups, ofGroup.Callback, groupId);
            // groupId + 1 names a different group (for ID 4 the other subscription is on 5); this
            // client must receive nothing.
            ChangeManager.AddSubscription(Guid.NewGuid(), SubscriptionType.Groups, ofOtherGroup.Callback, groupId + 1);

            // Built from the row before Name changes, so the detector holds the values from before
            // the rename.
            var detector = new GroupEnumChangeDetector(stored.Groups[0], null);
            stored.Groups[0].Name = "Sales and Marketing";
            dm.updateDataSet(stored);
            detector.detectChanges(stored.Groups[0]);

            // Allows up to ten seconds for the callback to reach the recording client.
            Assert.True(ofGroup.Calls.TryTake(out var notification, TimeSpan.FromSeconds(10)));
            Assert.Equal("OnNotifyGroupChanged", notification.Item1);
            Assert.Equal(groupId, notification.Item2.EntityID);
            // The matching client already got its call, so one second is given for a stray call to
            // the other group's client.
            Assert.False(ofOtherGroup.Calls.TryTake(out _, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void PersonalPhonebookReloadReachesItsUserAndKeepsThePhonebookSubscriptionsWithoutUser()
        {
            int userId = Database.CreateUser("reloader", "Reload-2024!");
            var withoutUser = new Client();
            var ofUser = new Client();
            ChangeManager.AddSubscription(Guid.NewGuid(), SubscriptionType.PhoneBook, withoutUser.Callback, 0);
            // This overload ties the subscription to userId; the one above carries no user, and
            // both must keep getting the phonebook reload meant for them.
            ChangeManager.AddSubscription(userId, Guid.NewGuid(), SubscriptionType.PhoneBook, ofUser.Callback, 0);

            // Other notifications may come in between; each client waits for the one named.
            bool Receives(Client client, string method)
            {
                // Drops calls of other methods until the named one comes; each TryTake waits
                // afresh, so the loop gives up only after ten seconds with no call at all.
                while (client.Calls.TryTake(out var call, TimeSpan.FromSeconds(10)))
                {
                    if (call.Item1 == method) return true;
                }
                return false;
            }

            UserNotifyQueue.NotifyPersonalPhonebookReload(userId);
            Assert.True(Receives(ofUser, "OnNotifyPersonalPhoneBookReload"));

            UserNotifyQueue.NotifyPhonebookReload();
            Assert.True(Receives(withoutUser, "OnNotifyPhoneBookReload"));
        }

        [Fact]
        public void ChangedProfileElementIsNotifiedWhenAnotherElementStaysTheSame()
        {
            int userId = Database.CreateUser("profile", "Profile-2024!");
            var client = new Client();
            ChangeManager.AddSubscription(Guid.NewGuid(), SubscriptionType.UserData, client.Callback, userId);
            // The blob manager is started for this test alone; the finally block stops it even
            // when an assertion fails, so later tests don't find it running.
            BlobManager.Start(false);
            try
            {
                BlobManager.GetBlob(userId);
                BlobManager.SetUserProfileElements(userId, new[] { new TUserProfileElement { Key = "TestFirst", ValueInt = 1 }, new TUserProfileElement { Key = "TestSecond", ValueInt = 1 } });
                // Takes the notification of the first save so the queue is empty; the next take
                // can then only see what the second save caused.
                Assert.True(client.Calls.TryTake(out _, TimeSpan.FromSeconds(10)));

                // TestFirst goes from 1 to 2 while TestSecond stays 1, so this save holds one
                // changed and one unchanged element.
                BlobManager.SetUserProfileElements(userId, new[] { new TUserProfileElement { Key = "TestFirst", ValueInt = 2 }, new TUserProfileElement { Key = "TestSecond", ValueInt = 1 } });

                Assert.True(client.Calls.TryTake(out var notification, TimeSpan.FromSeconds(10)));
                Assert.Equal("OnNotifyChanged", notification.Item1);
                Assert.Equal(2, BlobManager.GetUserProfileElementIntValue(userId, "TestFirst", 0));
            }
            finally
            {
                BlobManager.Stop();
            }
        }

        [Fact]
        public void FaxClientSettingsOfAUserWithoutStoredSettingsAreLoggedAsChangesOfThatUser()
        {
            int userId = Database.CreateUser("faxclient", "Fax-2024!");
            Database.SignIn("admin", "admin");
            var ds = new DataSetFaxServer();
            // The user has no stored fax client settings, so the data set starts without a
            // FaxClientLocalConfig row for him.
            new DMFaxServer().fillDataSetWithFaxClientSettings(ds, userId);
            var log = new FaxServerChangeLog();
            // Created before the row is added, from the data set as loaded.
            var detection = new FaxClientChangeDetection(ds, log);

            var row = (DataSetFaxServer.FaxClientLocalConfigRow)ds.FaxClientLocalConfig.NewRow();
            row.UserID = userId;
            row["FaxHeader"] = "Sales fax";
            ds.FaxClientLocalConfig.Rows.Add(row);
            detection.DetectChanges(row);

            // The logged change must name the user's ID as item and carry the header the new row
            // set.
            Assert.Contains(log.GetChanges(), c => c.ItemID == userId && c.AttributeName == "FaxHeader" && "Sales fax".Equals(c.NewValue));
        }

        [Fact]
        public void PortDeletedFromAKeptBundleIsLoggedAsRemoved()
        {
            Database.SignIn("admin", "admin");
            Database.Execute("INSERT INTO PortBundle (Name, ProviderID, ProviderSettingsName) VALUES ('Kept trunk', '', '')");
            // The port joins the bundle with the highest PortBundleID, the one just inserted.
            Database.Execute("INSERT INTO Port (PortBundleID, Name, Host) VALUES ((SELECT MAX(PortBundleID) FROM PortBundle), 'Old port', 'localhost')");
            var ds = new DataSetPortBundle();
            new DMPortBundle().fillDataSetByName(ref ds, null, "Kept trunk", DMPortBundle.embeddedSubTables);
            var tEnum = new TPortBundleEnum(ds);
            TPortEnum ports = tEnum.PortBundleEntries[0].m_TPortEnum;
            TPortEnum.TPortEntry deleted = ports.PortEntries.Single();
            // Moves the single port from the entries to the deleted entries while the bundle
            // stays; Single also checks that the bundle had exactly one port.
            ports.PortDeletedEntries = new[] { deleted };
            ports.PortEntries = new TPortEnum.TPortEntry[0];
            var log = new PortChangeLog();
            // Created before UpdateDataSet, from the data set that still holds the port.
            var detection = new PortChangeDetection(ds, tEnum, log);

            tEnum.UpdateDataSet(ref ds);
            detection.DetectChanges(ds);

            Assert.Contains(log.GetChanges(), c => c.KindOfChange == KindOfChange.Removed && c.ItemID == deleted.m_PortID);
        }
    }
}
