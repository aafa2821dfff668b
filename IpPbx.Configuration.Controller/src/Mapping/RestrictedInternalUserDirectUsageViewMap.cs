/*
 * Maps the user direct-usage entity onto RestrictedInternalUserDirectUsageView for Entity
 * Framework 6, and unlike the other usage views it maps no InternalNumberID column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalUserDirectUsageViewMap : EntityTypeConfiguration<RestrictedInternalUserDirectUsage>
    {
        public RestrictedInternalUserDirectUsageViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalUserDirectUsageViewMap(string schema)
        {
            ToTable("RestrictedInternalUserDirectUsageView", schema);
            // The key is RestrictedEmergencyNumber alone, so Entity Framework identifies each row
            // by that value whatever its country code or user match.
            HasKey(x => x.RestrictedEmergencyNumber);

            Property(x => x.RestrictedEmergencyNumber)
                .HasColumnName(@"RestrictedEmergencyNumber")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.CountryCode)
                .HasColumnName(@"CountryCode")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(10).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // UserDirectMatch is optional Unicode text of up to 80 characters and may be null.
            Property(x => x.UserDirectMatch)
                .HasColumnName(@"UserDirectMatch")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);
        }
    }
}
