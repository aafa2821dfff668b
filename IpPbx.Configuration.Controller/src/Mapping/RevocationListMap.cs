/*
 * Maps RevocationListEntry to the RevocationList table for Entity Framework 6, keyed by
 * certificate thumbprint.
 */
using IpPbx.Configuration.Controller.Model;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RevocationListMap : EntityTypeConfiguration<RevocationListEntry>
    {
        public RevocationListMap() 
            : this("dbo")
        {
        }

        public RevocationListMap(string schema)
        {
            ToTable("RevocationList", schema);
            // The thumbprint is the key and is not generated, so the caller must supply it, and
            // two entries with the same thumbprint collide.
            HasKey(x => x.Thumbprint);
            Property(x => x.Thumbprint).HasColumnName("Thumbprint").HasColumnType("nvarchar").IsRequired().HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // HasMaxLength(20) makes this a nullable varbinary(20) column.
            Property(x => x.Serial).HasColumnName("Serial").HasColumnType("varbinary").IsOptional().HasMaxLength(20);
            Property(x => x.CertificateType).HasColumnName("CertificateType").HasColumnType("int").IsRequired();
        }
    }
}
