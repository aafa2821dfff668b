/*
 * Runs the presence manager inside the test process. A shared fixture pushes a one-site
 * configuration of six users and one status relation through the CDS facade, then waits for the
 * initial states. Each test registers phone devices and changes call, rich-status, busy-line or
 * appointment data. It observes the result either by polling a user's simple state or by recording
 * the values pushed to subscriptions made through the site subscription manager. State changes
 * arrive asynchronously, so every check goes through a polling helper with a ten-second limit, and
 * most tests work on users no other test touches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxPresMgr;
using IpPbxPresMgr.WCFFacades;
using IpPbxPresMgrSubs;
using Xunit;

namespace IpPbxPresMgr.Tests
{
    /// <summary>
    /// The presence manager in process, configured as the data store does it (over the CDS facade
    /// implementation) and driven as the PBX server does it (over PresenceManagerImpl and the site
    /// subscription manager). Site 1 has the users alice 1 (201), bob 2, carol 3, dave 4, erin 5 and
    /// frank 6; bob may receive alice's status.
    /// </summary>
    public class PresenceFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds this once for the whole test class. Reset is called here before the
        /// configuration is pushed and again in Dispose, so the subscriber facade is reset on both
        /// sides of the class.
        /// </summary>
        public PresenceFixture()
        {
            new WCFSubscriberFacadeImpl().Reset();
            TPresenceConfiguration config = new TPresenceConfiguration { iLocalSiteID = 1 };
            // A single site whose id equals iLocalSiteID, so every configured user belongs to the
            // local site.
            config.colSiteList.Add(new TPresenceConfiguration.TIpPbxSite { gSiteID = Guid.NewGuid(), iSiteID = 1, sServerHost = "localhost", sStandbyServerHost = "", sSipRealm = "test" });
            string[] names = { "alice", "bob", "carol", "dave", "erin", "frank" };
            for (int i = 0; i < names.Length; i++)
            {
                // User ids are i + 1 and numbers are 201 + i: i = 0 gives alice as user 1 with
                // "201", and i = 5 gives frank as user 6 with "206".
                config.colUserList.Add(new TPresenceConfiguration.TUser { iSiteID = 1, iUserID = i + 1, sName = names[i], asNumbers = new[] { (201 + i).ToString() }, eLoginDeviceType = LoginDeviceType.LOGIN_ALL });
            }
            // The only signal relation: user 1 signals status to user 2. So bob may watch alice,
            // and the second test relies on carol (3) having no such relation.
            config.colSignalRelationList.Add(new TPresenceConfiguration.TSignalRelation { iSiteID = 1, iUserID = 1, eType = SignalType.Status, iSignalToSiteID = 1, iSignalToUserID = 2 });
            // Pushing the configuration starts the state computation, which the sleep below waits
            // for.
            new WCFCDSFacadeImpl().UpdateUserGroupSignallingConfig(config);
            // The initial states of the configured users are computed first.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            new WCFSubscriberFacadeImpl().Reset();
        }
    }

    public class PresenceManagerTests : IClassFixture<PresenceFixture>
    {
        /// <summary>
        /// Passed as the device type for every phone the tests register.
        /// </summary>
        private const int PhoneDeviceType = 8;
        /// <summary>
        /// xUnit creates a new instance of the test class for every test, so these two objects are
        /// fresh in each test.
        /// </summary>
        private readonly PresenceManagerImpl m_PresenceManager = new PresenceManagerImpl();
        private readonly WCFCDSFacadeImpl m_CdsFacade = new WCFCDSFacadeImpl();

        /// <summary>
        /// The fixture parameter is not stored; asking for it makes xUnit build the configuration
        /// before any test here runs.
        /// </summary>
        public PresenceManagerTests(PresenceFixture fixture)
        {
        }

        private void RegisterPhone(int iUserID, string sSession)
        {
            // The login time is the current UTC time as a file time.
            m_PresenceManager.RegisterUserDevice(iUserID, sSession, "phone", "", "", PhoneDeviceType, "1.0", "", false, DateTime.UtcNow.ToFileTimeUtc(), "en", "", "", "", false);
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 seconds, then evaluates the condition once more inside
        /// Assert. A condition that turns true at the deadline still passes, and one that never
        /// holds fails instead of hanging.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(20);
            Assert.True(condition());
        }

        private void AssertState(int iUserID, RichUserState eExpected)
        {
            // The simple state is an int, so the expected rich state is cast before comparing.
            Eventually(() => m_PresenceManager.GetSimpleUserStateById(iUserID) == (int)eExpected);
        }

        private ISiteSubscriptionManager SiteSubscriptionManager()
        {
            // The manager comes back as object through an out parameter; the cast throws
            // InvalidCastException if it does not implement ISiteSubscriptionManager.
            m_PresenceManager.GetSiteSubscriptionManager(out object manager);
            return (ISiteSubscriptionManager)manager;
        }

        [Fact]
        public void Subscriber_receives_each_state_change_of_the_watched_user()
        {
            RegisterPhone(2, "bob-phone");
            // Gives bob's registration time to settle before he subscribes.
            Thread.Sleep(300);
            SubscriptionRecorder subscription = new SubscriptionRecorder();
            // Bob (2) subscribes by alice's number "201"; it resolves to user 1 through her
            // configured number, and the fixture's relation permits it.
            SiteSubscriptionManager().SubscribeByNameOrNumber(2, "201", subscription, 3600, false, out int iSubscribedUserID);
            Assert.Equal(1, iSubscribedUserID);
            // The first value is alice's current state, delivered on subscribing.
            Eventually(() => subscription.Values.Length == 1);

            RegisterPhone(1, "alice-phone");
            // Alice's own registration produces the second value, and the external call below
            // produces the third.
            Eventually(() => subscription.Values.Length == 2);
            m_PresenceManager.SetSpeakingState2(1, "alice-phone", (int)SimpleUserCallState.SUCS_ActiceExternalPartner);
            Eventually(() => subscription.Values.Length == 3);

            // Offline goes out as 3, then logged in, then the external call.
            Assert.Equal(new[] { 3, (int)RichUserState.RichUserState_LoginWithOutCalls, (int)RichUserState.RichUserState_DialingExternal }, subscription.Values);
            // No unsubscribe reason means the subscription is still open after all three updates.
            Assert.Null(subscription.UnsubscribeReason);
        }

        [Fact]
        public void Subscription_ends_without_status_relation_or_presentity()
        {
            SubscriptionRecorder noRelation = new SubscriptionRecorder();
            // Carol (3) subscribes to alice (1), but the only status relation is for bob, so the
            // subscription is ended at once.
            SiteSubscriptionManager().SubscribeByUserID(3, 1, noRelation, 3600, false);
            Assert.Equal(3, noRelation.UnsubscribeReason); // NoRequiredRelationFound

            SubscriptionRecorder unknown = new SubscriptionRecorder();
            // "999" matches none of the configured numbers 201 to 206, so no user is found and the
            // out id stays 0.
            SiteSubscriptionManager().SubscribeByNameOrNumber(2, "999", unknown, 3600, false, out int iSubscribedUserID);
            Assert.Equal(1, unknown.UnsubscribeReason); // PresentityContextNotFound
            Assert.Equal(0, iSubscribedUserID);
            // A subscription refused for a missing relation never receives a state value.
            Assert.Empty(noRelation.Values);
        }

        [Fact]
        public void Do_not_disturb_outranks_away_and_a_call_outranks_both()
        {
            RegisterPhone(4, "dave-phone");
            AssertState(4, RichUserState.RichUserState_LoginWithOutCalls);
            // Dave is registered and free; this rich status makes him away with the free text
            // "lunch".
            m_CdsFacade.SetRichStatus(4, true, false, "lunch", DateTime.MaxValue, "", DateTime.MinValue, true, true);
            AssertState(4, RichUserState.RichUserState_Away);
            Assert.Equal("lunch", m_PresenceManager.GetUserFreeStatusTextByUserID(4));
            // Only the third argument differs from the previous call, and it turns away into
            // do-not-disturb.
            m_CdsFacade.SetRichStatus(4, true, true, "lunch", DateTime.MaxValue, "", DateTime.MinValue, true, true);
            AssertState(4, RichUserState.RichUserState_DoNotDisturb);
            // An active external call outranks do-not-disturb.
            m_PresenceManager.SetSpeakingState2(4, "dave-phone", (int)SimpleUserCallState.SUCS_ActiceExternalPartner);
            AssertState(4, RichUserState.RichUserState_DialingExternal);
            // The state is not checked after the call ends; the next step replaces do-not-disturb
            // before anything is asserted.
            m_PresenceManager.SetSpeakingState2(4, "dave-phone", (int)SimpleUserCallState.SUCS_UserHasNoCall);
            // An away state that has expired no longer counts.
            m_CdsFacade.SetRichStatus(4, true, false, "lunch", DateTime.UtcNow.AddSeconds(-1), "", DateTime.MinValue, true, true);
            // The do-not-disturb flag is false and the away end lies one second in the past, so
            // nothing outranks the logged-in state.
            AssertState(4, RichUserState.RichUserState_LoginWithOutCalls);
        }

        [Fact]
        public void Busy_line_makes_the_user_busy_and_callback_on_busy_sees_alerting()
        {
            RegisterPhone(5, "erin-phone");
            Thread.Sleep(300);
            SubscriptionRecorder simple = new SubscriptionRecorder();
            SubscriptionRecorder callbackOnBusy = new SubscriptionRecorder();
            // Erin watches herself twice: once as a plain subscriber and once through
            // SubscribeByUserID2 with the last argument true, the callback-on-busy watcher named
            // in the test.
            SiteSubscriptionManager().SubscribeByUserID(5, 5, simple, 3600, false);
            SiteSubscriptionManager().SubscribeByUserID2(5, 5, callbackOnBusy, 3600, false, true);
            Eventually(() => simple.Values.Length == 1 && callbackOnBusy.Values.Length == 1);

            // The final assertions allow only one busy value per watcher, so the call for a
            // session erin does not have must not add a value of its own.
            m_CdsFacade.SetBusyLineInfo(5, "unknown-session", true);
            m_CdsFacade.SetBusyLineInfo(5, "erin-phone", true);
            Eventually(() => simple.Values.Length == 2 && callbackOnBusy.Values.Length == 2);
            // While a call rings in, the callback-on-busy watcher is told "active" instead of busy.
            m_PresenceManager.SetSpeakingState2(5, "erin-phone", (int)SimpleUserCallState.SUCS_RingingExternalPartner);
            Eventually(() => callbackOnBusy.Values.Length == 3);
            m_CdsFacade.SetBusyLineInfo(5, "erin-phone", false);
            // The plain watcher records nothing for the ringing call; its list goes straight from
            // busy back to free once the busy line is cleared.
            Eventually(() => simple.Values.Length == 3);

            int iFree = (int)RichUserState.RichUserState_LoginWithOutCalls, iBusy = (int)RichUserState.Busy;
            Assert.Equal(new[] { iFree, iBusy, iFree }, simple.Values);
            // Traced: free at subscription, busy from the busy line, active while ringing, and
            // free again once the busy line is cleared.
            Assert.Equal(new[] { iFree, iBusy, (int)RichUserState.ActiveInternal, iFree }, callbackOnBusy.Values);
        }

        [Fact]
        public void Ongoing_appointments_of_busy_or_stronger_make_the_user_away()
        {
            RegisterPhone(6, "frank-phone");
            Thread.Sleep(300);
            SubscriptionRecorder frank = new SubscriptionRecorder();
            SiteSubscriptionManager().SubscribeByUserID(6, 6, frank, 3600, false);
            Eventually(() => frank.Values.Length == 1);
            // All three appointments span the current moment: tentative from -1 h to +1 h, busy
            // from -5 min to +30 min, out of office from -1 min to +1 day.
            DateTimeOffset now = DateTimeOffset.Now;
            TAppointment tentative = new TAppointment { Id = 1, Header = "maybe", StartTime = now.AddHours(-1), EndTime = now.AddHours(1), ShowAs = ShowAs.Tentative };
            TAppointment busy = new TAppointment { Id = 2, Header = "meeting", StartTime = now.AddMinutes(-5), EndTime = now.AddMinutes(30), ShowAs = ShowAs.Busy };
            TAppointment oof = new TAppointment { Id = 3, Header = "trip", StartTime = now.AddMinutes(-1), EndTime = now.AddDays(1), ShowAs = ShowAs.OOF };

            // The second argument enables busy-info processing, the third list adds appointments,
            // and the fourth names appointment ids to remove.
            m_CdsFacade.SetAppointments(6, true, new List<TAppointment> { tentative, busy, oof }, new List<int>());
            Eventually(() => frank.Values.Length == 2);
            // With all three ongoing, the strongest show-as, out of office, is reported.
            Assert.True(m_PresenceManager.IsUserInAppointment(6, out bool bFederated, out int iShowAs));
            Assert.True(bFederated);
            Assert.Equal((int)ShowAs.OOF, iShowAs);

            // Removing appointment 3 leaves busy as the strongest. The user stays away, so no new
            // value is pushed, and the test polls IsUserInAppointment instead.
            m_CdsFacade.SetAppointments(6, true, new List<TAppointment>(), new List<int> { 3 });
            Eventually(() => m_PresenceManager.IsUserInAppointment(6, out bFederated, out iShowAs) && iShowAs == (int)ShowAs.Busy);

            // A tentative appointment alone does not make the user away.
            m_CdsFacade.SetAppointments(6, true, new List<TAppointment>(), new List<int> { 2 });
            // Only the tentative appointment is left, which makes the user free again and pushes
            // the third value.
            Eventually(() => frank.Values.Length == 3);
            Assert.False(m_PresenceManager.IsUserInAppointment(6, out bFederated, out iShowAs));

            // Without busy info processing the appointments are dropped.
            m_CdsFacade.SetAppointments(6, true, new List<TAppointment> { busy }, new List<int>());
            // Adding the busy appointment back makes the user away again (fourth value), and the
            // call with false makes him free (fifth value).
            Eventually(() => frank.Values.Length == 4);
            m_CdsFacade.SetAppointments(6, false, new List<TAppointment> { busy }, new List<int>());
            Eventually(() => frank.Values.Length == 5);

            int iFree = (int)RichUserState.RichUserState_LoginWithOutCalls, iAway = (int)RichUserState.RichUserState_Away;
            // Traced: free at subscription, away with three appointments, unchanged when out of
            // office is removed, free with only the tentative one, away with busy re-added, and
            // free with processing turned off.
            Assert.Equal(new[] { iFree, iAway, iFree, iAway, iFree }, frank.Values);
        }
    }
}
