/*
 * Maps ServiceCredentialViewEntry to ServiceCredentialView under the given schema, exposing a
 * credential's user name, expiry date and certificate thumbprint.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ServiceCredentialViewMap : EntityTypeConfiguration<ServiceCredentialViewEntry>
    {
        public ServiceCredentialViewMap() : this("dbo") { }

        public ServiceCredentialViewMap(string schema)
        {
            ToTable("ServiceCredentialView", schema);

            // The key pairs Id with CredentialType, so the same Id can appear once for each
            // credential type. EF requires every mapped entity to have a key, and the database
            // generates neither of these columns.
            HasKey(x => new { x.Id, x.CredentialType });

            // ReSharper disable once EntityFramework.ModelValidation.UnlimitedStringLength
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.CredentialType).HasColumnName("CredentialType").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // UserName, ExpirationDate and CertificateThumbprint are all nullable, so a row may
            // carry any subset of them.
            Property(x => x.UserName).HasColumnName("UserName").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.ExpirationDate).HasColumnName("ExpirationDate").HasColumnType("datetime").IsOptional();
            Property(x => x.CertificateThumbprint).HasColumnName("CertificateThumbprint").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
        }
    }
}
