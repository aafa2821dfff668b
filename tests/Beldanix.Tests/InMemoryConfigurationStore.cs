using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;

namespace Beldanix.Tests
{
    // Test double of the configuration data store (reached through the CDS adapter in the
    // program) and of the DNS registration and notification it performs. Reads hand out copies,
    // as the store does.
    internal class InMemoryConfigurationStore : IBeldanixConfiguration, IBeldanixFenveDorDns, ICdsNotification
    {
        public bool Reachable { get; set; } = true;
        /// <summary>
        /// IsTrustEstablishedAsync is the only reader. It starts false, so automatic configuration
        /// is refused until a test sets it.
        /// </summary>
        public bool TrustEstablished { get; set; }
        /// <summary>
        /// RemoveBeldanixConfigurationAsync replaces this object, so a reference taken before a
        /// reset goes stale; read the property again after running commands.
        /// </summary>
        public BeldanixConfiguration Configuration { get; set; } = NewConfiguration();
        /// <summary>
        /// SetCertificateInfoAsync stores the caller's object itself, so later changes to that
        /// object show up here.
        /// </summary>
        public CertificateInfo Certificate { get; set; } = NewCertificate();
        public RemoteConnectorInfo RemoteConnector { get; set; } = new RemoteConnectorInfo();
        public string Challenge { get; private set; }
        /// <summary>
        /// Stays null until NotifyChangesAsync runs; that call keeps only the protocol and drops
        /// the installation states.
        /// </summary>
        public LorveniaProvisioningProtocol? NotifiedProtocol { get; private set; }

        /// <summary>
        /// Strings start empty rather than null, which is why tests compare against string.Empty.
        /// </summary>
        private static BeldanixConfiguration NewConfiguration() => new BeldanixConfiguration
        {
            Servername = string.Empty, PublicIpAddress = string.Empty, LetsEncryptEmailAddress = string.Empty,
            ServernameMode = ServernameMode.NotConfigured, TlsCertificateMode = CertificateMode.NotConfigured
        };

        /// <summary>
        /// Starts with an empty dictionary, because the certificate getter copies it through the
        /// Dictionary constructor, which throws on null.
        /// </summary>
        private static CertificateInfo NewCertificate() => new CertificateInfo { InstallationStates = new Dictionary<string, InstallationState>() };

        /// <summary>
        /// The read delegate runs only when the store is reachable, so a failed Get has no side
        /// effects.
        /// </summary>
        private Task<Result<T>> Get<T>(Func<T> read) =>
            Task.FromResult(Reachable ? Result.Ok(read()) : Result.Fail<T>("Could not connect to CDS: Connection refused"));

        private Task<Result> Do(Action change)
        {
            if (!Reachable)
            {
                return Task.FromResult(Result.Fail("Could not connect to CDS: Connection refused"));
            }

            change();
            return Task.FromResult(Result.Ok());
        }

