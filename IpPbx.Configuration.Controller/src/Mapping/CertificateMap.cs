/*
 * Maps Certificate to the Certificates table and uses the thumbprint string itself as the primary
 * key. As a result, each thumbprint can be stored only once.
 */
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class CertificateMap : EntityTypeConfiguration<Certificate>
    {
        public CertificateMap()
        {
            // Primary Key
            this.HasKey(t => t.CertificateThumbprint);

            // Properties
            this.Property(t => t.CertificateThumbprint)
                .IsRequired()
                .HasMaxLength(256);

            this.Property(t => t.CertificateData)
                .IsRequired();

            // Table & Column Mappings
            this.ToTable("Certificates");
            // CertificateData is stored in a column named Certificate, unlike the other
            // properties, whose column names match.
            this.Property(t => t.CertificateData).HasColumnName("Certificate"); 
            this.Property(t => t.CertificateThumbprint).HasColumnName("CertificateThumbprint");

            // ExpirationDate is the only optional column here, stored as datetime.
            this.Property(x => x.ExpirationDate)
                .HasColumnName("ExpirationDate")
                .HasColumnType("datetime")
                .IsOptional();

        }
    }
}
