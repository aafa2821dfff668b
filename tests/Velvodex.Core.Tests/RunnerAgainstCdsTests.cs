using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using ConfigDataStoreService;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MsGraphService;
using Newtonsoft.Json.Linq;
using RenviLix.Security;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using Velvodex.Core.PresenceSync.MsTeams;
using Xunit;
using SyncManager = RenviLix.Server.SyncManager.SyncManager;

namespace Velvodex.Core.Tests
{
    [Collection(SignInCollection.Name)]
    public class RunnerAgainstCdsTests
    {
        private const string ClientId = "0c4f1c55-0000-4000-8000-00000000a001";
        private const string TeamsUser = "presence.reader@example.com";
        private const string TeamsPassword = "StandIn-Password-1";

        private readonly SignInCertificate signInCertificate;

        public RunnerAgainstCdsTests(SignInCertificate signInCertificate)
        {
            this.signInCertificate = signInCertificate;
        }

        /// <summary>
        /// The runner as Program starts it, against the data store service started in-process on a fresh SQLite file and
        /// the Graph stand-in: it signs in to the store with the credentials of its settings, reads the Teams settings and
        /// the employees there, and publishes the presence of the one user matched by e-mail (alice; bob has no Teams
        /// user, carol no phone-system user), which the store hands on to the presence manager of the PBX (recorded here,
        /// at the address of the test's setting WCFCDSFacadeTcpAddress).
        /// </summary>
        [Fact]
        public async Task OneRoundPublishesTheMatchedUsersTeamsPresenceToTheStore()
        {
            string folder = Path.Combine(Path.GetTempPath(), "velvodex-cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            int restPort = TestPorts.Free();
            var cds = new ConfigDataStore();
            cds.StartServices(new SDBConnection("Data Source=" + Path.Combine(folder, "config.db")), TestPorts.Free(), restPort, TestPorts.Free(), TestPorts.Free(), true);
            var presenceManager = new ServiceHost(typeof(PresenceManagerSide));
            presenceManager.AddServiceEndpoint(typeof(IPresenceManagerSide), new NetTcpBinding(SecurityMode.None), System.Configuration.ConfigurationManager.AppSettings["WCFCDSFacadeTcpAddress"]);
            // Mono's Open leaves a transaction of its own as the thread's ambient one (as WCFHosting.Start notes).
            Transaction ambient = Transaction.Current;
            presenceManager.Open();
            Transaction.Current = ambient;
            try
            {
                // The store keeps its string settings encrypted with its password certificate.
                EncryptionCertificateProvider.SetDefaultCertificate(signInCertificate.Certificate);
                int alice = AddUser("Alice", "alice@example.com", "201");
                AddUser("Bob", "bob@example.com", "202");
                string baseUrl = $"http://127.0.0.1:{restPort}/ippbx/client/v1.0/";
                string graphUrl = $"http://127.0.0.1:{TestPorts.Free()}/beta";
                using (var signIn = new SignInService(0, signInCertificate.Certificate, ClientId, TeamsUser, TeamsPassword))
                using (var graph = new GraphService(graphUrl, signIn.IsIssued))
                {
                    graph.AddOrUpdateUser(new GraphUser { Id = "teams-alice", DisplayName = "Alice", Mail = "Alice@Example.com", Availability = "Busy", Activity = "InACall" });
                    graph.AddOrUpdateUser(new GraphUser { Id = "teams-carol", DisplayName = "Carol", Mail = "carol@example.com", Availability = "Away", Activity = "Away" });
                    await SetTeamsSettings(baseUrl, $"https://127.0.0.1:{signIn.Port}/tfp/standin/B2C_1_ropc");

                    var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                    {
                        ["CdsServer"] = "127.0.0.1",
                        ["CdsRestApiScheme"] = "http",
                        ["CdsRestApiPort"] = restPort.ToString(),
                        ["CdsUserName"] = "admin",
                        ["CdsPassword"] = "admin",
                        ["MsTeamsGraphApiUrl"] = graphUrl,
                    }).Build();
                    var runner = new PresenceSyncRunner(NullLogger<Velvodex.Core.PresenceSync.Cds.CdsSubsystem>.Instance, NullLogger<Velvodex.Core.PresenceSync.MsTeams.MsTeams.MsTeamsSubsystem>.Instance,
                        NullLogger<PresenceSyncRunner>.Instance, NullLogger<EventLog>.Instance, configuration, NullLogger<Velvodex.Core.CdsRestClient.CdsRestApiAccess>.Instance,
                        NullLogger<Velvodex.Core.PresenceSync.Cds.PresenceSyncConfiguration>.Instance);
                    await runner.StartAsync(CancellationToken.None);
                    for (int i = 0; i < 120 && PresenceManagerSide.Received.Count < 2; i++)
                        await Task.Delay(500);
                    await runner.StopAsync(CancellationToken.None);
                }

                // Alice's Teams device (a login for a day) and her call (for a minute), on a device that can't change her login.
                Assert.Equal(new[] { $"{alice} MsTeams_teams-alice PresenceSync {(int)ERegLessPublicationType.Device} 86400", $"{alice} MsTeams_teams-alice PresenceSync {(int)ERegLessPublicationType.Speaking} 60" },
                    PresenceManagerSide.Received.Take(2));
                Assert.All(PresenceManagerSide.Received, publication => Assert.StartsWith($"{alice} MsTeams_teams-alice ", publication));

                // After the hand-off the sync manager's worker still commits its writes: the timestamp it persists for each
                // one issued (the second persist runs after the first timestamp is counted).
                long Stored() => Convert.ToInt64(new DMGlobalConfig().ReadGlobalConfigItem("CDS", "GlobalConfig", "Timestamp", 0L));
                long timestamp = SyncManager.GetTimestamp();
                SyncManager.GetTimestamp();
                for (int i = 0; i < 20 && Stored() < timestamp; i++)
                    await Task.Delay(500);
                Assert.True(Stored() >= timestamp);
            }
            finally
            {
                cds.StopServices();
                presenceManager.Abort();
                SQLiteConnection.ClearAllPools();
                Directory.Delete(folder, true);
            }
        }

