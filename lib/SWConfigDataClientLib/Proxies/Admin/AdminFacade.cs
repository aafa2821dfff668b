/*
 * Wraps the admin facade channel in a WCF client whose members mostly forward one call unchanged:
 * admin users, certificate creation, the named BELDANIX configuration and certificate info, DNS
 * registrations and challenges, and the control center configuration. Name parameters default to
 * BeldanixConfiguration.DefaultName. All Set* helpers go through GetOrCreateBeldanixConfiguration,
 * so the first one on a server with nothing stored creates the configuration under the default
 * name.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;

namespace SWConfigDataClientLib.Proxies.Admin
{
    /// <summary>
    /// Proxy of the admin facade. The Set* members change one field of the stored BELDANIX
    /// configuration: they read it, change the field and store it again.
    /// </summary>
    public partial class AdminFacade : ClientBase<IAdminFacade>
    {
        /// <summary>
        /// Binding and address come from the caller, so no endpoint configuration is read.
        /// </summary>
        public AdminFacade(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public void Ping() => Channel.Ping();

        public void SendReloadNotifyToServices() => Channel.SendReloadNotifyToServices();

        /// <summary>
        /// The admin profile is chosen by its name; the server's int answer is passed back
        /// unchanged.
        /// </summary>
        public int AddAdminUser(string windowsIdentity, string adminProfileName) =>
            Channel.AddAdminUserWitProfileName(windowsIdentity, adminProfileName);

        /// <summary>
        /// The method returns void, so the caller gets nothing to await and it returns once the
        /// channel call returns.
        /// </summary>
        public void CreateRootAndServerCertificateAsync(string password, bool systemManagedCertificateSecurity) =>
            Channel.CreateRootAndServerCertificateAsync(password, systemManagedCertificateSecurity);

        /// <summary>
        /// Can return null when nothing is stored under the name, which
        /// GetOrCreateBeldanixConfiguration relies on.
        /// </summary>
        public BeldanixConfiguration GetBeldanixConfiguration(string name = BeldanixConfiguration.DefaultName) =>
            Channel.GetBeldanixConfiguration(name);

        public void PutBeldanixConfiguration(BeldanixConfiguration configuration) => Channel.PutBeldanixConfiguration(configuration);

        public void RemoveBeldanixConfiguration(string name = BeldanixConfiguration.DefaultName) => Channel.RemoveBeldanixConfiguration(name);

        public void SetBeldanixServerNameMode(BeldanixServerNameMode mode)
        {
            // The Set* helpers always act on the default-named configuration, never on another
            // name.
            var configuration = GetOrCreateBeldanixConfiguration();
            configuration.ServerNameMode = mode;
            PutBeldanixConfiguration(configuration);
        }

        public void SetBeldanixDnsInfo(string serverName, string publicIpAddress)
        {
            var configuration = GetOrCreateBeldanixConfiguration();
            configuration.ServerName = serverName;
            // Both values are changed before a single put, so they are stored together.
            configuration.PublicIpAddress = publicIpAddress;
            PutBeldanixConfiguration(configuration);
        }

        public void SetBeldanixLetsEncryptEmail(string emailAddress)
        {
            var configuration = GetOrCreateBeldanixConfiguration();
            configuration.LetsEncryptEmail = emailAddress;
            PutBeldanixConfiguration(configuration);
        }

        public void SetBeldanixTlsCertificateMode(BeldanixCertificateMode mode)
        {
            var configuration = GetOrCreateBeldanixConfiguration();
            configuration.TlsCertificateMode = mode;
            PutBeldanixConfiguration(configuration);
        }

        public BeldanixCertificateInfo GetBeldanixCertificateInfo(string name = BeldanixConfiguration.DefaultName) =>
            Channel.GetBeldanixCertificateInfo(name);

        public void PutBeldanixCertificateInfo(BeldanixCertificateInfo configuration) => Channel.PutBeldanixCertificateInfo(configuration);

        public void RemoveBeldanixCertificateInfo(string name = BeldanixConfiguration.DefaultName) => Channel.RemoveBeldanixCertificateInfo(name);

        /// <summary>
        /// Registrations are keyed by configuration name; push sends the IP address and returns the
        /// resulting registration.
        /// </summary>
        public DnsRegistration PushDnsRegistration(string configName, string ipAddress) => Channel.PushDnsRegistration(configName, ipAddress);

        public DnsRegistration GetDnsRegistration(string configName) => Channel.GetDnsRegistration(configName);

        public void RemoveDnsRegistration(string configName) => Channel.RemoveDnsRegistration(configName);

        /// <summary>
        /// The challenge token is pushed under the same configuration name and removed by name
        /// alone.
        /// </summary>
        public DnsRegistration PushDnsChallenge(string configName, string token) => Channel.PushDnsChallenge(configName, token);

        public void RemoveDnsChallenge(string configName) => Channel.RemoveDnsChallenge(configName);

        /// <summary>
        /// The read returns an Info type while the write takes ControlCenterConfiguration, so the
        /// two are not the same object.
        /// </summary>
        public ControlCenterConfigurationInfo GetControlCenterConfiguration() => Channel.GetControlCenterConfiguration();

        public void PutControlCenterConfiguration(ControlCenterConfiguration configuration) => Channel.PutControlCenterConfiguration(configuration);

        private BeldanixConfiguration GetOrCreateBeldanixConfiguration()
        {
            // A new configuration has only ConfigName set; the caller then sets one field, and the
            // rest are stored with their default values.
            return GetBeldanixConfiguration() ?? new BeldanixConfiguration { ConfigName = BeldanixConfiguration.DefaultName };
        }
    }
}
