/*
 * Runs the Teams presence path end to end against local services: a sign-in service and a Graph
 * service on local ports, plus a CDS access that returns fixed employees and records each presence
 * publication as a line of user id, device UUID, type and period. The CDS subsystem's user sync
 * fills the shared CdsCache. The Teams subsystem reads Graph presence for users matched to cached
 * employees by mail and publishes it. The test polls until two publications arrive, cancels,
 * awaits the Teams task so its withdrawal runs, and then checks all four lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using MsGraphService;
using Velvodex.Core.CdsRestClient;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Cds;
using Velvodex.Core.PresenceSync.Contracts.Model;
using Velvodex.Core.PresenceSync.MsTeams.MsTeams;
using Xunit;

namespace Velvodex.Core.Tests
{
    /// <summary>
    /// The collection supplies one SignInCertificate through the constructor and keeps these tests
    /// from running in parallel with others in it.
    /// </summary>
    [Collection(SignInCollection.Name)]
    public class PresenceSyncTests
    {
        private const string ClientId = "0c4f1c55-0000-4000-8000-00000000a001";
        private const string TeamsUser = "presence.reader@example.com";
        private const string TeamsPassword = "StandIn-Password-1";

        private readonly SignInCertificate signInCertificate;

        public PresenceSyncTests(SignInCertificate signInCertificate)
        {
            this.signInCertificate = signInCertificate;
        }

        [Fact]
        public async Task TeamsPresenceOfAUserMatchedByMailReachesTheCdsAndUnmatchedUsersAreSkipped()
        {
            string graphUrl = $"http://127.0.0.1:{TestPorts.Free()}/beta";

            using (var signIn = new SignInService(0, signInCertificate.Certificate, ClientId, TeamsUser, TeamsPassword))
            using (var graph = new GraphService(graphUrl, signIn.IsIssued))
            {
                // The Graph mail differs in case from the CDS address, so the match has to ignore
                // case.
                graph.AddOrUpdateUser(new GraphUser { Id = "teams-alice", DisplayName = "Alice", Mail = "Alice@Example.com", Availability = "Busy", Activity = "InACall" });
                graph.AddOrUpdateUser(new GraphUser { Id = "teams-carol", DisplayName = "Carol", Mail = "carol@example.com", Availability = "Away", Activity = "Away" });

                // Bob has no Teams user; Carol's address belongs to a user of another site only.
                var cds = new RecordingCdsAccess(
                    Employee(1, 7, "Alice", "alice@example.com"),
                    Employee(1, 8, "Bob", "bob@example.com"),
                    Employee(2, 9, "Carol", "carol@example.com"));
                // Periods of one second make the user list reload and the presence polling run
                // within the test's wait.
                var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["MsTeamsGraphApiUrl"] = graphUrl,
                    ["MsTeamsUserListReloadPeriodInSeconds"] = "1",
                    ["MsTeamsPresencePeriodInSeconds"] = "1",
                }).Build();
                // The authority points at the local sign-in service's port.
                var serviceConfiguration = new TestServiceConfiguration($"https://127.0.0.1:{signIn.Port}/tfp/standin/B2C_1_ropc");

                // Joined as PresenceSyncRunner joins them: the CDS subsystem fills the cache the Teams subsystem matches against.
                var cdsCache = new CdsCache(cds, serviceConfiguration);
                var cdsSubsystem = new CdsSubsystem(NullLogger<CdsSubsystem>.Instance, configuration, cdsCache, cds,
                    new PresenceSyncConfiguration(NullLogger<PresenceSyncConfiguration>.Instance, cds));
                var msTeamsSubsystem = new MsTeamsSubsystem(NullLogger<MsTeamsSubsystem>.Instance, NullLogger<EventLog>.Instance, configuration, cdsCache);

                using (var stop = new CancellationTokenSource())
                {
                    // User sync starts first so the cache can fill while the Teams task starts.
                    cdsSubsystem.StartUserSync(stop.Token);
                    Task main = msTeamsSubsystem.GetMainTask(stop.Token);
                    // Waits at most 60 times 500 ms, 30 seconds in all, and stops once two
                    // publications are recorded.
                    for (int i = 0; i < 60 && cds.Published.Count < 2; i++)
                        await Task.Delay(500);
                    stop.Cancel();
                    // Awaiting the task after Cancel lets the Teams subsystem publish its
                    // withdrawals before the queue is read.
                    await main;
                }

                var published = cds.Published.ToList();
                // Busy in a call gives a LoggedIn publication for 86400 seconds and a Speaking one
                // for 60; the device UUID is MsTeams_ followed by the Graph id, and 7 is the
                // matched employee's id.
                Assert.Equal(new[] { "7 MsTeams_teams-alice LoggedIn 86400", "7 MsTeams_teams-alice Speaking 60" }, published.Take(2));
                // Stopping withdraws what was published, activity first.
                Assert.Equal(new[] { "7 MsTeams_teams-alice Speaking 0", "7 MsTeams_teams-alice LoggedIn 0" }, published.Skip(2));
            }
        }


        /// <summary>
        /// Each employee carries its mail as its only number, typed EMailAddress, which is what the
        /// mail match reads.
        /// </summary>
        private static CdsRestApiEmployee Employee(int siteId, int employeeId, string name, string mail) => new CdsRestApiEmployee
        {
            SiteId = siteId,
            EmployeeId = employeeId,
            Name = name,
            AllEmployeeNumbers = new List<CdsRestApiEmployeeNumber> { new CdsRestApiEmployeeNumber { Number = mail, NumberType = CdsRestApiEmployeeNumberType.EMailAddress } }
        };

        private class TestServiceConfiguration : IServiceConfiguration
        {
            public TestServiceConfiguration(string authority)
            {
                MsTeamsAzureAdInstanceUrl = authority;
                // SecureString has no constructor that takes a string, so the password is appended
                // one character at a time.
                foreach (char c in TeamsPassword)
                    MsTeamsPassword.AppendChar(c);
            }

            public bool ServiceEnabled => true;
            /// <summary>
            /// Settable and true at start, so the configuration counts as changed on the first
            /// read.
            /// </summary>
            public bool MsTeamsConfigChanged { get; set; } = true;
            public string MsTeamsUserName => TeamsUser;
            public SecureString MsTeamsPassword { get; } = new SecureString();
            public string MsTeamsAppGuid => ClientId;
            public string MsTeamsAzureAdInstanceUrl { get; }
        }

        /// <summary>The CDS side: answers the employee and site reads and records the presence publications.</summary>
        private class RecordingCdsAccess : ICdsRestApiAccess
        {
            private readonly CdsRestApiEmployee[] employees;

            public RecordingCdsAccess(params CdsRestApiEmployee[] employees)
            {
                this.employees = employees;
            }

            /// <summary>
            /// A ConcurrentQueue, because publications are enqueued from the subsystem's tasks
            /// while the test thread reads Count.
            /// </summary>
            public ConcurrentQueue<string> Published { get; } = new ConcurrentQueue<string>();

            /// <summary>
            /// Pagination is ignored: every call returns all employees.
            /// </summary>
            public Task<CdsRestApiEmployee[]> GetEmployeesAsync(int paginationIndex = 0, int paginationCount = int.MaxValue) => Task.FromResult(employees);

            /// <summary>
            /// With local site 1, only the site 1 employees take part in matching.
            /// </summary>
            public Task<int> GetLocalSiteIdAsync() => Task.FromResult(1);

            /// <summary>
            /// FromTeamsToVelvodex selects the sync direction this test exercises; ApplicationId is
            /// the same client id the sign-in uses.
            /// </summary>
            public Task<CdsRestApiPresenceSyncServiceConfiguration> GetPresenceSyncServiceConfiguration() =>
                Task.FromResult(new CdsRestApiPresenceSyncServiceConfiguration { ApplicationId = ClientId, PresenceSyncMode = CdsRestApiPresenceStatusSyncMode.FromTeamsToVelvodex });

            public Task PostManyPresencePublicationsAsync(IEnumerable<CdsRestApiLocalUserPresencePublication> presencePublications)
            {
                foreach (var p in presencePublications)
                    Published.Enqueue($"{p.UserId} {p.DeviceUuid} {p.Type} {p.PeriodInSeconds}");
                return Task.CompletedTask;
            }

            public Task PostTelemetryAsync(bool enabled, DateTimeOffset lastSyncRun, string lastStatusMessage) => Task.CompletedTask;

            /// <summary>
            /// Members outside this flow throw NotSupportedException.
            /// </summary>
            public Task<CdsRestApiAuthenticationResult> RetrieveTokenAsync() => throw new NotSupportedException();
            public void ResetToken() => throw new NotSupportedException();
            public Task<string> GetChatUserIdAsync(int velvodexSiteId, int velvodexUserId) => throw new NotSupportedException();
            public Task PutChatUserIdAsync(int velvodexUserId, string chatUserId) => throw new NotSupportedException();
            public Task<CdsRestApiEmployeeNumber[]> GetUserPhoneNumbersAsync(int siteId, int userId) => throw new NotSupportedException();
            public Task PostUserPresenceAsync(int velvodexUserId, CdsRestApiPresencePublication presence) => throw new NotSupportedException();
            public Task PutUserPresenceConfigAsync(int velvodexUserId, CdsRestApiPresenceConfiguration presenceConfig) => throw new NotSupportedException();
            public Task<string> GetServiceSettingStringAsync(string serviceName, string hostName, string key, string defaultValue, bool encrypt = true) => throw new NotSupportedException();
            public Task<int> GetServiceSettingNumericAsync(string serviceName, string hostName, string key, int defaultValue) => throw new NotSupportedException();
            public Task DeleteServiceSettingAsync(string serviceName, string hostName, string key) => throw new NotSupportedException();
        }
    }
}