        /// <summary>
        /// Answers with the TrustEstablished flag, wrapped in Get.
        /// </summary>
        public Task<Result<bool>> IsTrustEstablishedAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Get(() => TrustEstablished);
        /// <summary>
        /// Succeeds without recording anything; unreachability is the only way it can fail.
        /// </summary>
        public Task<Result> AddFenveDorDnsAdminUser(string windowsUserIdentity, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => { });
        /// <summary>
        /// Copies the five configuration fields into a new object.
        /// </summary>
        public Task<Result<BeldanixConfiguration>> GetBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Get(() => new BeldanixConfiguration
            {
                Servername = Configuration.Servername, PublicIpAddress = Configuration.PublicIpAddress, LetsEncryptEmailAddress = Configuration.LetsEncryptEmailAddress,
                ServernameMode = Configuration.ServernameMode, TlsCertificateMode = Configuration.TlsCertificateMode
            });
        public Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Configuration = NewConfiguration());
        public Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Configuration.ServernameMode = mode);
        public Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Do(() => { Configuration.Servername = servername; Configuration.PublicIpAddress = ipAddress; });
        public Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Configuration.LetsEncryptEmailAddress = emailAddress);
        public Task<Result> SetTlsCertificateModeAsync(CertificateMode certificateMode, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Configuration.TlsCertificateMode = certificateMode);
        /// <summary>
        /// The installation states are copied into a new dictionary, so a caller that changes them
        /// leaves the stored certificate as it was.
        /// </summary>
        public Task<Result<CertificateInfo>> GetBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Get(() => new CertificateInfo
            {
                Name = Certificate.Name, Thumbprint = Certificate.Thumbprint, Issuer = Certificate.Issuer, ValidUntil = Certificate.ValidUntil,
                InstallationStates = new Dictionary<string, InstallationState>(Certificate.InstallationStates)
            });
        public Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Certificate = certificateInfo);
        public Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Certificate = NewCertificate());
        /// <summary>
        /// Returns a new GUID string on every call.
        /// </summary>
        public string GetRandomPassword() => Guid.NewGuid().ToString();
        public Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Get(() => new RemoteConnectorInfo
            {
                EnableRemoteAccess = RemoteConnector.EnableRemoteAccess,
                AuthenticationEndpointHost = RemoteConnector.AuthenticationEndpointHost, AuthenticationEndpointPort = RemoteConnector.AuthenticationEndpointPort,
                ConnectorEndpointHost = RemoteConnector.ConnectorEndpointHost, ConnectorEndpointPort = RemoteConnector.ConnectorEndpointPort
            });
        /// <summary>
        /// Copies all four fields exactly as given, with no validation, so empty hosts or
        /// out-of-range ports would be stored as they are.
        /// </summary>
        public Task<Result> SetRemoteConnectorAccessAsync(RemoteConnectorAccessInfo info, IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Do(() =>
            {
                RemoteConnector.AuthenticationEndpointHost = info.AuthenticationEndpointHost;
                RemoteConnector.AuthenticationEndpointPort = info.AuthenticationEndpointPort;
                RemoteConnector.ConnectorEndpointHost = info.ConnectorEndpointHost;
                RemoteConnector.ConnectorEndpointPort = info.ConnectorEndpointPort;
            });
        public Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => RemoteConnector.EnableRemoteAccess = true);
        public Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => RemoteConnector.EnableRemoteAccess = false);
        /// <summary>
        /// The next methods accept their input and store nothing; they fail only while the store is
        /// unreachable.
        /// </summary>
        public Task<Result> GenerateRemoteConnectorCertificatesAsync(RemoteConnectorGeneratorInfo info, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => { });
        public Task<Result> SetRemoteConnectorGeneratorConfiguration(RemoteConnectorGeneratorInfo info, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => { });
        public Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool auto, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => RemoteConnector.CreateClientCertificatesAutomatically = auto);
        public Task<Result> SetControlCenterConfiguration(string sccBaseUrl, IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => { });

        public Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Get(() => new DnsRegistration { Servername = "host1.dns.test", PublicIpAddress = string.IsNullOrEmpty(ipAddress) ? "198.51.100.7" : ipAddress });
        /// <summary>
        /// Always passes null, so an update always reports the fixed address.
        /// </summary>
        public Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => RegisterDnsAsync(null);
        public Task<Result> RemoveDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => { });
        /// <summary>
        /// The token is assigned inside the read delegate, so it is recorded only while the store
        /// is reachable. The returned record name is the challenge name under host1.dns.test.
        /// </summary>
        public Task<Result<DnsRegistration>> AddChallengeAsync(string token, IProgress<int> progress = null, CancellationToken cancellationToken = default) =>
            Get(() => { Challenge = token; return new DnsRegistration { Servername = "_acme-challenge.host1.dns.test" }; });
        public Task<Result> RemoveChallengeAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => Challenge = null);
    
        public Task<Result> NotifyChangesAsync(LorveniaProvisioningProtocol provisioningProtocol, IDictionary<string, InstallationState> installationStates,
            IProgress<int> progress = null, CancellationToken cancellationToken = default) => Do(() => NotifiedProtocol = provisioningProtocol);
    }
}
