/*
 * Maps the user range-usage entity onto RestrictedInternalUserRangeUsageView for Entity Framework
 * 6, in the same way as the group range-usage mapping but with user match columns in place of the
 * group ones.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalUserRangeUsageViewMap : EntityTypeConfiguration<RestrictedInternalUserRangeUsage>
    {
        public RestrictedInternalUserRangeUsageViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalUserRangeUsageViewMap(string schema)
        {
            ToTable("RestrictedInternalUserRangeUsageView", schema);
            // The key is RestrictedEmergencyNumber alone, and CountryCode, InternalNumberID and
            // the match columns play no part in how Entity Framework identifies a row.
            HasKey(x => x.RestrictedEmergencyNumber);

            // InternalNumberID is optional here, as in the group views, unlike the required int
            // columns of the number-profile mapping.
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
            Property(x => x.UserRangeMatch)
                .HasColumnName(@"UserRangeMatch")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);
            // MatchingUserNumber is optional varchar of up to 30 characters, the same limit as the
            // restricted number.
            Property(x => x.MatchingUserNumber)
                .HasColumnName(@"MatchingUserNumber")
                .HasColumnType("varchar")
                .IsOptional()
                .IsUnicode(false)
                .HasMaxLength(30);
        }
    }
}
