/*
 * Checks that a user's phonebook status reaches only the users it is signalled to. One relation
 * row lets the watched user's status through to the watcher, while a third user with no relation
 * gets Unavailable for the same entry.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbxCDSSharedServiceLib.CDS;
using RenviLix.Server.PhonebookManager;
using Xunit;
using Phonebook = RenviLix.Server.PhonebookManager.PhonebookManager;
using SyncManager = RenviLix.Server.SyncManager.SyncManager;

namespace RenviLix.Tests
{
    /// <summary>
    /// Classes in the xUnit collection named database run one after another rather than in
    /// parallel, because they share the Database helper.
    /// </summary>
    [Collection("database")]
    public class PhonebookTests
    {
        [Fact]
        public void StatusIsShownOnlyToUsersItIsSignalledTo()
        {
            int watcher = Database.CreateUser("watcher", "Watch-2024!");
            int watched = Database.CreateUser("watched", "Watch-2024!");
            int stranger = Database.CreateUser("stranger", "Watch-2024!");
            int site = SyncManager.iSideID;
            // The row runs from the watched user to the watcher, with both ends on the same site;
            // no row names the third user.
            Database.Execute("INSERT INTO SignalRelations (UserId, Type, SignalToUserId, SiteId, SignalToSiteId) VALUES (@p0, 3, @p1, @p2, @p2)", watched, watcher, site);
            // The public phonebook is loaded before the status is set; the lists it fills and both
            // out values are discarded.
            Phonebook.GetPublicPhonebook(true, 0, out _, new List<TPBXEditablePhonebookEntryData>(), new List<TPBXPhonebookInternalNumberData>(),
                new List<TPBXPhonebookPublicNumberData>(), new List<TPBXPhonebookExternalNumberData>(), new List<TPBXPhonebookGroupData>(),
                new List<TPBXPhonebookUserData>(), new List<TPBXPhonebookSiteData>(), new List<TPBXPhonebookUserEmailAddressData>(), out _);

            Phonebook.SetPhonebookStatus(site, watched, PhonebookStatus.OnCall);

            // Single fails the test if the watched user's entry is missing or repeated in the
            // receiver's list, so the entry must be listed for the stranger too.
            PhonebookStatus StatusFor(int receiver) => Phonebook.GetStatusEntriesEx(0, site, receiver, true).Single(e => e.m_EntityID.iEntityID == watched).m_eStatus;
            Assert.Equal(PhonebookStatus.OnCall, StatusFor(watcher));
            Assert.Equal(PhonebookStatus.Unavailable, StatusFor(stranger));
        }
    }
}
