/*
 * Tests data managers against a fresh SQLite file per test. It covers global config items with
 * defaults and typed values, and group rows written with their identity passed on to member rows.
 * It also covers calling rights chosen by the longest matching pattern, numbers made canonical by
 * a location's prefixes, and a location's daylight saving fields filled from its time zone.
 */
using System;
using System.Data;
using System.Linq;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using Xunit;
using static SWConfigDataLib.Tests.Rows;

namespace SWConfigDataLib.Tests
{
    public class DataManagerTests
    {
        /// <summary>
        /// The global config table is written by hand, with one value column for each type a value
        /// can have.
        /// </summary>
        private const string GlobalConfigItems = "CREATE TABLE [GlobalConfigItems] ([Section] NVARCHAR, [SubSection] NVARCHAR, [KeyName] NVARCHAR, [ValueType] SMALLINT, "
            + "[ValueString] NVARCHAR, [ValueBinary] BLOB, [ValueInt] INT, [ValueLong] BIGINT, [ValueDecimal] DECIMAL, [ValueGuid] UNIQUEIDENTIFIER, [ValueText] NVARCHAR, [ValueDateTime] DATETIME)";

        [Fact]
        public void GlobalConfigReadFallsBackToTheDefaultAndStoresItOnlyWhenAsked()
        {
            using (var db = new TestDatabase())
            {
                db.Execute(GlobalConfigItems);
                var config = new DMGlobalConfig();

                // Without the store flag the default is returned but not saved, so the next read
                // with another default gives 5.
                Assert.Equal(120, config.ReadGlobalConfigItem("CDS", "Certificates", "Delay", 120));
                Assert.Equal(5, config.ReadGlobalConfigItem("CDS", "Certificates", "Delay", 5));
                // With the flag set the default is saved on the first read, so bucket-1 comes back
                // although the second read passes bucket-2.
                Assert.Equal("bucket-1", config.ReadGlobalConfigItem("CDS", "S3", "Bucket", "bucket-1", true));
                Assert.Equal("bucket-1", config.ReadGlobalConfigItem("CDS", "S3", "Bucket", "bucket-2", true));

                config.WriteGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", 42L);
                config.WriteGlobalConfigItem("CDS", "GlobalConfig", "Text", new string('x', 300));
                Assert.Equal(42L, config.ReadGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", 1L));
                // Writing a string over a key that held a long replaces it, and the read returns
                // the string despite the long default.
                config.WriteGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", "later");
                Assert.Equal("later", config.ReadGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", 1L));
                Assert.Equal(300, ((string)config.ReadGlobalConfigItem("CDS", "GlobalConfig", "Text", "")).Length);
                // A bool is not a type the write accepts, so it throws SArgumentException.
                Assert.Throws<SArgumentException>(() => config.WriteGlobalConfigItem("CDS", "GlobalConfig", "Flag", true));
            }
        }

        [Fact]
        public void UpdateGivesNewRowsTheirIdentityAndWritesChildrenAfterParents()
        {
            var ds = new DataSetGroups();
            using (var db = new TestDatabase(ds.Groups, ds.Membership))
            {
                DataSetGroups.GroupsRow group = NewGroup(ds, "Sales");
                ds.Groups.AddGroupsRow(group);
                DataSetGroups.MembershipRow member = (DataSetGroups.MembershipRow)ds.Membership.NewRow();
                member.UserID = 3;
                // The member takes the group's temporary id before anything is written.
                member.GroupID = group.GroupID;
                ds.Membership.Rows.Add(member);
                var dm = new DMGroup();

                // Two rows are written, the group first, so its new identity reaches the member
                // row before the member is inserted.
                Assert.Equal(2, dm.updateDataSet(ds));
                Assert.True(group.GroupID > 0);
                Assert.Equal(group.GroupID, member.GroupID);

                var loaded = new DataSetGroups();
                // Members asks the fill for the membership rows as well as the group.
                dm.fillDataSetByID(ref loaded, null, group.GroupID, DMGroup.SubtableNames.Members);
                Assert.Equal("Sales", loaded.Groups.Single().Name);
                Assert.Equal(3, loaded.Groups.Single().GetMembershipRows().Single().UserID);

                int groupID = group.GroupID;
                member.Delete();
                group.Delete();
                Assert.Equal(2, dm.updateDataSet(ds));
                loaded = new DataSetGroups();
                dm.fillDataSetByID(ref loaded, null, groupID, DMGroup.SubtableNames.Members);
                Assert.Empty(loaded.Groups);
                Assert.Empty(loaded.Membership);
            }
        }

        [Fact]
        public void CallingRightsDecideByTheLongestMatchingCalledParty()
        {
            var users = new DataSetUser();
            var rights = new DataSetRightsProfile();
            using (var db = new TestDatabase(users.Users, rights.ProfileItem))
            {
                // ann gets UserID 1 as the first row of a fresh autoincrement table, and the calls
                // below pass that id.
                db.Execute("INSERT INTO [Users] ([Name], [ProfileID]) VALUES ('ann', 4)");
                db.Execute("INSERT INTO [ProfileItem] ([ProfileID], [CalledParty], [Deny]) VALUES (4, '0900*', 1), (4, '09001*', 0), (4, '110', 0), (5, '0*', 1)");
                var dm = new DMIppbxServer();

                // 09005551 matches only 0900*, which denies.
                Assert.False(dm.IsCallAllowed(1, CallingPartyType.User, "09005551", "0"));
                // 09001555 matches both 0900* and 09001*; the longer 09001* allows, so the call is
                // allowed.
                Assert.True(dm.IsCallAllowed(1, CallingPartyType.User, "09001555", "0"));
                // 0301234 matches nothing in profile 4; the deny 0* belongs to profile 5 and does
                // not apply, so the call is allowed.
                Assert.True(dm.IsCallAllowed(1, CallingPartyType.User, "0301234", "0"));
            }
        }

        [Fact]
        public void NumbersBecomeCanonicalByTheLocationsPrefixes()
        {
            var locations = new DataSetLocations();
            using (var db = new TestDatabase(locations.Locations, locations.PublicAccessPrefix))
            {
                db.Execute("INSERT INTO [Locations] ([Name], [InternationalCallPrefix], [LongDistCallPrefix], [CountryCode], [AreaCode], [DefaultPublicAccessPrefix], [TimeZoneDelta]) "
                    + "VALUES ('Berlin', '00', '0', '49', '30', '0', 0)");
                var dm = new DMIppbxServer();

                // The public access prefix 0 is dropped, leaving 00441234567, and the
                // international prefix 00 then gives +441234567.
                Assert.Equal("+441234567", dm.MakeNumberCanonical("000441234567", 1));
                // Dropping 0 leaves 0891234; the long distance prefix 0 puts country code 49 in
                // front, giving +49891234.
                Assert.Equal("+49891234", dm.MakeNumberCanonical("00891234", 1));
                // Dropping 0 leaves 1234, a local number, which gets country code 49 and area code
                // 30.
                Assert.Equal("+49301234", dm.MakeNumberCanonical("01234", 1));
                // Without the access prefix the number stays internal and unchanged.
                Assert.Equal("123", dm.MakeNumberCanonical("123", 1));
            }
        }

        [Fact]
        public void LocationUpdateTakesDaylightSavingTimeFromTheTimeZone()
        {
            var ds = new DataSetLocations();
            using (var db = new TestDatabase(ds.Locations, ds.PublicAccessPrefix))
            {
                // The zone id is in IANA form, which the platform running the test must know.
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
                DataSetLocations.LocationsRow location = (DataSetLocations.LocationsRow)ds.Locations.NewRow();
                location["Name"] = "Office";
                // TimeZoneDelta starts at 0 so the test can see the update replace it with the
                // zone's 60 minutes.
                location.TimeZoneDelta = 0;
                location["UndeliverableCallNumberNeedsConfigurarion"] = false;
                location["SystemTimeZoneID"] = zone.Id;
                ds.Locations.Rows.Add(location);

                new DMLocation().updateDataSet(ds, out bool changed);

                Assert.True(changed);
                Assert.Equal(60, location.TimeZoneDelta);
                Assert.Equal(60, location.DayLightSavingTimeDelta);
                // Two hours after the stored start the zone is in daylight saving time, and two
                // hours after the stored end it is not, so both bounds match the zone's changes.
                Assert.True(zone.IsDaylightSavingTime(location.BeginDayLightSavingTime.AddHours(2)));
                Assert.False(zone.IsDaylightSavingTime(location.EndDayLightSavingTime.AddHours(2)));
            }
        }
    }
}
