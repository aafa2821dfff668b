using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// Maps the single remote connector configuration row; its four endpoints are rows of
    /// EndPoint referenced by id.
    /// </summary>
    public class RemoteConnectorConfigMap : EntityTypeConfiguration<RemoteConnectorConfig>
    {
        public RemoteConnectorConfigMap()
        {
            HasKey(t => t.Id);
            Property(t => t.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            Property(t => t.RootCertificateThumbprint).HasMaxLength(64);
            Property(t => t.ServerCertificateThumbprint).HasMaxLength(64);
            Property(t => t.ClientCertificateThumbprint).HasMaxLength(64);
            Property(t => t.EncThumbprint).HasMaxLength(64);

            ToTable("RemoteConnectorConfig");

            // The endpoints are rows of EndPoint that the adapter reads and writes by their ids.
            Ignore(t => t.AuthenticationEndpoint);
            Ignore(t => t.AuthenticationFallbackEndpoint);
            Ignore(t => t.ConnectorEndpoint);
            Ignore(t => t.ConnectorFallbackEndpoint);
        }
    }
}
