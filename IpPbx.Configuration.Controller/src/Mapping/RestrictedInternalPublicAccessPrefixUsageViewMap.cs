/*
 * Maps the public-access-prefix usage entity onto RestrictedInternalPublicAccessPrefixUsageView
 * for Entity Framework 6, keyed by four columns together.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalPublicAccessPrefixUsageViewMap : EntityTypeConfiguration<RestrictedInternalPublicAccessPrefixUsage>
    {
        public RestrictedInternalPublicAccessPrefixUsageViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalPublicAccessPrefixUsageViewMap(string schema)
        {
            ToTable("RestrictedInternalPublicAccessPrefixUsageView", schema);
            // Unlike the other usage views, this one uses all four columns as the key, so rows
            // that differ only in prefix or location match are separate entities, and each key
            // column is required.
            HasKey(x => new { x.CountryCode, x.RestrictedEmergencyNumber, x.LocationMatch, x.Prefix });

            Property(x => x.CountryCode)
                .HasColumnName(@"CountryCode")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(10).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.RestrictedEmergencyNumber)
                .HasColumnName(@"RestrictedEmergencyNumber")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // LocationMatch is the only nvarchar column in the key and allows 120 characters, more
            // than the 80 given to match columns in the other usage views.
            Property(x => x.LocationMatch)
                .HasColumnName(@"LocationMatch")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(120).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Prefix has the same limit as CountryCode, 10 non-Unicode characters.
            Property(x => x.Prefix)
                .HasColumnName(@"Prefix")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(10).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
