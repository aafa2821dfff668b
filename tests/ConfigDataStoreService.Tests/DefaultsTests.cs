using System.Net;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;
using RenviLix.WebServices.Interfaces;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>Jobs that read the defaults a new database holds: tenant info, mail server, mail templates, the desk phone pool.</summary>
    public partial class ConfigDataStoreTests
    {
        private TResult AsAdmin<T, TResult>(string service, System.Func<T, TResult> call)
        {
            string token = YealinkPhone.Facade(m_Service.TcpPort, "CLoginImpl", null, (ILogin login) => login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken);
            return YealinkPhone.Facade(m_Service.TcpPort, service, token, call);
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
    }
}
