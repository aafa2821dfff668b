/*
 * Maps the group direct-usage entity onto RestrictedInternalGroupDirectUsageView for Entity
 * Framework 6, linking a restricted emergency number and country code to an optional internal
 * number id and group match text.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalGroupDirectUsageViewMap : EntityTypeConfiguration<RestrictedInternalGroupDirectUsage>
    {
        public RestrictedInternalGroupDirectUsageViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalGroupDirectUsageViewMap(string schema)
        {
            ToTable("RestrictedInternalGroupDirectUsageView", schema);
            // The key is RestrictedEmergencyNumber alone, so Entity Framework identifies each
            // returned row by that value only, not by country code or internal number.
            HasKey(x => x.RestrictedEmergencyNumber);

            // InternalNumberID is optional, so the property must accept null for rows that carry
            // no internal number id.
            Property(x => x.InternalNumberId)
                .HasColumnName(@"InternalNumberID")
                .HasColumnType("int")
                .IsOptional();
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
            Property(x => x.GroupMatch)
                .HasColumnName(@"GroupMatch")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);
        }
    }
}
