/*
 * Maps the group range-usage entity onto RestrictedInternalGroupRangeUsageView for Entity
 * Framework 6, in the same way as the group direct-usage mapping but with a range match in place
 * of the group match and an added matching group number.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalGroupRangeUsageViewMap : EntityTypeConfiguration<RestrictedInternalGroupRangeUsage>
    {
        public RestrictedInternalGroupRangeUsageViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalGroupRangeUsageViewMap(string schema)
        {
            ToTable("RestrictedInternalGroupRangeUsageView", schema);
            // As in the group direct-usage view, RestrictedEmergencyNumber alone is the key, so
            // Entity Framework identifies rows by that value only.
            HasKey(x => x.RestrictedEmergencyNumber);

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
            // GroupRangeMatch is nvarchar, unlike the varchar number columns, so it keeps Unicode
            // text of up to 80 characters.
            Property(x => x.GroupRangeMatch)
                .HasColumnName(@"GroupRangeMatch")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);
            // MatchingGroupNumber is optional and non-Unicode, with the same 30-character limit as
            // the restricted number column.
            Property(x => x.MatchingGroupNumber)
                .HasColumnName(@"MatchingGroupNumber")
                .HasColumnType("varchar")
                .IsOptional()
                .IsUnicode(false)
                .HasMaxLength(30);
        }
    }
}
