using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;
using RenviLix.WebServices.Interfaces;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// Jobs that read the defaults a new database holds (tenant info, mail server, mail templates, the desk phone pool) or
    /// that need more of the database than plain SQL (EF's APPLY).
    /// </summary>
    public partial class ConfigDataStoreTests
    {
        private TResult AsAdmin<T, TResult>(string service, System.Func<T, TResult> call)
        {
            string token = Admin.Facade(m_Service.TcpPort, "CLoginImpl", null, (ILogin login) => login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken);
            return Admin.Facade(m_Service.TcpPort, service, token, call);
        }

        private async Task<HttpResponseMessage> AsAdmin(HttpMethod method, string route, string json = null)
        {
            string body = await (await Login("admin")).Content.ReadAsStringAsync();
            var request = new HttpRequestMessage(method, Url(route)) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("Authorization", "Bearer " + body.Split(new[] { "\"AccessToken\":\"" }, System.StringSplitOptions.None)[1].Split('"')[0]);
            return await m_Http.SendAsync(request);
        }

        [Fact]
        public async Task TenantInfoOfAUserNamesTheSipRealm()
        {
            var info = await m_Http.GetAsync(Url("login/tenantinfo?organizationalAccount=admin"));

            Assert.Equal(HttpStatusCode.OK, info.StatusCode);
            Assert.Contains("\"TenantName\":\"localhost\"", await info.Content.ReadAsStringAsync());
        }

        [Fact]
        public void MailServerIsStoredAndTheWelcomeMailFindsItsTemplate()
        {
            MailServerConfiguration stored = AsAdmin("CAdminFacadeImpl", (IAdminFacade admin) =>
                admin.PutMailServerConfiguration(new MailServerConfiguration { MailMode = MailMode.SmtpServer, SmtpServer = "127.0.0.1", SmtpPort = 2525, SenderAddress = "pbx@example.com" }));

            Assert.Equal("127.0.0.1", stored.SmtpServer);
            Assert.Equal(2525, AsAdmin("CAdminFacadeImpl", (IAdminFacade admin) => admin.GetMailServerConfiguration()).SmtpPort);
            // The administrator has no mail address: the template is read, the user skipped.
            AsAdmin("CAdminFacadeImpl", (IAdminFacade admin) => { admin.SendWelcomeMail(new[] { 1 }); return 0; });
        }

        [Fact]
        public void DeskPhoneCreatedWithoutUserGoesToThePool()
        {
            var device = AsAdmin("CLorveniaFacadeImpl", (ILorveniaFacade lorvenia) =>
                lorvenia.CreateLorveniaDevice(new UserLorveniaDevice { DeviceType = LorveniaDeviceType.StandardLineProvisioning, MacAddress = "00:15:65:00:00:99", Pin = "4711" }));

            Assert.True(device.Unassigned);
            Assert.Equal("lorveniaPool", device.Name);
        }

        /// <summary>The endpoint is read with its import configuration and credentials (nested FirstOrDefault: OUTER APPLY).</summary>
        [Fact]
        public async Task IdentityFederationEndpointIsReadWithItsCredentials()
        {
            var put = await AsAdmin(HttpMethod.Put, "instance/identityfederation/endpoint",
                "{\"EndpointType\":4,\"ApplicationId\":\"app\",\"DomainId\":\"dom\",\"Enabled\":true,\"ServiceCredentials\":{\"Username\":\"svc@example.com\",\"Password\":\"pw\",\"CredentialType\":1}}");
            var get = await AsAdmin(HttpMethod.Get, "instance/identityfederation/endpoint?type=AzureEntraID");
            string body = await get.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            Assert.Equal(HttpStatusCode.OK, get.StatusCode);
            Assert.Contains("\"DomainId\":\"dom\"", body);
            Assert.Contains("\"Username\":\"svc@example.com\"", body);
        }
    }
}
