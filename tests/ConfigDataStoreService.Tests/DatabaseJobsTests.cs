/*
 * Drives a running configuration service through two channels and checks what a freshly set-up
 * database answers. Facade calls go through Admin.Facade or Administrator.Facade with the
 * service's TCP port and a service name. HTTP calls go through m_Http to routes built by Url, and
 * each carries a bearer token that As acquires just before the request. CreateClientUser uses both
 * channels: it creates the user over the facade and sets its login, so As can log in with that
 * name afterwards. Besides the users they create, the tests rely on what the database starts with,
 * such as the administrator with login admin and password admin.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using RenviLix.Transport.PublicNumbers;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// Jobs that read the defaults a new database holds (tenant info, mail server, mail templates, the desk phone pool) or
    /// that need more of the database than plain SQL (EF's APPLY).
    /// </summary>
    public partial class ConfigDataStoreTests
    {
        /// <summary>
        /// Asks Admin.Token for an administrator token on every call and hands it, with the port
        /// and service name, to Admin.Facade, whose result is passed through; T is the facade
        /// interface the delegate receives.
        /// </summary>
        private TResult AsAdmin<T, TResult>(string service, System.Func<T, TResult> call) => Admin.Facade(m_Service.TcpPort, service, Admin.Token(m_Service.TcpPort), call);

        /// <summary>
        /// A null json sends the request without a body; any other string goes out as UTF-8
        /// application/json content.
        /// </summary>
        private Task<HttpResponseMessage> AsAdmin(HttpMethod method, string route, string json = null) =>
            As("admin", "admin", method, route, json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"));

        /// <summary>
        /// Every call logs in again: it posts the credentials to login/acquiretoken, cuts the token
        /// out of the raw response text and only then sends the actual request with it, so each
        /// call costs two round trips.
        /// </summary>
        private async Task<HttpResponseMessage> As(string login, string password, HttpMethod method, string route, HttpContent content = null)
        {
            // The login and password are pasted into the JSON unescaped, so they must not contain
            // quotes or backslashes.
            var credentials = new StringContent("{\"UserName\":\"" + login + "\",\"Password\":\"" + password + "\"}", Encoding.UTF8, "application/json");
            string body = await (await m_Http.PostAsync(Url("login/acquiretoken"), credentials)).Content.ReadAsStringAsync();
            var request = new HttpRequestMessage(method, Url(route)) { Content = content };
            // The token is whatever lies between "AccessToken":" and the next quote, e.g.
            // {"AccessToken":"abc",...} gives abc. If the login is refused and the body has no
            // such key, the index [1] throws IndexOutOfRangeException before the request is sent.
            request.Headers.Add("Authorization", "Bearer " + body.Split(new[] { "\"AccessToken\":\"" }, System.StringSplitOptions.None)[1].Split('"')[0]);
            return await m_Http.SendAsync(request);
        }

        /// <summary>A call on the user facade with the administrator's token and the admin client's version, as the admin client sends them.</summary>
        private TResult OnUserFacade<TResult>(System.Func<IUserEnum, TResult> call) => Administrator.Facade(m_Service.TcpPort, "CUserEnumImpl", call);

        /// <summary>A user of the client user profile with an internal number, a public number routed to it and a login (its name in lower case).</summary>
        private int CreateClientUser(string name, string number, string password)
        {
            // The user is built locally by Admin.NewUser and only becomes a stored user at the
            // CreateUsers call below.
            TUserEnum.TUserEntry user = Admin.NewUser(name, number);
            user.m_IpPbxLoginAllowed = true;
            // CreateUsers returns one id per entry passed; with a single entry, [0] is this user's
            // id.
            int id = Admin.CreateUsers(m_Service.TcpPort, Admin.Token(m_Service.TcpPort), user)[0];
            // The delegate returns 0 only because OnUserFacade needs a result; the login set here
            // is what As must be given later.
            OnUserFacade(users => { users.SetUserCredentials(id, name.ToLowerInvariant(), password, false); return 0; });
            // Reads the user back to find the id of its internal number; both Single calls throw
            // unless there is exactly one entry with exactly one internal number.
            int internalNumberID = OnUserFacade(users => users.getEnumUserIDFilterEx(id, true).UsersEntries.Single().m_TInternalNumberEnum.InternalNumbersEntries.Single().m_InternalNumberID);
            AsAdmin("CPublicNumberEnumImpl", (IPublicNumberEnum numbers) =>
            {
                // The number is the fixed prefix followed by the internal number, so "301" becomes
                // "+49231301", the form the delete test searches for. The id is flagged as null
                // and the entry passed by ref, so the id returned is what the call wrote back into
                // it.
                var entry = new TPublicNumberEnum.TPublicNumberEntry { m_PublicNumberID_Is_Null = true, m_InternalNumberID = internalNumberID, m_Number = "+49231" + number };
                numbers.addPublicNumberEntry(ref entry);
                return entry.m_PublicNumberID;
            });
            return id;
        }

        [Fact]
        public async Task TenantInfoOfAUserNamesTheSipRealm()
        {
            // Sent without a token: only the organizationalAccount query parameter says whose
            // tenant is asked for.
            var info = await m_Http.GetAsync(Url("login/tenantinfo?organizationalAccount=admin"));

            Assert.Equal(HttpStatusCode.OK, info.StatusCode);
            // Matched as raw text, so the check depends on the property name and on no spaces
            // around the colon in the serialized JSON.
            Assert.Contains("\"TenantName\":\"localhost\"", await info.Content.ReadAsStringAsync());
        }

        [Fact]
        public void MailServerIsStoredAndTheWelcomeMailFindsItsTemplate()
        {
            // PutMailServerConfiguration returns the configuration as stored, which is checked
            // directly and then read again in a separate call.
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
            // Created with a MAC address and PIN but no user.
            var device = AsAdmin("CLorveniaFacadeImpl", (ILorveniaFacade lorvenia) =>
                lorvenia.CreateLorveniaDevice(new UserLorveniaDevice { DeviceType = LorveniaDeviceType.StandardLineProvisioning, MacAddress = "00:15:65:00:00:99", Pin = "4711" }));

            // The device returned by the create call is checked, not one read again.
            Assert.True(device.Unassigned);
            Assert.Equal("lorveniaPool", device.Name);
        }

        /// <summary>The endpoint is read with its import configuration and credentials (nested FirstOrDefault: OUTER APPLY).</summary>
        [Fact]
        public async Task IdentityFederationEndpointIsReadWithItsCredentials()
        {
            // The PUT sends the endpoint type as a number and the GET asks for it by name; the
            // body asserts only pass if both address the same stored endpoint.
            var put = await AsAdmin(HttpMethod.Put, "instance/identityfederation/endpoint",
                "{\"EndpointType\":4,\"ApplicationId\":\"app\",\"DomainId\":\"dom\",\"Enabled\":true,\"ServiceCredentials\":{\"Username\":\"svc@example.com\",\"Password\":\"pw\",\"CredentialType\":1}}");
            // Read in a separate request, so the credentials asserted come from the stored
            // endpoint, not from the PUT's answer.
            var get = await AsAdmin(HttpMethod.Get, "instance/identityfederation/endpoint?type=AzureEntraID");
            string body = await get.Content.ReadAsStringAsync();

            // Statuses are asserted first so that a failed PUT or GET shows as such rather than as
            // a missing string in the body.
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            Assert.Equal(HttpStatusCode.OK, get.StatusCode);
            Assert.Contains("\"DomainId\":\"dom\"", body);
            Assert.Contains("\"Username\":\"svc@example.com\"", body);
        }
    
        [Fact]
        public async Task ClientUserReadsItsOwnProfileAndFilesAndNoOneElses()
        {
            // Creates a client user with internal number 301, whose login and password the
            // following requests use.
            int id = CreateClientUser("Dora", "301", "Dora-Pass-1");
            var own = await As("dora", "Dora-Pass-1", HttpMethod.Get, $"user/{id}");
            // Id 1 is another user, the one the welcome-mail test treats as the administrator;
            // reading it must be refused.
            var other = await As("dora", "Dora-Pass-1", HttpMethod.Get, "user/1");
            // Uploading takes two steps: the raw bytes go to files/data, and the answer is an
            // upload id as a JSON string, hence the quotes trimmed.
            string upload = await (await As("dora", "Dora-Pass-1", HttpMethod.Post, "files/data?category=Recording", new ByteArrayContent(Encoding.UTF8.GetBytes("memo")))).Content.ReadAsStringAsync();
            // The upload id is then attached to file metadata, and the answer is the new file's
            // id, again quoted.
            var added = await As("dora", "Dora-Pass-1", HttpMethod.Post, "files/?fileUploadId=" + upload.Trim('"'), new StringContent("{\"Name\":\"memo.txt\",\"Scope\":1,\"Category\":19}", Encoding.UTF8, "application/json"));
            var file = await As("dora", "Dora-Pass-1", HttpMethod.Get, "files/" + (await added.Content.ReadAsStringAsync()).Trim('"'));

            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            Assert.Contains("\"Name\":\"Dora\"", await own.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);
            // The file read back must hold exactly the bytes uploaded.
            Assert.Equal("memo", await file.Content.ReadAsStringAsync());
        }
    
        [Fact]
        public async Task DeletedUserTakesItsNumbersAndLoginAlongAndAnUnknownOneIsAMissingRecord()
        {
            int id = CreateClientUser("Emil", "401", "Emil-Pass-1");

            // Deletes the user over the facade; its login, public number and internal number are
            // then checked to be gone.
            OnUserFacade(users => { users.deleteUserEntry(id); return 0; });
            var login = await m_Http.PostAsync(Url("login/acquiretoken"), new StringContent("{\"UserName\":\"emil\",\"Password\":\"Emil-Pass-1\"}", Encoding.UTF8, "application/json"));
            // Deleting the same id a second time must throw a FaultException whose detail message
            // is asserted below.
            var unknown = Assert.Throws<FaultException<TException>>(() => OnUserFacade(users => { users.deleteUserEntry(id); return 0; }));

            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            // Both number lookups pass an empty ordering and must return no entries.
            Assert.Empty(AsAdmin("CPublicNumberEnumImpl", (IPublicNumberEnum numbers) => numbers.getEnumByNumber("+49231401", new RenviLix.Transport.TOrderBy[0]).PublicNumbersEntries));
            Assert.Empty(AsAdmin("CInternalNumberEnumImpl", (IInternalNumberEnum numbers) => numbers.getEnumByNumber("401", new RenviLix.Transport.TOrderBy[0]).InternalNumbersEntries));
            Assert.Equal("User Not Found", unknown.Detail.Message);
        }
    
        [Fact]
        public async Task ClientUserChangesItsForwarding()
        {
            int id = CreateClientUser("Fritz", "501", "Fritz-Pass-1");
            // Only the unconditional forwarding is switched on with a number; busy and no-reply
            // are sent with state 0.
            var put = await As("fritz", "Fritz-Pass-1", HttpMethod.Put, $"user/{id}/forwardingconfiguration",
                new StringContent("{\"Unconditional\":{\"Number\":\"0123\",\"State\":1,\"Timeout\":0},\"Busy\":{\"State\":0},\"NoReply\":{\"State\":0}}", Encoding.UTF8, "application/json"));
            var get = await As("fritz", "Fritz-Pass-1", HttpMethod.Get, $"user/{id}/forwardingconfiguration");

            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
            // The JSON read back must hold the number and state as sent, matched as raw text in
            // this property order.
            Assert.Contains("\"Unconditional\":{\"Number\":\"0123\",\"State\":1", await get.Content.ReadAsStringAsync());
        }

        /// <summary>Without a password certificate the user's two-factor key can't be stored encrypted: the code's own error.</summary>
        [Fact]
        public async Task FirstFactorLoginWithoutPasswordCertificateAnswersThatItCantEncrypt()
        {
            // Only the response body is checked, whatever the status code.
            var login = await m_Http.PostAsync(Url("login/acquirefirstfactortoken"), new StringContent("{\"UserName\":\"admin\",\"Password\":\"admin\"}", Encoding.UTF8, "application/json"));

            Assert.Contains("No certificate to encrypt for", await login.Content.ReadAsStringAsync());
        }
    
        [Fact]
        public async Task SystemHealthReadsTheSchemaVersionThroughTheSelectedDatabase()
        {
            var health = await AsAdmin(HttpMethod.Get, "login/systemhealth");

            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            // Matched as raw text in the body of a request made with the admin login.
            Assert.Contains("\"ActualSchemaVersion\":\"1.0.0.0\"", await health.Content.ReadAsStringAsync());
        }
    }
}
