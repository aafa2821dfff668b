using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Services;
using IpPbxPresMgr;
using IpPbxPresMgrSubs;
using RenviLix.Server.PresMgrManager;
using Xunit;
using Phonebook = RenviLix.Server.PhonebookManager.PhonebookManager;

namespace RenviLix.Tests
{
    /// <summary>
    /// The data store and the presence manager (017) reach each other over net.tcp on 127.0.0.1, each at the address
    /// its settings give: the data store hosts its facade for the presence manager, the presence manager starts as the
    /// PBX server starts it. The settings are read from a configuration file with free ports, so the run has an
    /// application domain of its own.
    /// </summary>
    public class PresenceFeedTests
    {
        [Fact]
        public void Rich_status_reaches_the_presence_manager_and_comes_back_as_phonebook_status()
        {
            string[] result = InOwnDomain("presence", (run, cdsPort) => run.SetDoNotDisturb(cdsPort));
            Assert.Equal(new[] { "in a meeting", "in a meeting" }, result);
        }

        [Fact]
        public void Free_time_before_the_next_appointments_ends_when_the_earliest_of_them_starts()
        {
            DateTime now = DateTime.Now;
            DateTime start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second).AddHours(1);
            // A long meeting in an hour and a short one inside it, an hour later.
            DateTime? freeTill = InOwnDomain("appointments", (run, cdsPort) => run.FreeTill(cdsPort, start, start.AddHours(4), start.AddHours(1), start.AddHours(2)));
            Assert.Equal(start, freeTill);
        }

        private static T InOwnDomain<T>(string name, Func<PresenceFeed, int, T> test)
        {
            int presMgrPort = TestPorts.Free(), cdsPort = TestPorts.Free();
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key='WCFHostingMachineName' value='127.0.0.1' />"
                + string.Concat(new[] { "WCFSubscriberFacadeImpl", "WCFCDSFacadeImpl", "WCFPresenceSyncFacadeImpl" }.Select(s => $"<add key='WCFHostingTcpPort.{s}' value='{presMgrPort}' />"))
                + $"<add key='CDSPresenceManagerFacadeAddress' value='net.tcp://127.0.0.1:{cdsPort}/ConfigDatastore/WCFPresenceManagerFacadeImpl' />"
                + "</appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                return test((PresenceFeed)domain.CreateInstanceAndUnwrap(typeof(PresenceFeed).Assembly.FullName, typeof(PresenceFeed).FullName), cdsPort);
            }
            finally
            {
                File.Delete(config);
            }
        }
    }

    /// <summary>
    /// Runs in the test's application domain: the data store sets a user to do-not-disturb with an away text; returns
    /// the text the presence manager holds for him and the one the data store's phonebook got back from it.
    /// </summary>
    public class PresenceFeed : MarshalByRefObject
    {
        public string[] SetDoNotDisturb(int cdsPort)
        {
            int user = Database.CreateUser("presence", "Presence-2024!");
            _ = RenviLix.Server.SyncManager.SyncManager.iSideID; // the data store has its site
            WCFHosting cds = new WCFHosting(new[] { new WCFHosting.ServiceBindConfig(typeof(PresMgr.WCFPresenceManagerFacadeImpl), typeof(IWCFPresenceManagerFacade), true, false, false, WCFHosting.tTcpReceiveTimeout) },
                "ConfigDatastore", cdsPort, 0);
            cds.Start(false);
            PresenceManagerImpl presenceManager = new PresenceManagerImpl();
            try
            {
                presenceManager.Init(new IntersiteSubscriptionManagerRecorder(), true);
                presenceManager.SetActiveState(true);
                PresMgrAPIManager.Start();
                PresMgrAPIManager.AddAction(new PresMgrAPIManager.SetPersistentRichPresenceInformationAction(user, false, true, "in a meeting", DateTime.MaxValue, "", DateTime.MinValue, true, true));

                Func<string> awayText = () => Phonebook.GetRichStatusEntries(0, 0, 0, false, new System.Collections.Generic.List<QualilifiedEntityID>()).SingleOrDefault(e => e.m_EntityID.iEntityID == user)?.m_sAwayText;
                Stopwatch watch = Stopwatch.StartNew();
                while (awayText() != "in a meeting" && watch.Elapsed < TimeSpan.FromSeconds(20))
                {
                    Thread.Sleep(50);
                }
                return new[] { presenceManager.GetUserFreeStatusTextByUserID(user), awayText() };
            }
            finally
            {
                PresMgrAPIManager.Stop();
                presenceManager.Stop();
                cds.Stop();
            }
        }

        /// <summary>
        /// The user, free now, gets two busy appointments; returns the end of his free time that the data store's
        /// phonebook got back from the presence manager.
        /// </summary>
        public DateTime? FreeTill(int cdsPort, DateTime firstStart, DateTime firstEnd, DateTime secondStart, DateTime secondEnd)
        {
            int user = Database.CreateUser("appointments", "Appoint-2024!");
            _ = RenviLix.Server.SyncManager.SyncManager.iSideID; // the data store has its site
            WCFHosting cds = new WCFHosting(new[] { new WCFHosting.ServiceBindConfig(typeof(PresMgr.WCFPresenceManagerFacadeImpl), typeof(IWCFPresenceManagerFacade), true, false, false, WCFHosting.tTcpReceiveTimeout) },
                "ConfigDatastore", cdsPort, 0);
            cds.Start(false);
            PresenceManagerImpl presenceManager = new PresenceManagerImpl();
            try
            {
                presenceManager.Init(new IntersiteSubscriptionManagerRecorder(), true);
                presenceManager.SetActiveState(true);
                var appointments = new System.Collections.Generic.List<TAppointment>
                {
                    new TAppointment { Id = 1, Header = "Workshop", StartTime = firstStart, EndTime = firstEnd, ShowAs = ShowAs.Busy },
                    new TAppointment { Id = 2, Header = "Call", StartTime = secondStart, EndTime = secondEnd, ShowAs = ShowAs.Busy },
                };
                Func<DateTime?> freeTill = () => Phonebook.GetRichStatusEntries(0, 0, 0, false, new System.Collections.Generic.List<QualilifiedEntityID>()).SingleOrDefault(e => e.m_EntityID.iEntityID == user)?.m_dCurrentBusyStateTill;
                Stopwatch watch = Stopwatch.StartNew();
                bool set = false;
                while (watch.Elapsed < TimeSpan.FromSeconds(20) && (!set || freeTill() == null))
                {
                    // The presence manager takes the appointments once it has loaded the user, as the data store hands them over.
                    try
                    {
                        if (!set) new IpPbxPresMgr.WCFFacades.WCFCDSFacadeImpl().SetAppointments(user, true, appointments, new System.Collections.Generic.List<int>());
                        set = true;
                    }
                    catch (System.ServiceModel.FaultException)
                    {
                    }
                    Thread.Sleep(50);
                }
                return freeTill();
            }
            finally
            {
                presenceManager.Stop();
                cds.Stop();
            }
        }
    }
}
