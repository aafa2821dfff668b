/*
 * Tells Entity Framework how the Credentials entity is stored: one row per credential in the
 * Credentials table, keyed by an Id the database assigns, with the encrypted password held as
 * binary and the certificate data left unmapped.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class CredentialsMap : EntityTypeConfiguration<Credentials>
    {
        /// <summary>
        /// Uses dbo as the schema; the other constructor lets callers choose a different schema.
        /// </summary>
        public CredentialsMap()
            : this("dbo")
        {
        }

        public CredentialsMap(string schema)
        {
            ToTable("Credentials", schema);
            HasKey(x => x.Id);
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.CredentialType).HasColumnName("CredentialType").HasColumnType("int").IsRequired();
            Property(x => x.UserName).HasColumnName("UserName").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.PasswordEncrypted).HasColumnName("PasswordEncrypted").HasColumnType("varbinary(max)").IsOptional();
            // The property name differs from its column, so reads and writes go to the Thumbprint
            // column.
            Property(x => x.PasswordThumbprint).HasColumnName("Thumbprint").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.CertThumbprint).HasColumnName("CertThumbprint").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            // EF neither reads nor writes this property, so it has no column in the table.
            Ignore(x => x.AuthenticationCertificateData);
        }
    }
}
