/*
 * Maps the emergency-number entity onto the EmergencyNumbers table for Entity Framework 6, setting
 * column names, non-Unicode varchar types, length limits and a two-part key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class EmergencyNumberMap : EntityTypeConfiguration<EmergencyNumber>
    {
        /// <summary>
        /// The default constructor hands "dbo" to the schema overload, so both constructors apply
        /// the same mapping.
        /// </summary>
        public EmergencyNumberMap()
            : this("dbo")
        {
        }

        public EmergencyNumberMap(string schema)
        {
            ToTable("EmergencyNumbers", schema);
            // The key order is CountryCode then Number, so the same number, say "112", under two
            // country codes gives two distinct entities.
            HasKey(x => new { x.CountryCode, x.Number });

            Property(x => x.CountryCode)
                .HasColumnName(@"CountryCode")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(10).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Number)
                .HasColumnName(@"Number")
                .HasColumnType("varchar")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
