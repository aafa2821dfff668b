using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Web.Model;
using MsGraphService;
using Newtonsoft.Json.Linq;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    public partial class ConfigDataStoreTests
    {
        /// <summary>
        /// The administrator configures the Entra ID user sync over REST against the sign-in and Graph stand-ins (the
        /// setting EntraIdAuthorityUrl names the stand-in's authority): with a wrong client secret the sign-in is refused
        /// and no user is linked; with the right one the directory user is linked to the store's user of the same address
        /// and takes its directory name, and the directory user the store has no user for stays unlinked.
        /// </summary>
        [Fact]
        public async Task AnEntraIdSyncLinksAndRenamesTheDirectorysUsersAndAWrongSecretIsRefused()
        {
            const string ClientId = "0c4f1c55-0000-4000-8000-00000000a001", Secret = "StandIn-Secret-1";
            int signInPort = TestPorts.Free();
            string authority = $"https://127.0.0.1:{signInPort}/standin-tenant/v2.0";
            RenviLix.Properties.Settings.Default["EntraIdAuthorityUrl"] = authority;
            // The store keeps the client secret encrypted with its password certificate.
            EncryptionCertificateProvider.SetDefaultCertificate(m_Service.SignInCertificate);
            int alice = Administrator.CreateUser(m_Service.TcpPort, "Alice Sync", "alice.sync@example.com");
            string graphUrl = $"http://127.0.0.1:{TestPorts.Free()}";
            using (var signIn = new SignInService(signInPort, m_Service.SignInCertificate, ClientId, null, null, Secret))
            using (var graph = new GraphService(graphUrl + "/v1.0", signIn.IsIssued))
            {
                graph.AddOrUpdateUser(new GraphUser { Id = "3f2c1a10-0000-4000-8000-0000000000a1", DisplayName = "Alice Entra", UserPrincipalName = "alice.sync@example.com" });
                graph.AddOrUpdateUser(new GraphUser { Id = "3f2c1a10-0000-4000-8000-0000000000c1", DisplayName = "Carol Entra", UserPrincipalName = "carol.sync@example.com" });
                var login = await Login("admin");
                m_Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(await login.Content.ReadAsStringAsync())["AccessToken"]);
                Task<HttpResponseMessage> Configure(string secret) => m_Http.PutAsync(Url("instance/identityfederation/endpoint"), new StringContent(new JObject
                {
                    ["EndpointType"] = 2, ["Enabled"] = true, ["ApplicationId"] = ClientId, ["DomainId"] = "standin-tenant",
                    ["MetadataDocument"] = authority + "/.well-known/openid-configuration", ["GraphApiUrl"] = graphUrl,
                    ["ServiceCredentials"] = new JObject { ["CredentialType"] = 1, ["Password"] = secret }
                }.ToString(), Encoding.UTF8, "application/json"));
                async Task<JToken> Get(HttpMethod method, string route) =>
                    JToken.Parse(await (await m_Http.SendAsync(new HttpRequestMessage(method, Url(route)) { Content = new StringContent("{}", Encoding.UTF8, "application/json") })).Content.ReadAsStringAsync());

                Assert.Equal(HttpStatusCode.OK, (await Configure("wrong")).StatusCode);
                Assert.True(await Eventually(async () => (int)(await Get(HttpMethod.Get, "instance/identityfederation/endpoint?type=MsEntraIdGraph"))["ServiceCredentialsInfo"]["CredentialsStatus"] == 5));
                Assert.Empty((await Get(HttpMethod.Post, "instance/identityfederation/sourceUsers"))["Users"]);

                Assert.Equal(HttpStatusCode.OK, (await Configure(Secret)).StatusCode);
                Assert.True(await Eventually(async () => (await Get(HttpMethod.Post, "instance/identityfederation/sourceUsers"))["Users"].Count() == 2));
                var linked = (await Get(HttpMethod.Post, "instance/identityfederation/sourceUsers"))["Users"].ToDictionary(u => (string)u["Name"], u => (int?)u["AssignedVelvodexUserId"]);
                Assert.Equal(alice, linked["Alice Entra"]);
                Assert.Null(linked["Carol Entra"]);

                // A full read again (the next ones read the directory's changes): the linked user takes the directory's name.
                var reset = await m_Http.PostAsync(Url("instance/identityfederation/reset"), new StringContent("{\"Clear\":true}", Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
                Assert.True(await Eventually(() => Task.FromResult(Administrator.UserName(m_Service.TcpPort, alice) == "Alice Entra")));
            }
        }

        /// <summary>
        /// With the contact and calendar sync enabled, a linked user's contacts and the people of her directory that have
        /// numbers are stored as her personal contacts, which she reads through the phonebook facade; her contact without a
        /// number is not stored, nor is anything of the directory user linked to no one.
        /// </summary>
        [Fact]
        public void AnEntraIdContactSyncGivesTheLinkedUserHerContactsWithTheirNumbers()
        {
            Assert.Equal(new[]
            {
                "Carol Entra: +41 44 555 02 00 +41445550200", "Dan Plumber: +41 44 555 01 01 +41445550101", "Dan Plumber: +41 79 555 01 02 +41795550102",
                "Erin Baker: +49 231 555 0103 +492315550103"
            }, m_Presence.Run.EntraIdContacts(m_Service.SignInCertificate.Export(X509ContentType.Pfx, "standin")));
        }

        /// <summary>
        /// With the contact and calendar sync enabled, a linked user's events are stored as her appointments, listed over
        /// REST, and handed to the presence manager, which sees her in her ongoing meeting; the directory user linked to no
        /// one gets none.
        /// </summary>
        [Fact]
        public void AnEntraIdCalendarSyncHandsTheLinkedUsersEventsToThePresenceManager()
        {
            Assert.Equal(new[] { "Customer visit", "Team meeting", "ShowAs Busy" }, m_Presence.Run.EntraIdAppointments(m_Service.SignInCertificate.Export(X509ContentType.Pfx, "standin")));
        }

        internal static async Task<bool> Eventually(Func<Task<bool>> condition)
        {
            for (int i = 0; i < 60; i++)
            {
                if (await condition())
                    return true;
                await Task.Delay(500);
            }
            return false;
        }
    }

    /// <summary>
    /// The Entra ID sync of the presence tests' service with the sign-in and Graph stand-ins: Alice (linked to the service's
    /// user of her address) and Carol (linked to none) have contacts and events; the administrator enables the endpoint
    /// over REST with its contact and calendar sync (once, for both tests).
    /// </summary>
    public partial class PresenceRun
    {
        private SignInService signIn;
        private GraphService graph;
        private HttpClient http;

        /// <summary>Alice's personal contacts (name: number as stored, canonical number) as she reads them through the phonebook facade.</summary>
        public string[] EntraIdContacts(byte[] signInPfx)
        {
            EnableEntraIdSync(signInPfx);
            string token = Admin.Facade(cdsPort, "CLoginImpl", null, (ILogin login) => login.AcquireToken(new Credentials { UserName = AliceLogin, Password = AlicePassword }).AccessToken);
            PersonalContactResult Read() => Admin.Facade(cdsPort, "CUserPhoneBookEnumImpl", token, (IUserPhoneBookEnum book) => book.GetPersonalContacts(new PersonalContactQuery { Take = 100 }));
            // The timestamp counts the syncs that stored her contacts.
            ConfigDataStoreTests.Eventually(() => Task.FromResult(Read().Timestamp > 0)).Wait();
            return Read().FederatedContacts.Select(c => $"{c.ContactName}: {c.OrigNumber} {c.CanonicalNumber}").OrderBy(c => c).ToArray();
        }

        /// <summary>The subjects of Alice's appointments listed over REST, and the ShowAs of her ongoing one at the presence manager.</summary>
        public string[] EntraIdAppointments(byte[] signInPfx)
        {
            EnableEntraIdSync(signInPfx);
            int showAs = 0;
            ConfigDataStoreTests.Eventually(() => Task.FromResult(presenceManager.IsUserInAppointment(alice, out _, out showAs))).Wait();
            return JArray.Parse(http.GetStringAsync($"instance/appointments/{alice}/list").Result).Select(a => (string)a["Header"]).OrderBy(h => h)
                .Concat(new[] { "ShowAs " + (IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.ShowAs)showAs }).ToArray();
        }

        private void EnableEntraIdSync(byte[] signInPfx)
        {
            if (http != null)
                return;
            const string ClientId = "0c4f1c55-0000-4000-8000-00000000a001", Secret = "StandIn-Secret-1";
            int signInPort = TestPorts.Free();
            string authority = $"https://127.0.0.1:{signInPort}/standin-tenant/v2.0", graphUrl = $"http://127.0.0.1:{TestPorts.Free()}";
            var certificate = new X509Certificate2(signInPfx, "standin", X509KeyStorageFlags.Exportable);
            RenviLix.Properties.Settings.Default["EntraIdAuthorityUrl"] = authority;
            EncryptionCertificateProvider.SetDefaultCertificate(certificate);
            signIn = new SignInService(signInPort, certificate, ClientId, null, null, Secret);
            graph = new GraphService(graphUrl + "/v1.0", signIn.IsIssued);
            graph.AddOrUpdateUser(new GraphUser
            {
                Id = Guid.NewGuid().ToString(), DisplayName = "Alice Entra", UserPrincipalName = AliceAddress,
                Contacts = new[]
                {
                    new GraphContact { Id = "dan", DisplayName = "Dan Plumber", BusinessPhones = new[] { "+41 44 555 01 01" }, MobilePhone = "+41 79 555 01 02" },
                    new GraphContact { Id = "erin", DisplayName = "Erin Baker", HomePhones = new[] { "+49 231 555 0103" } },
                    new GraphContact { Id = "frank", DisplayName = "Frank Nonumber" }
                },
                Events = new[]
                {
                    new GraphEvent { Id = "meeting", Subject = "Team meeting", StartsIn = TimeSpan.FromMinutes(-15), Duration = TimeSpan.FromHours(1) },
                    new GraphEvent { Id = "visit", Subject = "Customer visit", StartsIn = TimeSpan.FromHours(26), Duration = TimeSpan.FromHours(2), ShowAs = "oof" }
                }
            });
            graph.AddOrUpdateUser(new GraphUser
            {
                Id = Guid.NewGuid().ToString(), DisplayName = "Carol Entra", UserPrincipalName = "carol.presence@example.com", BusinessPhones = new[] { "+41 44 555 02 00" },
                Contacts = new[] { new GraphContact { Id = "gina", DisplayName = "Gina Carpenter", BusinessPhones = new[] { "+41 44 555 02 01" } } },
                Events = new[] { new GraphEvent { Id = "review", Subject = "Carol's review", StartsIn = TimeSpan.FromMinutes(-5), Duration = TimeSpan.FromHours(1) } }
            });
            http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{httpPort}/ippbx/client/v1.0/") };
            var login = http.PostAsync("login/acquiretoken", new StringContent("{\"UserName\":\"admin\",\"Password\":\"admin\"}", Encoding.UTF8, "application/json")).Result;
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JObject.Parse(login.Content.ReadAsStringAsync().Result)["AccessToken"]);
            var configured = http.PutAsync("instance/identityfederation/endpoint", new StringContent(new JObject
            {
                ["EndpointType"] = 2, ["Enabled"] = true, ["ApplicationId"] = ClientId, ["DomainId"] = "standin-tenant", ["ContactSyncEnabled"] = true, ["CalendarSyncEnabled"] = true,
                ["MetadataDocument"] = authority + "/.well-known/openid-configuration", ["GraphApiUrl"] = graphUrl,
                ["ServiceCredentials"] = new JObject { ["CredentialType"] = 1, ["Password"] = Secret }
            }.ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.Equal(HttpStatusCode.OK, configured.StatusCode);
        }

        private void StopEntraIdSync()
        {
            http?.Dispose();
            graph?.Dispose();
            signIn?.Dispose();
        }
    }
}
