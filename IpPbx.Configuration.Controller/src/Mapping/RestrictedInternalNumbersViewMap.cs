/*
 * Maps the restricted internal number entity onto RestrictedInternalNumbersView for Entity
 * Framework 6, keyed by country code and number, with an optional Forbidden flag.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class RestrictedInternalNumbersViewMap: EntityTypeConfiguration<RestrictedInternalNumber>
    {
        public RestrictedInternalNumbersViewMap()
            : this("dbo")
        {
        }

        public RestrictedInternalNumbersViewMap(string schema)
        {
            ToTable("RestrictedInternalNumbersView", schema);
            // The composite key lets the same number appear once per country code, and a repeated
            // pair is treated as one entity.
            HasKey(x => new { x.CountryCode, x.Number });

            Property(x => x.CountryCode)
                .HasColumnName(@"CountryCode")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(10).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Forbidden is an optional bit, so the property can be true, false or null.
            Property(x => x.Forbidden)
                .HasColumnName(@"Forbidden")
                .HasColumnType("bit")
                .IsOptional();
            Property(x => x.Number)
                .HasColumnName(@"Number")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
