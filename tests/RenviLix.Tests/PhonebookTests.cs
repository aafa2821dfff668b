/*
 * Checks that phonebook presence status is given out per receiver. A signal relation inserted by
 * SQL lets one user see another's status, while a user without such a relation must get
 * Unavailable. Each test loads the public phonebook, sets the watched user's status and then asks
 * for it as each receiver.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CommonModules;
using RenviLix.Server.PhonebookManager;
using Xunit;
using Phonebook = RenviLix.Server.PhonebookManager.PhonebookManager;
using SyncManager = RenviLix.Server.SyncManager.SyncManager;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class PhonebookTests
    {
        [Fact]
        public void StatusIsShownOnlyToUsersItIsSignalledTo()
        {
            int watcher = Database.CreateUser("watcher", "Watch-2024!");
            int watched = Database.CreateUser("watched", "Watch-2024!");
            int stranger = Database.CreateUser("stranger", "Watch-2024!");
            // Takes the site ID the sync manager reports, so the relation, the status and the
            // queries all name the same site.
            int site = SyncManager.iSideID;
            // The relation links watched to watcher within the one site; the stranger has none.
            Database.Execute("INSERT INTO SignalRelations (UserId, Type, SignalToUserId, SiteId, SignalToSiteId) VALUES (@p0, 3, @p1, @p2, @p2)", watched, watcher, site);
            // Loads the public phonebook before any status is set; the filled lists are not read.
            Phonebook.GetPublicPhonebook(true, 0, out _, new List<TPBXEditablePhonebookEntryData>(), new List<TPBXPhonebookInternalNumberData>(),
                new List<TPBXPhonebookPublicNumberData>(), new List<TPBXPhonebookExternalNumberData>(), new List<TPBXPhonebookGroupData>(),
                new List<TPBXPhonebookUserData>(), new List<TPBXPhonebookSiteData>(), new List<TPBXPhonebookUserEmailAddressData>(), out _);

            Phonebook.SetPhonebookStatus(site, watched, PhonebookStatus.OnCall);

            // Single picks the watched user's entry out of the status entries built for that
            // receiver.
            PhonebookStatus StatusFor(int receiver) => Phonebook.GetStatusEntriesEx(0, site, receiver, true).Single(e => e.m_EntityID.iEntityID == watched).m_eStatus;
            Assert.Equal(PhonebookStatus.OnCall, StatusFor(watcher));
            Assert.Equal(PhonebookStatus.Unavailable, StatusFor(stranger));
        }

        [Fact]
        public void WebPhonebookKeepsEachReceiversStatusWhenAnotherReceiverAsks()
        {
            int watcher = Database.CreateUser("webwatcher", "Watch-2024!");
            int watched = Database.CreateUser("webwatched", "Watch-2024!");
            int stranger = Database.CreateUser("webstranger", "Watch-2024!");
            int site = SyncManager.iSideID;
            Database.Execute("INSERT INTO SignalRelations (UserId, Type, SignalToUserId, SiteId, SignalToSiteId) VALUES (@p0, 3, @p1, @p2, @p2)", watched, watcher, site);
            Database.Execute("INSERT INTO InternalNumbers (Number, UserID) VALUES ('231', @p0)", watched);
            Phonebook.GetPublicPhonebook(true, 0, out _, new List<IpPbx.Web.Model.PhonebookEntry>(), out _, true);
            Phonebook.SetPhonebookStatus(site, watched, PhonebookStatus.OnCall);

            QualilifiedEntityID User(int id) => new QualilifiedEntityID(site, id, QualilifiedEntityType.User);
            var listOfWatcher = Phonebook.GetWebPhonebook(User(watcher), 0, 0, "webwatched", true).Single().Employee;
            var entryOfWatcher = Phonebook.GetWebPhonebookEntry(User(watcher), User(watched), true).Employee;
            // The stranger's requests run after the watcher's results were taken and before they
            // are checked, so the asserts below show whether a later receiver's request changed
            // what the watcher got.
            Phonebook.GetWebPhonebook(User(stranger), 0, 0, "webwatched", true);
            Assert.Equal(PhonebookStatus.Unavailable, Phonebook.GetWebPhonebookEntry(User(stranger), User(watched), true).Employee.Presence.Status);

            Assert.Equal(PhonebookStatus.OnCall, listOfWatcher.Presence.Status);
            Assert.Equal(PhonebookStatus.OnCall, entryOfWatcher.Presence.Status);
        }
    }
}
