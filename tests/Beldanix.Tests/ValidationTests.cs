/*
 * Unit tests of the host, e-mail and remote connector checks, and of the validation command run
 * against the in-memory store. The validation command reads the configuration through the
 * get-configuration command over that store. Judging by the tests, InitData must run before
 * configuration or FQDN validation and records the values it reads. ValidateBeldanixConfig then
 * compares the store's current values with those recorded ones. ValidateRemoteConnectorConfig
 * works without InitData.
 */
using System.Threading.Tasks;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Engine;
using Beldanix.Utility;
using FluentResults;
using Serilog;
using Xunit;

namespace Beldanix.Tests
{
    public class ValidationHelperTests
    {
        [Theory]
        [InlineData("pbx.example.test", true)]
        [InlineData("192.0.2.10", true)]
        [InlineData("bad host!", false)]
        [InlineData("::1", false)]
        public void IsValidHost_AcceptsDnsNamesAndIpV4Only(string host, bool valid)
        {
            Assert.Equal(valid, ValidationHelper.IsValidHost(host));
        }

        [Theory]
        [InlineData("admin@example.test", true)]
        [InlineData(" admin@example.test ", true)]
        [InlineData("admin@example.test.", false)]
        [InlineData("Admin <admin@example.test>", false)]
        [InlineData("no-at-sign", false)]
        [InlineData("", false)]
        public void IsValidEmailAddress_AcceptsPlainAddressesOnly(string address, bool valid)
        {
            Assert.Equal(valid, ValidationHelper.IsValidEmailAddress(address));
        }

        [Fact]
        public async Task IsValidRemoteConnectorConfig_NeedsValidHostsAndPortsFrom1To65535()
        {
            var info = new RemoteConnectorAccessInfo
            {
                AuthenticationEndpointHost = "auth.example.test", AuthenticationEndpointPort = 1,
                ConnectorEndpointHost = "192.0.2.1", ConnectorEndpointPort = 65535
            };
            // Ports 1 and 65535 are the accepted bounds; 0 and 65536 just outside them must fail.
            Assert.True(ValidationHelper.IsValidRemoteConnectorConfig(info));

            info.ConnectorEndpointPort = 0;
            Assert.False(ValidationHelper.IsValidRemoteConnectorConfig(info));
            info.ConnectorEndpointPort = 65536;
            Assert.False(ValidationHelper.IsValidRemoteConnectorConfig(info));
            info.ConnectorEndpointPort = 16203;
            // A null host fails even though both ports are in range.
            info.AuthenticationEndpointHost = null;
            Assert.False(ValidationHelper.IsValidRemoteConnectorConfig(info));
        }
    }

    public class BeldanixEngineValidationCommandTests
    {
        private readonly InMemoryConfigurationStore store = new InMemoryConfigurationStore();
        private readonly IBeldanixEngineValidationCommand command;

        public BeldanixEngineValidationCommandTests()
        {
            // The logger has no sinks, so every message is discarded.
            var logger = new LoggerConfiguration().CreateLogger();
            command = new BeldanixEngineValidationCommand(logger, new BeldanixEngineGetConfigurationCommand(logger, store), new BeldanixValidation(logger));
            // The starting case is valid: a manual name and manual certificate, a thumbprint
            // present, and an authentication host equal to the server name.
            store.Configuration.Servername = "pbx.example.test";
            store.Configuration.ServernameMode = ServernameMode.Manual;
            store.Configuration.TlsCertificateMode = CertificateMode.Manual;
            store.Certificate.Thumbprint = "AA11";
            store.RemoteConnector.AuthenticationEndpointHost = "pbx.example.test";
        }

        /// <summary>
        /// Returns the code of the first BeldanixError among the result's errors, or null when
        /// there is none, as on success.
        /// </summary>
        private static ErrorCode? Code(Result result) => (result.Errors.Find(e => e is BeldanixError) as BeldanixError)?.ErrorCode;

        [Fact]
        public async Task ValidateBeldanixConfig_NeedsInitData_AndAFailingStoreFailsIt()
        {
            // Validating before InitData fails with the not-initialized code instead of reading
            // the store.
            Assert.Equal(ErrorCode.ValidationCommandDataNotInitialized, Code((await command.ValidateBeldanixConfig())));

            store.Reachable = false;
            Assert.True((await command.InitData()).IsFailed);
        }

        [Fact]
        public async Task ValidateBeldanixConfig_AChangeMustBeCompleted_ANewNameNeedsANewCertificate()
        {
            await command.InitData();
            Assert.True((await command.ValidateBeldanixConfig()).IsSuccess);

            // The mode is changed after InitData, so validation reports an unfinished change until
            // SetConfigurationCompleted(true) is called.
            store.Configuration.TlsCertificateMode = CertificateMode.LetsEncrypt;
            Assert.Equal(ErrorCode.ValidationCommandConfigurationNotCompleted, Code((await command.ValidateBeldanixConfig())));
            command.SetConfigurationCompleted(true);
            Assert.True((await command.ValidateBeldanixConfig()).IsSuccess);

            store.Configuration.Servername = "other.example.test";
            Assert.Equal(ErrorCode.ValidationCommandFqdnChanged, Code((await command.ValidateBeldanixConfig())));

            // Both the name and the thumbprint now differ, and the missing certificate is the
            // error that gets reported.
            store.Certificate.Thumbprint = null;
            Assert.Equal(ErrorCode.ValidationCommandCertificateNotInstalled, Code((await command.ValidateBeldanixConfig())));
        }

        [Fact]
        public async Task ValidateRemoteConnectorConfig_TheAuthenticationHostMustBeTheCertificateName()
        {
            Assert.True((await command.ValidateRemoteConnectorConfig()).IsSuccess);

            store.RemoteConnector.AuthenticationEndpointHost = "other.example.test";
            // The same mismatch gives ConfigureRcLater while remote access is off and ConfigureRc
            // once it is on.
            Assert.Equal(ErrorCode.ValidationCommandConfigureRcLater, Code((await command.ValidateRemoteConnectorConfig())));
            store.RemoteConnector.EnableRemoteAccess = true;
            Assert.Equal(ErrorCode.ValidationCommandConfigureRc, Code((await command.ValidateRemoteConnectorConfig())));

            // A self-signed server certificate takes any valid host.
            store.Configuration.TlsCertificateMode = CertificateMode.SelfSigned;
            Assert.True((await command.ValidateRemoteConnectorConfig()).IsSuccess);
        }

        [Fact]
        public async Task PreValidateFqdn_WarnsWhenAStoredCertificateIsForAnotherName_IsValidModeRefusesTransitional()
        {
            // Before InitData there is nothing to compare with, so the FQDN check fails with its
            // own not-initialized code.
            Assert.Equal(ErrorCode.FqdnValidationDataNotInitialized, Code(command.PreValidateFqdn("pbx.example.test")));
            await command.InitData();
            // Differs from the stored name only in letter case and is accepted.
            Assert.True(command.PreValidateFqdn("PBX.example.test").IsSuccess);
            Assert.Equal(ErrorCode.FqdnValidationFqdnChanged, Code(command.PreValidateFqdn("other.example.test")));

            // Manual mode counts as valid; Transitional does not.
            Assert.True((await command.IsValidMode()).Value);
            store.Configuration.TlsCertificateMode = CertificateMode.Transitional;
            Assert.False((await command.IsValidMode()).Value);
        }
    }
}
