/*
 * Integration tests that start the configuration data store service in-process and call it the way
 * its clients do. Over HTTP they use the REST login and user routes with a bearer token. Over
 * net.tcp they use the WCF login and user facades, sending the token and client version in message
 * headers. RunningService is an xUnit class fixture, so every test of the class shares one service
 * and one database, and each test relies on the admin account with password admin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Web.Model;
using RenviLix.Transport.Users;
using RenviLix.WebServices.Interfaces;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.WCFUtils;
using Xunit;

namespace ConfigDataStoreService.Tests
{
    /// <summary>
    /// The service started in-process on free ports (SOAP over net.tcp, REST over HTTP) against a fresh SQLite database. The
    /// TLS certificates of the mail and sign-in stand-ins are trusted through a Mono certificate store of its own
    /// (XDG_CONFIG_HOME), made before anything reads the store: Mono keeps the first store it has read.
    /// </summary>
    public class RunningService : IDisposable
    {
        /// <summary>
        /// Created with the fixture; the constructor starts its services last, once the ports, the
        /// certificate store and the certificates are ready.
        /// </summary>
        private readonly ConfigDataStore m_Service = new ConfigDataStore();

        public RunningService()
        {
            // A new directory for each fixture holds the database, the PFX files and the Mono
            // certificate store.
            string directory = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // The scripts are taken from the test assembly's directory and get the working
            // directory as their argument. Each runs with XDG_CONFIG_HOME set to that directory's
            // config folder, so what it adds lands in the store this process will use.
            foreach (string script in new[] { "make-mail-cert.sh", "make-signin-cert.sh" })
            {
                var start = new ProcessStartInfo("sh", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script)}\" \"{directory}\"") { UseShellExecute = false };
                start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(directory, "config");
                // Waits for each script to exit, so the PFX files exist before they are loaded
                // below.
                using (var process = Process.Start(start))
                    process.WaitForExit();
            }
            // Set for this process after the scripts have run and before the certificates are
            // loaded or the services start.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(directory, "config"));
            MailCertificate = new X509Certificate2(Path.Combine(directory, "mail.pfx"), "standin");
            // Only the sign-in certificate is loaded with an exportable key.
            SignInCertificate = new X509Certificate2(Path.Combine(directory, "signin.pfx"), "standin", X509KeyStorageFlags.Exportable);
            // The SQLite database file is created in the temporary directory. Two more free ports
            // are taken besides the TCP and HTTP ports the tests connect to.
            m_Service.StartServices(new SDBConnection("Data Source=" + Path.Combine(directory, "config.db")), TcpPort, HttpPort, TestPorts.Free(), TestPorts.Free(), true);
        }

        /// <summary>
        /// Auto-property initializers run before the constructor body, so both ports are already
        /// chosen when StartServices uses them.
        /// </summary>
        public int TcpPort { get; } = TestPorts.Free();

        public int HttpPort { get; } = TestPorts.Free();

        public X509Certificate2 MailCertificate { get; }

        public X509Certificate2 SignInCertificate { get; }

        /// <summary>
        /// xUnit calls this once, after the last test of the class, which stops the shared service.
        /// </summary>
        public void Dispose()
        {
            m_Service.StopServices();
        }

    }

    public partial class ConfigDataStoreTests : IClassFixture<RunningService>, IClassFixture<PresenceDomain>
    {
        private readonly RunningService m_Service;
        private readonly PresenceDomain m_Presence;
        private readonly HttpClient m_Http = new HttpClient();

        public ConfigDataStoreTests(RunningService service, PresenceDomain presence)
        {
            m_Service = service;
            m_Presence = presence;
        }

        /// <summary>
        /// Every REST route is addressed under the client API base path on the loopback address.
        /// </summary>
        private string Url(string route) => $"http://127.0.0.1:{m_Service.HttpPort}/ippbx/client/v1.0/{route}";

        /// <summary>
        /// The endpoint path ends in the implementation name given by the caller. Callers cast the
        /// channel to IClientChannel so a using block closes it.
        /// </summary>
        private T Facade<T>(string service) =>
            new ChannelFactory<T>(Admin.Binding(), $"net.tcp://127.0.0.1:{m_Service.TcpPort}/ConfigDatastore/{service}").CreateChannel();

        /// <summary>
        /// The JSON is built by string concatenation, so a password containing a quote or backslash
        /// would produce an invalid body.
        /// </summary>
        private Task<HttpResponseMessage> Login(string password) =>
            m_Http.PostAsync(Url("login/acquiretoken"), new StringContent("{\"UserName\":\"admin\",\"Password\":\"" + password + "\"}", Encoding.UTF8, "application/json"));

        [Fact]
        public async Task LoginGivesATokenThatReadsTheUser()
        {
            var login = await Login("admin");
            string body = await login.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            // Takes the text between "AccessToken":" and the next quote; for a body
            // {"AccessToken":"abc",...} the token is abc. An IndexOutOfRangeException is thrown if
            // the key is missing.
            string token = body.Split(new[] { "\"AccessToken\":\"" }, StringSplitOptions.None)[1].Split('"')[0];

            // The admin account is expected to have user ID 1.
            var request = new HttpRequestMessage(HttpMethod.Get, Url("user/1"));
            request.Headers.Add("Authorization", "Bearer " + token);
            var user = await m_Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, user.StatusCode);
            Assert.Contains("\"Login\":\"admin\"", await user.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task WrongPasswordIsAnsweredWithTheFaultsStatus()
        {
            var login = await Login("wrong");
            // A wrong password must give 401, with the fault name InvalidCredentials in the body.
            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            Assert.Contains("InvalidCredentials", await login.Content.ReadAsStringAsync());
        }

        [Fact]
        public void AUserIsCreatedReadChangedAndDeletedThroughTheUserFacade()
        {
            // The login facade is used only to get a token; its channel is closed before the user
            // calls.
            var login = Facade<ILogin>("CLoginImpl");
            string token;
            using ((IClientChannel)login)
                token = login.AcquireToken(new Credentials { UserName = "admin", Password = "admin" }).AccessToken;
            var users = Facade<IUserEnum>("CUserEnumImpl");
            using ((IClientChannel)users)
            using (new OperationContextScope((IContextChannel)users))
            {
                // The caller's token and the admin client's version go with every call, as the admin client sends them.
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace, new SCustomHeaderData { AccessToken = token }));
                // The version sent is the last entry the service itself lists, read on the same
                // channel before the header is added.
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientVersion", "", users.GetSupportedClientVersions().Last()));
                var created = new TUserEnum
                {
                    UsersEntries = new[]
                    {
                        new TUserEnum.TUserEntry
                        {
                            // The ID is marked as null, and every nested list, including the lists
                            // of deleted entries, is an empty array.
                            m_UserID_Is_Null = true, m_Name = "Alice", m_LocationID = 1, m_ProfileID = 1, m_FeatureProfileID = 1, m_AdminProfileID = 2,
                            m_TMembershipEnum = new TMembershipEnum { MembershipEntries = new TMembershipEnum.TMembershipEntry[0], MembershipDeletedEntries = new TMembershipEnum.TMembershipEntry[0] },
                            m_TUserEmailAddressesEnum = new TUserEmailAddressesEnum { UserEmailAddressesEntries = new TUserEmailAddressesEnum.TUserEmailAddressesEntry[0], UserEmailAddressesDeletedEntries = new TUserEmailAddressesEnum.TUserEmailAddressesEntry[0] },
                            m_TInternalNumberEnum = new TInternalNumberEnum { InternalNumbersEntries = new TInternalNumberEnum.TInternalNumberEntry[0], InternalNumbersDeletedEntries = new TInternalNumberEnum.TInternalNumberEntry[0] }
                        }
                    },
                    UsersDeletedEntries = new TUserEnum.TUserEntry[0]
                };
                // Passed by reference, so the ID the service assigns comes back in the entry,
                // where the next line reads it.
                users.updateEnum(ref created);
                int id = created.UsersEntries[0].m_UserID;

                // Single throws unless the filter returns exactly one user.
                var entry = users.getEnumUserIDFilterEx(id, true).UsersEntries.Single();
                Assert.Equal("Alice", entry.m_Name);
                entry.m_Name = "Alice Smith";
                users.updateEntry(ref entry, true);
                Assert.Equal("Alice Smith", users.getEnumUserIDFilterEx(id, false).UsersEntries.Single().m_Name);

                users.deleteUserEntry(id);
                // After deletion, filtering by the same ID returns no entries.
                Assert.Empty(users.getEnumUserIDFilterEx(id, false).UsersEntries);
            }
        }
    }
}
