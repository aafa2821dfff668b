/*
 * Tests drive the command-line engine end to end, built as the program builds it but with an
 * in-memory configuration store, a task scheduler mock and a certificate generator whose client
 * program does not exist. The engine's printed results and the logger's messages both go to one
 * StringWriter, so tests assert on exit codes, on what was stored and on that text. xUnit makes a
 * new instance for each test, so store and output start empty every time. Helpers build a
 * CA-signed server certificate, export it as a PFX, check the local machine store and clean it
 * after a reset. The last class checks that the real task scheduler adapter returns a failed
 * result when a group cannot be found.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Beldanix.Adapter.TaskScheduler;
using Beldanix.Adapter.WindowsApi;
using Beldanix.Cli;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Engine;
using Beldanix.Utility;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Serilog;
using VelbeNo.Certificate;
using Xunit;

namespace Beldanix.Tests
{
    public class CommandlineEngineTests
    {
        /// <summary>
        /// One store is handed to several commands as more than one dependency; tests steer
        /// outcomes through its Reachable and TrustEstablished flags and read back what the
        /// commands stored.
        /// </summary>
        private readonly InMemoryConfigurationStore store = new InMemoryConfigurationStore();
        /// <summary>
        /// Shared by the engine and the logger sink, so an assertion can find either a printed
        /// value or an error message.
        /// </summary>
        private readonly StringWriter output = new StringWriter();
        private readonly CommandlineEngine engine;

        public CommandlineEngineTests()
        {
            // Composed like the program, with the configuration store replaced.
            var logger = new LoggerConfiguration().WriteTo.Sink(new OutputSink(output)).CreateLogger();
            var windowsApi = new WindowsApi(logger, new AppSettingsCli());
            var provider = new CertificateProvisioningProvider(logger, windowsApi);
            // An empty reader gives the engine no console input to read.
            engine = new CommandlineEngine(logger, output, new StringReader(string.Empty),
                new BeldanixEngineGetConfigurationCommand(logger, store),
                new BeldanixEngineSetConfigurationCommand(logger, store, windowsApi),
                new BeldanixEngineTaskCommand(logger, new TaskSchedulerAdapterMock(logger), store),
                new BeldanixEngineFenveDorDnsCommand(store, store, logger),
                new BeldanixCertificateCommand(logger, store, windowsApi, provider,
                    new LetsEncryptCertificateGenerator(logger, "missing-client.exe", "Beldanix.Cli.exe"), store),
                new BeldanixEngineRemoteConnectorCommand(logger, store, windowsApi, provider), windowsApi);
        }

        [Fact]
        public async Task ShowConfiguration_PrintsTheStoredConfiguration_AndFailsWithoutStore()
        {
            store.Configuration.Servername = "pbx.example.test";
            // Exit code 0 means success and 1 failure in every command these tests call.
            Assert.Equal(0, await engine.CreateShowConfigurationCommand());
            Assert.Contains("pbx.example.test", output.ToString());

            // With the store unreachable, both show commands must return 1 instead of printing.
            store.Reachable = false;
            Assert.Equal(1, await engine.CreateShowConfigurationCommand());
            Assert.Equal(1, await engine.CreateShowCertificateCommand());
        }

        [Fact]
        public async Task ConfigureManual_InstallsThePfx_ShowCertificateShowsIt_ResetRemovesIt()
        {
            var pfx = Path.GetTempFileName();
            var certificate = CreateServerCertificate("pbx.example.test");
            // Written with ExportPfx, not X509Certificate2.Export, so that the private key
            // survives reading the file back.
            File.WriteAllBytes(pfx, ExportPfx(certificate, "secret"));
            try
            {
                var exitCode = (await engine.CreateConfigureManualCommand(new ConfigurationInfoManual
                {
                    Servername = "pbx.example.test", CertFile = pfx, Password = PasswordHelper.GetSecurePassword("secret")
                }));

                // Passing the output as the message shows the logged errors when the command
                // fails.
                Assert.True(exitCode == 0, output.ToString());
                Assert.Equal(ServernameMode.Manual, store.Configuration.ServernameMode);
                Assert.Equal(CertificateMode.Manual, store.Configuration.TlsCertificateMode);
                Assert.Equal(certificate.Thumbprint, store.Certificate.Thumbprint);
                Assert.Equal(InstallationState.NotInstalled, store.Certificate.InstallationStates["ConfigDataStore"]);
                Assert.Equal(LorveniaProvisioningProtocol.Http, store.NotifiedProtocol);
                Assert.True(IsInMachineStore(certificate.Thumbprint));

                Assert.Equal(0, await engine.CreateShowCertificateCommand());
                Assert.Contains(certificate.Thumbprint, output.ToString());

                // Reset must clear the thumbprint, return the name mode to NotConfigured and take
                // the certificate out of the machine store.
                Assert.Equal(0, await engine.CreateResetCommand(true));
                Assert.Null(store.Certificate.Thumbprint);
                Assert.Equal(ServernameMode.NotConfigured, store.Configuration.ServernameMode);
                Assert.False(IsInMachineStore(certificate.Thumbprint));
            }
            finally
            {
                File.Delete(pfx);
                // Reset leaves a certificate behind, so it is removed here even when an assertion
                // failed.
                RemoveSelfSignedCertificates();
            }
        }

        [Fact]
        public async Task ConfigureManual_RefusesABadHostName_AndAWrongPassword_BeforeStoringAnything()
        {
            // The name holds a space and "!", and the file "x.pfx" is never created; nothing may
            // be stored.
            Assert.Equal(1, await engine.CreateConfigureManualCommand(new ConfigurationInfoManual { Servername = "bad host!", CertFile = "x.pfx" }));
            Assert.Equal(ServernameMode.NotConfigured, store.Configuration.ServernameMode);

            var pfx = Path.GetTempFileName();
            // Exported with "secret" while the command is given "wrong", so opening the PFX must
            // fail.
            File.WriteAllBytes(pfx, CreateServerCertificate("pbx.example.test").Export(X509ContentType.Pfx, "secret"));
            try
            {
                var exitCode = await engine.CreateConfigureManualCommand(new ConfigurationInfoManual
                {
                    Servername = "pbx.example.test", CertFile = pfx, Password = PasswordHelper.GetSecurePassword("wrong")
                });
                Assert.Equal(1, exitCode);
                Assert.Null(store.Certificate.Thumbprint);
                // Checks that none of the configuration was written when the password was refused.
                Assert.Equal(string.Empty, store.Configuration.Servername);
                Assert.Equal(CertificateMode.NotConfigured, store.Configuration.TlsCertificateMode);
            }
            finally
            {
                File.Delete(pfx);
            }
        }

        [Fact]
        public async Task ConfigureAutomatic_NeedsAValidEmailAndOnlineLicensing_ThenRegistersTheName()
        {
            // The trailing dot makes the address invalid, so the command fails.
            var info = new ConfigurationInfoAutomatic { LetsEncryptEmailAddress = "admin@example.test." };
            Assert.Equal(1, await engine.CreateConfigureAutomaticCommand(info));

            info.LetsEncryptEmailAddress = "admin@example.test";
            // The address is valid now, but TrustEstablished is still unset, so the command fails
            // before configuring anything.
            Assert.Equal(1, await engine.CreateConfigureAutomaticCommand(info));
            Assert.Equal(ServernameMode.NotConfigured, store.Configuration.ServernameMode);

            // The name is registered and the e-mail stored; the Let's Encrypt client is missing here.
            store.TrustEstablished = true;
            // Still 1: the name and mode are stored first, then the missing client program makes
            // the certificate step fail.
            Assert.Equal(1, await engine.CreateConfigureAutomaticCommand(info));
            Assert.True(store.Configuration.LetsEncryptEmailAddress == "admin@example.test", output.ToString());
            // The registered name comes from the store, which also serves as the DNS registration
            // dependency.
            Assert.Equal("host1.dns.test", store.Configuration.Servername);
            Assert.Equal(CertificateMode.LetsEncrypt, store.Configuration.TlsCertificateMode);
            Assert.Equal("admin@example.test", store.Configuration.LetsEncryptEmailAddress);

            // Values with more names print, and name their tasks, by their first names.
            Assert.Contains("Installed scheduled task \"IpPbxLetsEncrypt\" for user \"IpPbxLetsEncrypt\"", output.ToString());
            Assert.Contains("Installed scheduled task \"IpPbxFenveDorDns\"", output.ToString());
            Assert.Equal(0, await engine.CreateShowConfigurationCommand());
            Assert.Contains("Server name mode:         Automatic", output.ToString());
            Assert.Contains("TLS certificate mode:     Automatic", output.ToString());
        }

        [Fact]
        public async Task ConfigureRemoteConnectorAccess_KeepsStoredValuesOfOmittedOptions_AndRefusesABadPort()
        {
            // Seeded so the test can see that options left out of the command keep these values.
            store.RemoteConnector = new RemoteConnectorInfo
            {
                AuthenticationEndpointHost = "auth.example.test", AuthenticationEndpointPort = 9101,
                ConnectorEndpointHost = "rc.example.test", ConnectorEndpointPort = 16203
            };

            // Through the program's parser, which gives the left-out hosts as "".
            Assert.Equal(0, new CommandlineParser(engine).Parse(new[] { "configure", "remoteconnector", "access", "-rp", "16300" }));
            // Only -rp was given: the port changed to 16300 while the empty host strings did not
            // overwrite the stored host.
            Assert.Equal("auth.example.test", store.RemoteConnector.AuthenticationEndpointHost);
            Assert.Equal(16300, store.RemoteConnector.ConnectorEndpointPort);

            // 70000 is above the largest TCP port, 65535, so the command fails and the stored 9101
            // is kept.
            Assert.Equal(1, await engine.CreateConfigureRemoteConnectorAccessCommand(new RemoteConnectorAccessInfo { AuthenticationEndpointPort = 70000 }));
            Assert.Equal(9101, store.RemoteConnector.AuthenticationEndpointPort);

            Assert.Equal(0, await engine.CreateConfigureRemoteConnectorEnableCommand());
            Assert.True(store.RemoteConnector.EnableRemoteAccess);
        }

        [Fact]
        public async Task DnsCommands_UpdateStoresTheRegisteredAddress_AndChallengesAreAddedAndRemoved()
        {
            // The update stores the address the DNS dependency reports as registered.
            Assert.Equal(0, await engine.CreateFenveDorDnsUpdateCommand());
            Assert.Equal("198.51.100.7", store.Configuration.PublicIpAddress);

            // The store holds one challenge token; removing it sets it back to null.
            Assert.Equal(0, await engine.CreateDnsChallengeAddCommand("token-1"));
            Assert.Equal("token-1", store.Challenge);
            Assert.Equal(0, await engine.CreateDnsChallengeRemoveCommand());
            Assert.Null(store.Challenge);
        }

        // Log lines (the errors the commands report) go to the output the test reads.
        private class OutputSink : Serilog.Core.ILogEventSink
        {
            private readonly TextWriter writer;

            public OutputSink(TextWriter writer) => this.writer = writer;

            /// <summary>
            /// Only the rendered message is written, with template values filled in and no level or
            /// timestamp.
            /// </summary>
            public void Emit(Serilog.Events.LogEvent logEvent) => writer.WriteLine(logEvent.RenderMessage());
        }

        /// <summary>
        /// A root authority with only a common name signs a server certificate; the host goes in as
        /// the first name and as the one entry of the name list.
        /// </summary>
        private static X509Certificate2 CreateServerCertificate(string host)
        {
            var authority = new X509CertGenerator();
            authority.SetDistinguishedNames("Test Authority", null, null, null, null, null);
            var generator = new X509CertGenerator();
            generator.SetDistinguishedNames(host, null, null, null, null, null, new List<string> { host });
            return generator.CreateServerCert(authority.CreateRootCert());
        }

        // Mono's own PFX export pads the key's integers (as for a private exponent shorter than the
        // modulus), and Mono then reads such a file without its key: the file is written as a
        // Windows or OpenSSL export would write it.
        private static byte[] ExportPfx(X509Certificate2 certificate, string password)
        {
            // A PKCS#12 store holding one key entry whose chain is just the server certificate.
            var store = new Pkcs12StoreBuilder().Build();
            var entry = new X509CertificateEntry(DotNetUtilities.FromX509Certificate(certificate));
            // Converts the certificate's RSA private key to a BouncyCastle key pair and stores
            // only its private half.
            store.SetKeyEntry("key", new AsymmetricKeyEntry(DotNetUtilities.GetKeyPair(certificate.GetRSAPrivateKey()).Private), new[] { entry });
            using (var stream = new MemoryStream())
            {
                // The random source supplies the salts for the password-based encryption of the
                // file.
                store.Save(stream, password.ToCharArray(), new SecureRandom());
                return stream.ToArray();
            }
        }

        private static bool IsInMachineStore(string thumbprint)
        {
            using (var machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                machineStore.Open(OpenFlags.ReadOnly);
                // validOnly is false, so a certificate under the untrusted test authority still
                // counts.
                return machineStore.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
        }

        private static void RemoveSelfSignedCertificates()
        {
            // Reset leaves the self-signed certificate of the services in the store.
            using (var machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                machineStore.Open(OpenFlags.ReadWrite);
                // Matches certificates whose subject and issuer are both the machine's DNS host
                // name, that is, self-signed ones for this machine.
                var subject = "CN=" + System.Net.Dns.GetHostEntry(Environment.MachineName).HostName;
                // The matches are copied to a list first because Remove changes the store being
                // enumerated.
                foreach (var certificate in machineStore.Certificates.Cast<X509Certificate2>()
                             .Where(c => c.Subject == subject && c.Issuer == subject).ToList())
                {
                    machineStore.Remove(certificate);
                }
            }
        }
    }

    public class TaskSchedulerAdapterTests
    {
        [Fact]
        public async Task AddUserToWindowsGroup_AGroupThatCantBeFound_ComesBackAsAFailedResult()
        {
            var logger = new LoggerConfiguration().CreateLogger();
            // The real adapter is used here, not the mock the engine tests use.
            IBeldanixTaskScheduler adapter = new TaskSchedulerAdapter(logger, new WindowsApi(logger, new AppSettingsCli()));

            // Mono has no WinNT directory provider, so no group can be found on this machine.
            var result = await adapter.AddUserToWindowsGroupAsync(WindowsGroupType.Administrators,
                new UserInfo { Username = "IpPbxLetsEncryptAcc", Path = "WinNT://localhost/IpPbxLetsEncryptAcc" });

            // The lookup failure must come back as a failed result rather than as an exception.
            Assert.True(result.IsFailed);
        }
    }
}
