using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbxPresMgr;
using IpPbxPresMgrSubs;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>The jobs of the managers the service starts: call detail records, remote connector certificates, device logoff.</summary>
    public partial class ConfigDataStoreTests
    {
        [Fact]
        public void CallDetailRecordWrittenThroughThePbxFacadeIsReadBackOverRest()
        {
            string token = Admin.Token(m_Service.TcpPort);
            Admin.Facade(m_Service.TcpPort, "CIppbxServerFacadeImpl", token, (IIppbxServerFacade pbx) =>
            {
                pbx.WriteCallDetailRecords(new[] { new CallDetailRecord { EntryDate = DateTime.Now, CallId = 4711 } });
                return 0;
            });

            string records = "";
            Stopwatch watch = Stopwatch.StartNew();
            while (!records.Contains("\"CallId\":4711") && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
                var request = new HttpRequestMessage(HttpMethod.Get, Url($"instance/calldetailrecords/{DateTime.Now.Year}/{DateTime.Now.Month}?responsetype=json"));
                request.Headers.Add("Authorization", "Bearer " + token);
                records = m_Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            }
            Assert.Contains("\"CallId\":4711", records);
        }

        [Fact]
        public void RemoteConnectorCertificatesAreValidForTheConfiguredPeriod()
        {
            // As the command line's "configure remoteconnector certificates automatic" does it.
            string token = Admin.Token(m_Service.TcpPort);
            Admin.Facade(m_Service.TcpPort, "CGlobalConfigEnumImpl", token, (IGlobalConfigEnum globalConfig) =>
            {
                var config = globalConfig.GetRemoteConnectorConfig();
                config.CertificateMode = CertificateMode.Generated;
                globalConfig.SaveRemoteConnectorConfig(config);
                return 0;
            });
            Admin.Facade(m_Service.TcpPort, "CAdminFacadeImpl", token, (IAdminFacade admin) =>
            {
                admin.CreateRootAndServerCertificate("", true);
                return 0;
            });

            int days = (int)new DMGlobalConfig().ReadGlobalConfigItem("Server", "RemoteConnector", "ServerValidityPeriod", 365, true);
            Assert.InRange(new RemoteConnectorDataAdapter().GetServerCertificateExpirationDate().Value, DateTime.Today.AddDays(days - 1), DateTime.Today.AddDays(days + 1));
        }

        [Fact]
        public void DeskPhoneLogsOffWithItsMacAddressAndPin()
        {
            string token = Admin.Token(m_Service.TcpPort);
            int[] users = Admin.CreateUsers(m_Service.TcpPort, token, Admin.NewUser("Device pool", shortName: "lorveniaPool"), Admin.NewUser("Carol", pin: "1234"), Admin.NewUser("Dan"));
            int carol = users[1];
            Admin.Facade(m_Service.TcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.CreateUserPhone(users[2], "00:15:65:aa:bb:cd", "4712"));
            Admin.Facade(m_Service.TcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.CreateUserPhone(carol, "00:15:65:aa:bb:cc", "4711"));

            // A phone whose user has no PIN stays with the user: 403, as the code answers.
            var refused = (HttpWebRequest)WebRequest.Create(Url("device/logoff/001565aabbcd"));
            refused.Method = "POST";
            refused.ContentLength = 0;
            refused.Credentials = new NetworkCredential("001565aabbcd", "4712");
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Assert.Throws<WebException>(() => refused.GetResponse()).Response).StatusCode);

            // The phone answers the digest challenge with its MAC address and PIN.
            var request = (HttpWebRequest)WebRequest.Create(Url("device/logoff/001565aabbcc"));
            request.Method = "POST";
            request.ContentLength = 0;
            request.Credentials = new NetworkCredential("001565aabbcc", "4711");
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            Assert.Empty(Admin.Facade(m_Service.TcpPort, "CLorveniaFacadeImpl", token, (ILorveniaFacade lorvenia) => lorvenia.GetDeviceInfos(carol, null, "")));
        }
    }

    public partial class ConfigDataStoreTests
    {
        /// <summary>A do-not-disturb set through the phone client facade reaches the presence manager.</summary>
        [Fact]
        public void DoNotDisturbSetThroughThePhoneClientFacadeReachesThePresenceManager()
        {
            Assert.Equal(new[] { 0, 2 }, m_Presence.Run.SetDoNotDisturb());
        }
    }

    /// <summary>
    /// The presence manager (017), started as the PBX server starts it, and a service of its own, which reach each other at
    /// the addresses of their settings (free ports): they run in an application domain of their own with these settings.
    /// One such pair serves the tests of what reaches the presence manager (Mono gives a process one page for the
    /// performance counters of all its services).
    /// </summary>
    public class PresenceDomain : IDisposable
    {
        private readonly string config = Path.GetTempFileName();

        public PresenceDomain()
        {
            int presMgrPort = TestPorts.Free(), cdsPort = TestPorts.Free();
            File.WriteAllText(config, "<configuration><appSettings><add key='WCFHostingMachineName' value='127.0.0.1' />"
                + string.Concat(new[] { "WCFSubscriberFacadeImpl", "WCFCDSFacadeImpl", "WCFPresenceSyncFacadeImpl" }.Select(s => $"<add key='WCFHostingTcpPort.{s}' value='{presMgrPort}' />"))
                + $"<add key='CDSPresenceManagerFacadeAddress' value='net.tcp://127.0.0.1:{cdsPort}/ConfigDatastore/WCFPresenceManagerFacadeImpl' />"
                + "</appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain("presence", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            Run = (PresenceRun)domain.CreateInstanceAndUnwrap(typeof(PresenceRun).Assembly.FullName, typeof(PresenceRun).FullName);
            Run.Start(cdsPort, TestPorts.Free());
        }

        public PresenceRun Run { get; }

        public void Dispose()
        {
            Run.Stop();
            File.Delete(config);
        }
    }

    /// <summary>
    /// Runs in the application domain of the presence tests: the service and the presence manager with the administrator
    /// and Alice (a client user with a login and an e-mail address) as their users.
    /// </summary>
    public partial class PresenceRun : MarshalByRefObject
    {
        private const string AliceAddress = "alice.presence@example.com", AliceLogin = "alice.presence", AlicePassword = "Secret#2024p";
        private readonly PresenceManagerImpl presenceManager = new PresenceManagerImpl();
        private readonly ConfigDataStore service = new ConfigDataStore();
        private int cdsPort, httpPort, alice;

        public override object InitializeLifetimeService() => null;

        public void Start(int cdsPort, int httpPort)
        {
            this.cdsPort = cdsPort;
            this.httpPort = httpPort;
            string directory = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Its performance counters as the PBX server's setup creates them, before the service's (one process here).
            presenceManager.Setup(false);
            service.StartServices(new SDBConnection("Data Source=" + Path.Combine(directory, "config.db")), cdsPort, httpPort, TestPorts.Free(), TestPorts.Free(), true);
            string token = Admin.Token(cdsPort);
            // The administrator of a fresh database logs in with no kind of device; as an administrator would, he is
            // given all kinds, so that his registered phone logs him in.
            Admin.Facade(cdsPort, "CUserEnumImpl", token, (IUserEnum users) =>
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientVersion", "", users.GetSupportedClientVersions().Last()));
                var admin = users.getEnumUserIDFilterEx(1, true).UsersEntries.Single();
                admin.m_LoginDeviceType = (byte)IpPbxCDSSharedServiceLib.CDS.DataContracts.LoginDeviceType.LOGIN_ALL;
                users.updateEntry(ref admin, true);
                return 0;
            });
            TUserEnum.TUserEntry user = Admin.NewUser("Alice Presence");
            user.m_IpPbxLoginAllowed = true;
            user.m_TUserEmailAddressesEnum.UserEmailAddressesEntries = new[] { new TUserEmailAddressesEnum.TUserEmailAddressesEntry { m_EntryID_Is_Null = true, m_UserID_Is_Null = true, m_Address = AliceAddress } };
            alice = Admin.CreateUsers(cdsPort, token, user)[0];
            Administrator.Facade(cdsPort, "CUserEnumImpl", (IUserEnum users) => users.SetUserCredentials(alice, AliceLogin, AlicePassword, false));
            presenceManager.Init(new IntersiteSubscriptionManagerRecorder(), true);
            presenceManager.SetActiveState(true);
        }

        /// <summary>The administrator's state before and after he sets do-not-disturb on his registered phone (0 logged in, 2 do not disturb).</summary>
        public int[] SetDoNotDisturb()
        {
            presenceManager.RegisterUserDevice(1, "admin-phone", "phone", "", "", 8, "1.0", "", false, DateTime.UtcNow.ToFileTimeUtc(), "en", "", "", "", false);
            int before = Eventually(() => presenceManager.GetSimpleUserStateById(1), 0);

            Admin.Facade(cdsPort, "CPhoneClientFacadeImpl", Admin.Token(cdsPort), (IPhoneClientFacade phone) =>
            {
                phone.SetRichPresenceInfo(1, false, true, DateTime.MaxValue);
                return 0;
            });
            return new[] { before, Eventually(() => presenceManager.GetSimpleUserStateById(1), 2) };
        }

        public void Stop()
        {
            presenceManager.Stop();
            service.StopServices();
            StopEntraIdSync();
        }

        private static int Eventually(Func<int> state, int expected)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (state() != expected && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }
            return state();
        }
    }
}
