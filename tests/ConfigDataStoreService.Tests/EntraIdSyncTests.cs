using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MsGraphService;
using Newtonsoft.Json.Linq;
using RenviLix.Security;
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
            int signInPort = RunningService.FreePort();
            string authority = $"https://127.0.0.1:{signInPort}/standin-tenant/v2.0";
            RenviLix.Properties.Settings.Default["EntraIdAuthorityUrl"] = authority;
            // The store keeps the client secret encrypted with its password certificate.
            EncryptionCertificateProvider.SetDefaultCertificate(m_Service.SignInCertificate);
            int alice = Administrator.CreateUser(m_Service.TcpPort, "Alice Sync", "alice.sync@example.com");
            string graphUrl = $"http://127.0.0.1:{RunningService.FreePort()}";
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

        private static async Task<bool> Eventually(Func<Task<bool>> condition)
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
}
