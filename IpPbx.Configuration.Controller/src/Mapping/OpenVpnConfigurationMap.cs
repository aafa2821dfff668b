/*
 * Maps OpenVpnConfiguration rows for Entity Framework 6, in the dbo schema or in one passed to the
 * second constructor. Thumbprints, endpoint id and setup state are required, while the encrypted
 * password and its thumbprint may be NULL.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class OpenVpnConfigurationMap : EntityTypeConfiguration<OpenVpnConfiguration>
    {
        public OpenVpnConfigurationMap() 
            : this("dbo")
        {            
        }

        public OpenVpnConfigurationMap(string schema)
        {
            ToTable("OpenVpnConfiguration", schema);
            HasKey(x => x.Id);
            // Identity means the database assigns Id on insert, so a new entity's Id holds its
            // real value only after saving.
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.RootCertThumbprint).HasColumnName("RootCertThumbprint").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.ServerCertThumbprint).HasColumnName("ServerCertThumbprint").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.PublicEndpointId).HasColumnName("PublicEndpointId").HasColumnType("int").IsRequired();
            Property(x => x.OpenVpnServerSetupState).HasColumnName("OpenVpnServerSetupState").HasColumnType("int").IsRequired();
            // The column type already includes the size as varbinary(max), so no HasMaxLength call
            // is needed, and IsOptional allows NULL.
            Property(x => x.PasswordEncrypted).HasColumnName("PasswordEncrypted").HasColumnType("varbinary(max)").IsOptional();
            Property(x => x.EncryptionThumbprint).HasColumnName("EncryptionThumbprint").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
        }
    }
}
