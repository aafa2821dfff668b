using System;
using System.Data;
using SWConfigDataLib.Datamanager;
using Xunit;

namespace SWConfigDataLib.Tests
{
    public class TypedDataSetTests
    {
        [Fact]
        public void TypedTablesEnforceTheirKeysAndRequiredColumns()
        {
            var groups = new DataSetGroups();
            groups.Membership.Rows.Add(NewMembership(groups, 1, 2));
            Assert.Throws<ConstraintException>(() => groups.Membership.Rows.Add(NewMembership(groups, 1, 2)));

            var users = new DataSetUser();
            Assert.Throws<NoNullAllowedException>(() => users.Users.AddUsersRow(users.Users.NewUsersRow()));
        }

        [Fact]
        public void NullColumnsThrowOnTypedReadAndNewRowsGetTemporaryNegativeKeys()
        {
            var groups = new DataSetGroups();
            DataSetGroups.GroupsRow first = groups.Groups.NewGroupsRow(), second = groups.Groups.NewGroupsRow();

            Assert.True(first.IsEMailAddrNull());
            Assert.Throws<StrongTypingException>(() => first.EMailAddr);
            Assert.Equal(-1, first.GroupID);
            Assert.Equal(-2, second.GroupID);
        }

        [Fact]
        public void AddRowWithParentRowTakesTheParentsKey()
        {
            var sync = new DataSetSyncManager();
            DataSetSyncManager.ConnectedSitesRow site = sync.ConnectedSites.AddConnectedSitesRow("realm", DateTime.UtcNow, Guid.NewGuid(), true, "master", "standby", null, null);

            DataSetSyncManager.SyncPortsRow port = sync.SyncPorts.AddSyncPortsRow(7, site, 1, 5L, 0, null);

            Assert.Equal(site.ConnectedIpPbxID, port.ConnectedIpPbxID);
            Assert.Same(port, Assert.Single(site.GetSyncPortsRows()));
            Assert.Same(site, port.ConnectedSitesRow);
        }

        private static DataSetGroups.MembershipRow NewMembership(DataSetGroups ds, int user, int group)
        {
            DataSetGroups.MembershipRow row = (DataSetGroups.MembershipRow)ds.Membership.NewRow();
            row.UserID = user;
            row.GroupID = group;
            return row;
        }
    }
}
