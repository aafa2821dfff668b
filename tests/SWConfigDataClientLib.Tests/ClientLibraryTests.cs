using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Security;
using ConfigDataStoreService;
using DirectoryHelper.ImportManager;
using SWConfigDataClientLib;
using SWConfigDataSharedLib.Config;
using Xunit;

namespace SWConfigDataClientLib.Tests
{
    /// <summary>The configuration data store started in-process on free ports against a fresh SQLite database.</summary>
    public sealed class RunningStore : IDisposable
    {
        private readonly ConfigDataStore service = new ConfigDataStore();

        public RunningStore()
        {
            string directory = Path.Combine(Path.GetTempPath(), "cds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            service.StartServices(new SDBConnection("Data Source=" + Path.Combine(directory, "config.db")), TcpPort, FreePort(), FreePort(), FreePort(), true);
        }

        public int TcpPort { get; } = FreePort();

        public void Dispose()
        {
            service.StopServices();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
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

        private LibManager Client(string user = "admin", string password = "admin") => new LibManager
        {
            WSBaseUrl = "127.0.0.1", TcpPort = store.TcpPort, AuthenticationMode = SProxyObject.AuthenticationMode.UsernamePassword, Username = user, Password = password
        };

        [Fact]
        public void CommandLineShowsTheStoredConfiguration()
        {
            using (LibManager client = Client())
            {
                client.GetAdminFacade().SetBeldanixDnsInfo("pbx.example.test", "203.0.113.7");
            }
            // The program reads the store's address and account from its settings: it runs in a domain of its own.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, $"<configuration><appSettings><add key='ConfigDataStoreHost' value='127.0.0.1' /><add key='ConfigDataStoreTcpPort' value='{store.TcpPort}' />"
                + "<add key='ConfigDataStoreUserName' value='admin' /><add key='ConfigDataStorePassword' value='admin' /></appSettings></configuration>");
            AppDomain domain = AppDomain.CreateDomain("cli", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                var cli = (CommandLine)domain.CreateInstanceAndUnwrap(typeof(CommandLine).Assembly.FullName, typeof(CommandLine).FullName);
                string output = cli.Run("show", "configuration");
                Assert.StartsWith("0", output);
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
                var import = new UserImportManager(client);
                import.UserDefaultValues.importPublic = true;
                import.UserExcelImportTemplate.AddUser("Carol Import", "carol", "Secret#2024c", "+49231555", "555", null, null, null, null,
                    "carol@example.test", null, null, null, null, null, null, null, null, null, null, null, null, null);
                import.UserExcelImportTemplate.Import((done, name) => { });

                Assert.Empty(import.FailedUsers);
                var users = client.GetUserEnum();
                users.FillByNameFilter("Carol Import");
                Assert.Equal("carol@example.test", Assert.Single(users.PrimaryCollection).EMailAddr);
                users.Close();
            }
            using (LibManager carol = Client("carol", "Secret#2024c"))
            {
                carol.GetAdminFacade().Ping();
            }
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
        public string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            int exitCode = AppDomain.CurrentDomain.ExecuteAssembly(typeof(Beldanix.Cli.CommandlineEngine).Assembly.Location, args);
            return exitCode + Environment.NewLine + output;
        }
    }
}
