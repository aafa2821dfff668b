/*
 * Tests how the presence tracker turns successive presence snapshots into published changes. Each
 * snapshot maps ids to values, and a user map resolves each id to a site and user. Each test
 * builds its own tracker with empty configuration and calls Update on it several times. The
 * tracker's state carries from call to call, so each test asserts on a sequence of calls rather
 * than on one call alone.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Velvodex.Core.PresenceSync.Cds;
using Xunit;

namespace Velvodex.Core.Tests
{
    public class VelvodexPresenceTrackerTests
    {
        private static readonly Dictionary<string, VelvodexWareUserId> Alice = new Dictionary<string, VelvodexWareUserId>
        {
            ["t1"] = new VelvodexWareUserId { SiteId = 1, UserId = 7 }
        };

        /// <summary>
        /// Turns each published presence into "UserId Type PeriodInSeconds", so the output of one
        /// call can be compared in order as a single array.
        /// </summary>
        private static string[] Update(VelvodexPresenceTracker tracker, Dictionary<string, VelvodexWareUserId> userMap, Dictionary<string, int?> presences) =>
            tracker.Update(userMap, presences).Select(p => $"{p.UserId} {p.Type} {p.PeriodInSeconds}").ToArray();

        [Fact]
        public void StatesArePublishedOnceWithdrawnWhenGoneAndUsersDroppedAfterThreeMisses()
        {
            var tracker = new VelvodexPresenceTracker(NullLogger.Instance, new ConfigurationBuilder().Build());

            // The first value for t1 publishes a login with period 86400 and then Away with period
            // 60. The "unknown" id has no entry in the user map, so it publishes nothing.
            Assert.Equal(new[] { "7 LoggedIn 86400", "7 Away 60" }, Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = 3, ["unknown"] = 2 }));
            // The same value again publishes nothing, so only changes are sent.
            Assert.Empty(Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = 3 }));
            // A null value withdraws the state (period 0) but leaves the login in place.
            Assert.Equal(new[] { "7 Away 0" }, Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = null }));
            // The first two snapshots without t1 publish nothing.
            Assert.Empty(Update(tracker, Alice, new Dictionary<string, int?>()));
            Assert.Empty(Update(tracker, Alice, new Dictionary<string, int?>()));
            // The third snapshot in a row without t1 withdraws the login.
            Assert.Equal(new[] { "7 LoggedIn 0" }, Update(tracker, Alice, new Dictionary<string, int?>()));
        }

        [Fact]
        public void AUserWhoReappearsStartsCountingMissesAgain()
        {
            var tracker = new VelvodexPresenceTracker(NullLogger.Instance, new ConfigurationBuilder().Build());
            Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = 3 });
            Update(tracker, Alice, new Dictionary<string, int?>());
            Update(tracker, Alice, new Dictionary<string, int?>());
            // The user is seen again after two misses, which resets the count of misses.
            Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = 3 });

            // After the reset, a single miss publishes nothing. Without the reset this would be
            // the third miss and would withdraw the login.
            Assert.Empty(Update(tracker, Alice, new Dictionary<string, int?>()));
        }

        [Fact]
        public void AUserNoLongerMatchedHasItsStateAndLoginWithdrawn()
        {
            var tracker = new VelvodexPresenceTracker(NullLogger.Instance, new ConfigurationBuilder().Build());
            // Value 4 is published as DoNotDisturb, as the withdrawal below shows.
            Update(tracker, Alice, new Dictionary<string, int?> { ["t1"] = 4 });

            // When the user map is empty, the state and the login are both withdrawn in one call,
            // with no waiting for misses.
            Assert.Equal(new[] { "7 DoNotDisturb 0", "7 LoggedIn 0" }, Update(tracker, new Dictionary<string, VelvodexWareUserId>(), new Dictionary<string, int?>()));
        }
    }
}
