/*
 * Gives code access to the system-wide settings tables through an Entity Framework context on a
 * connection supplied by the caller. A static constructor turns off database initialization once
 * for the type. The instance constructor passes each entity loaded from the database to
 * DateTimeKindAttribute.Apply. OnModelCreating registers the mapping classes that build the model
 * the first time the context is used.
 */
using System.Data.Common;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Mapping;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.DataAnotations;

namespace IpPbx.Configuration.Controller
{
    /// <summary>
    /// Entity Framework context for system-wide settings: service settings, federation endpoints
    /// and identity import, credentials, e-mail addresses, BELDANIX configuration and certificates,
    /// mail servers and the global configuration.
    /// </summary>
    public class GlobalSettingsContext : DbContext
    {
        /// <summary>
        /// Runs once per type; with a null initializer Entity Framework never creates, checks or
        /// migrates the schema, so the database must already match the mappings.
        /// </summary>
        static GlobalSettingsContext()
        {
            Database.SetInitializer<GlobalSettingsContext>(null);
        }

        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes it; callers should not keep using the connection afterwards.
        /// </summary>
        public GlobalSettingsContext(DbConnection connection)
            : base(connection, true)
        {
            ( (System.Data.Entity.Infrastructure.IObjectContextAdapter) this ).ObjectContext.ObjectMaterialized +=
                ( sender, e ) => DateTimeKindAttribute.Apply( e.Entity );
        }

        public DbSet<ServiceSetting> ServiceSettings { get; set; }
        public DbSet<FederationEndpoint> FederationEndpoints { get; set; }
        public DbSet<Credentials> CredentialsList { get; set; }
        public DbSet<ServiceCredentialViewEntry> ServiceCredentialView { get; set; }

        public DbSet<FederationIdentityImportConfiguration> FederationIdentityImportConfigurations { get; set; }
        public DbSet<UserEmailAddress> UserEmailAddresses { get; set; }
        public DbSet<BeldanixConfiguration> BeldanixConfigurations { get; set; }
        public DbSet<BeldanixCertificate> BeldanixCertificateInfos { get; set; }
        public DbSet<MailServer> MailServers { get; set; }

        public DbSet<GlobalConfig> GlobalConfigs { get; set; }
        public DbSet<AudioCodesLivePlatform> AudioCodesLivePlatforms { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new ServiceSettingMap());
            modelBuilder.Configurations.Add(new FederationEndpointMap());
            modelBuilder.Configurations.Add(new CredentialsMap());
            modelBuilder.Configurations.Add(new MailServerMap());

            modelBuilder.Configurations.Add(new UserEmailAddressMap());
            modelBuilder.Configurations.Add(new FederationIdentityImportConfigurationMap());
            modelBuilder.Configurations.Add(new BeldanixConfigurationMap());
            modelBuilder.Configurations.Add(new BeldanixCertificateInfoMap());
            // This map has no matching DbSet property, so its entity is part of the model without
            // a set of its own on this context.
            modelBuilder.Configurations.Add(new BeldanixCertificateInstallationStateMap());

            modelBuilder.Configurations.Add(new GlobalConfigMap());
            modelBuilder.Configurations.Add(new ServiceCredentialViewMap());

            modelBuilder.Configurations.Add(new AudioCodesLivePlatformMap());
        }
    }
}
