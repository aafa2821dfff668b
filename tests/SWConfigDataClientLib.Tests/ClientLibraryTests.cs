/*
 * Runs the configuration data store in-process and drives it the way its callers do: through the
 * client library over net.tcp, through the command line program in an AppDomain of its own,
 * through raw WCF channels, and through the REST client API over HTTP. One RunningStore serves
 * every test of the class, so a user one test creates stays in the database for the others. The
 * call test chains these paths: it makes a user through the library, adds two calls through the
 * server facade with an administrator token, and then lets the new user list, mark and delete them
 * over HTTP.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ConfigDataStoreService;
using DirectoryHelper.ImportManager;
using IpPbx.Configuration.Model.Info;
using RenviLix.WebServices.Interfaces;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.WCFUtils;
using Xunit;

namespace SWConfigDataClientLib.Tests
{
    /// <summary>The configuration data store started in-process on free ports against a fresh SQLite database.</summary>
    public sealed class RunningStore : IDisposable
    {
        private readonly ConfigDataStore service = new ConfigDataStore();

        public RunningStore()
        {
            // Each store gets a new directory under the temp path, so its database file starts
            // empty.
            string directory = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // TcpPort and HttpPort get their values from their initializers before this
            // constructor body runs, so they already hold their ports here; the two other ports
            // are drawn fresh and not kept.
            service.StartServices(new SDBConnection("Data Source=" + Path.Combine(directory, "config.db")), TcpPort, HttpPort, TestPorts.Free(), TestPorts.Free(), true);
        }

        public int TcpPort { get; } = TestPorts.Free();

        public int HttpPort { get; } = TestPorts.Free();

        public void Dispose()
        {
            service.StopServices();
        }

    }

    /// <summary>The callers of the client library against the running store: the connectivity setup command line (007 through 015) and the user import (019).</summary>
    public class ClientLibraryTests : IClassFixture<RunningStore>
    {
        private readonly RunningStore store;

        public ClientLibraryTests(RunningStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Each call builds a new LibManager for the store's TCP port with username and password
        /// sign-in; the defaults are the administrator account that the fresh store accepts.
        /// </summary>
        private LibManager Client(string user = "admin", string password = "admin") => new LibManager
        {
            WSBaseUrl = "127.0.0.1", TcpPort = store.TcpPort, AuthenticationMode = SProxyObject.AuthenticationMode.UsernamePassword, Username = user, Password = password
        };

        [Fact]
        public void CommandLineShowsTheStoredConfiguration()
        {
            using (LibManager client = Client())
            {
                // The setting is written through the library first, so the program run below can
                // show it only by reading it back from the store.
                client.GetAdminFacade().SetBeldanixDnsInfo("pbx.example.test", "203.0.113.7");
            }
            // The program reads the store's address and account from its settings: it runs in a domain of its own.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, $"<configuration><appSettings><add key='ConfigDataStoreHost' value='127.0.0.1' /><add key='ConfigDataStoreTcpPort' value='{store.TcpPort}' />"
                + "<add key='ConfigDataStoreUserName' value='admin' /><add key='ConfigDataStorePassword' value='admin' /></appSettings></configuration>");
            // The new domain shares this domain's base directory, so it loads the same assemblies,
            // but it reads the temporary file as its configuration.
            AppDomain domain = AppDomain.CreateDomain("cli", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // CommandLine derives from MarshalByRefObject, so this returns a proxy and Run
                // executes inside the new domain, under that domain's configuration.
                var cli = (CommandLine)domain.CreateInstanceAndUnwrap(typeof(CommandLine).Assembly.FullName, typeof(CommandLine).FullName);
                string output = cli.Run("show", "configuration");
                // Run puts the exit code on the first line, so the output must begin with exit
                // code 0.
                Assert.StartsWith("0", output);
                // The labels are padded to one column width, and the expected text keeps that
                // padding.
                Assert.Contains("Server name:              pbx.example.test", output);
                Assert.Contains("Public IP address:        203.0.113.7", output);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        [Fact]
        public void ImportCreatesTheUserWithItsLoginAndNumbers()
        {
            using (LibManager client = Client())
            {
                // Users are added to the template first and written only when Import runs; the
                // progress callback ignores every report.
                var import = new UserImportManager(client);
                import.UserDefaultValues.importPublic = true;
                import.UserExcelImportTemplate.AddUser("Carol Import", "carol", "Secret#2024c", "+49231555", "555", null, null, null, null,
                    "carol@example.test", null, null, null, null, null, null, null, null, null, null, null, null, null);
                import.UserExcelImportTemplate.Import((done, name) => { });

                Assert.Empty(import.FailedUsers);
                // The enumeration is filtered to the imported name, so Single also shows that the
                // import made exactly one such user.
                var users = client.GetUserEnum();
                users.FillByNameFilter("Carol Import");
                Assert.Equal("carol@example.test", Assert.Single(users.PrimaryCollection).EMailAddr);
                users.Close();
            }
            // Signing in with the login and password given to the import, then pinging, shows the
            // credentials were stored with the user.
            using (LibManager carol = Client("carol", "Secret#2024c"))
            {
                carol.GetAdminFacade().Ping();
            }
        }

        [Fact]
        public async Task CallsTheServerAddsForANewUserAreListedMarkedViewedAndDeleted()
        {
            // On a thread of its own: under Mono, the client library's channel factories leave a transaction scope of their
            // own as the thread's ambient one, completed once they close, and the next factory opened on that thread fails.
            int id = await Task.Factory.StartNew(() =>
            {
                using (LibManager client = Client())
                {
                    // The administrator profile: the REST call list asks for the client role, which the user profile lacks here.
                    var users = client.GetUserEnum();
                    users.PrimaryCollection.Add(new UserEntry { Name = "Dave Journal", LocationID = 1, ProfileID = 1, FeatureProfileID = 1, AdminProfileID = 1, IpPbxLoginAllowed = true });
                    // Update assigns the new UserID, which SetUserCredentials and the return value
                    // then read from the same row.
                    users.Update();
                    users.SetUserCredentials(users.PrimaryCollection[0].UserID, "dave", "Secret#2024d", false);
                    users.Close();
                    return users.PrimaryCollection[0].UserID;
                }
            }, TaskCreationOptions.LongRunning);
            // Without transaction flow, for the same reason (as WCFCDSFacadeClient notes).
            BindingElementCollection elements = new NetTcpBinding(SecurityMode.None).CreateBindingElements();
            // The binding is a plain NetTcpBinding with no security and without this element; the
            // login channel and the server facade channel both use it.
            elements.Remove<TransactionFlowBindingElement>();
            var binding = new CustomBinding(elements);
            var login = new ChannelFactory<ILogin>(binding, $"net.tcp://127.0.0.1:{store.TcpPort}/ConfigDatastore/CLoginImpl").CreateChannel();
            // This is the administrator's token; it travels as a custom SOAP header, not as a
            // binding credential.
            string token = login.AcquireToken(new IpPbx.Web.Model.Credentials { UserName = "admin", Password = "admin" }).AccessToken;
            var pbx = new ChannelFactory<IIppbxServerFacade>(binding, $"net.tcp://127.0.0.1:{store.TcpPort}/ConfigDatastore/CIppbxServerFacadeImpl").CreateChannel();
            // The header added below goes out with every call on this channel while the scope is
            // open, so both AddUserPhoneCall calls carry it.
            using (new OperationContextScope((IContextChannel)pbx))
            {
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(SCustomHeader.HeaderName, SCustomHeader.HeaderNamespace, new SCustomHeaderData { AccessToken = token }));
                var caller = new CallParty { Name = "Erin", Number = "0231555001" };
                var dave = new CallParty { Name = "Dave Journal", Number = "201" };
                DateTime now = DateTime.UtcNow;
                // The two calls differ in state, in the party passed after the called one (none
                // for the missed call) and in their times; both are stored for the user id
                // returned above.
                Assert.True(pbx.AddUserPhoneCall(5001, id, caller, SPCState.Missed, now.AddMinutes(-30), dave, null, now, now.AddMinutes(-29)));
                Assert.True(pbx.AddUserPhoneCall(5002, id, caller, SPCState.Success, now.AddMinutes(-20), dave, dave, now.AddMinutes(-20), now.AddMinutes(-15)));
            }

            var http = new HttpClient();
            string user = $"http://127.0.0.1:{store.HttpPort}/ippbx/client/v1.0/user/{id}/calls";
            var signIn = await http.PostAsync($"http://127.0.0.1:{store.HttpPort}/ippbx/client/v1.0/login/acquiretoken",
                new StringContent("{\"UserName\":\"dave\",\"Password\":\"Secret#2024d\"}", Encoding.UTF8, "application/json"));
            // The regex takes the AccessToken value from the JSON answer; if nothing matches, the
            // group value is empty and the header carries an empty token.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Regex.Match(await signIn.Content.ReadAsStringAsync(), "\"AccessToken\":\"([^\"]+)").Groups[1].Value);
            // Calls polls the user's call list until the predicate holds: at most 50 fetches with
            // 200 ms before each, about ten seconds in all. It returns the last answer either way,
            // so a timeout shows up as a failed assertion.
            async Task<string> Calls(Func<string, bool> until)
            {
                string calls = "";
                // calls starts empty and is checked before the first fetch, so a predicate that is
                // true of an empty string returns at once without asking the server.
                for (int i = 0; i < 50 && !until(calls); i++)
                {
                    await Task.Delay(200);
                    calls = await http.GetStringAsync(user);
                }
                return calls;
            }
            // The states UserService gives the stored Missed and Success.
            string listed = await Calls(c => c.Contains("\"CallId\":5002"));
            // [^}] keeps the match inside one JSON object, so the state found belongs to the call
            // with that id; the doubled braces in the interpolated string stand for one brace.
            Assert.Matches($"\"CallId\":5001,[^}}]*\"State\":{(int)CallState.Voicemailed}", listed);
            Assert.Matches($"\"CallId\":5002,[^}}]*\"State\":{(int)CallState.Connected}", listed);

            Assert.True((await http.PutAsync(user + "/5001/viewed", new StringContent("true", Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            Assert.True((await http.DeleteAsync(user + "/5002")).IsSuccessStatusCode);
            // Length > 0 is needed because the empty starting value already lacks 5002 and would
            // end the poll before any fetch.
            listed = await Calls(c => c.Length > 0 && !c.Contains("\"CallId\":5002"));
            Assert.DoesNotContain("\"CallId\":5002", listed);
            Assert.Matches("\"CallId\":5001,[^}]*\"ViewedBy\":\"unknown\"", listed);
        }

        [Fact]
        public void AnUnknownAccountIsRefused()
        {
            using (LibManager client = Client("nobody", "secret"))
            {
                Assert.Throws<SecurityAccessDeniedException>(() => client.GetAdminFacade().Ping());
            }
        }
    }

    /// <summary>Runs the command line program, its console written to a string (exit code first).</summary>
    public class CommandLine : MarshalByRefObject
    {
        /// <summary>
        /// Console output of the domain this runs in (the new one, when called through the proxy)
        /// goes to the string writer. ExecuteAssembly runs the program's entry point there with
        /// args and returns its exit code.
        /// </summary>
        public string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            int exitCode = AppDomain.CurrentDomain.ExecuteAssembly(typeof(Beldanix.Cli.CommandlineEngine).Assembly.Location, args);
            return exitCode + Environment.NewLine + output;
        }
    }
}