        /// <summary>The presence manager's facade for the data store (017 WCFCDSFacadeImpl), only the operation used here.</summary>
        [ServiceContract(Name = "IWCFCDSFacade")]
        public interface IPresenceManagerSide
        {
            [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublications", ReplyAction = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublicationsResponse")]
            void AddRegLessPublications(TRegLessPublication[] publications);
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        public class PresenceManagerSide : IPresenceManagerSide
        {
            public static readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

            public void AddRegLessPublications(TRegLessPublication[] publications)
            {
                foreach (TRegLessPublication p in publications)
                    Received.Enqueue($"{p.UserId} {p.DeviceUuId} {p.DeviceName} {(int)p.PublicationType} {p.PeriodOfValidity.TotalSeconds}");
            }
        }

        /// <summary>The Teams settings of the service, as an administrator stores them over the service settings routes.</summary>
        private static async Task SetTeamsSettings(string baseUrl, string authority)
        {
            using (var http = new HttpClient { BaseAddress = new Uri(baseUrl) })
            {
                var login = await http.PostAsync("login/acquiretoken", Json(new JObject { ["UserName"] = "admin", ["Password"] = "admin" }));
                http.DefaultRequestHeaders.Add("Authorization", "Bearer " + JObject.Parse(await login.Content.ReadAsStringAsync())["AccessToken"]);
                var settings = new Dictionary<string, JObject>
                {
                    ["numericvalue/MsTeamsPresenceSync/localhost/Enabled"] = new JObject { ["Value"] = 1 },
                    ["stringvalue/MsTeamsPresenceSync/localhost/MsTeamsAzureAdInstanceUrl"] = new JObject { ["InitialValue"] = authority },
                    ["stringvalue/MsTeamsPresenceSync/localhost/MsTeamsAppGuid"] = new JObject { ["InitialValue"] = ClientId },
                    ["stringvalue/MsTeamsPresenceSync/localhost/MsTeamsUserName"] = new JObject { ["InitialValue"] = TeamsUser },
                    ["stringvalue/MsTeamsPresenceSync/localhost/MsTeamsPassword"] = new JObject { ["InitialValue"] = TeamsPassword, ["Encrypt"] = true },
                };
                foreach (var setting in settings)
                {
                    var reply = await http.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), "servicesettings/" + setting.Key) { Content = Json(setting.Value) });
                    Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
                }
            }
        }

        private static StringContent Json(JObject body) => new StringContent(body.ToString(), Encoding.UTF8, "application/json");

        /// <summary>A phone-system user with an e-mail address and an internal number (a phonebook entry).</summary>
        private static int AddUser(string name, string mail, string number)
        {
            var user = new User { Name = name, Login = name, EMailAddr = mail, LocationID = 1, ProfileID = 1, FeatureProfileID = 1, AdminProfileID = 2, IpPbxLoginAllowed = true };
            user.InternalNumbers.Add(new InternalNumber { Number = number });
            return new UserDataAdapter().CreateUser(user).UserID;
        }

    }
}
