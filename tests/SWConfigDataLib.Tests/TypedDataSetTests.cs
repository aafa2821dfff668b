/*
 * Checks that the typed data sets reject bad rows on Rows.Add: a second membership with the same
 * user and group pair raises ConstraintException, and a user row added with no values set raises
 * NoNullAllowedException. NewMembership builds each membership row through the table's NewRow.
 */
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

        private static DataSetGroups.MembershipRow NewMembership(DataSetGroups ds, int user, int group)
        {
            DataSetGroups.MembershipRow row = (DataSetGroups.MembershipRow)ds.Membership.NewRow();
            row.UserID = user;
            row.GroupID = group;
            return row;
        }
    }
}
