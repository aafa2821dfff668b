/*
 * Maps the DectSystem entity onto the DectSystem table for Entity Framework, fixing column types,
 * lengths and which fields may be null. The database generates DectSystemId on insert, and EF
 * reads the value back into the entity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class DectSystemMap : EntityTypeConfiguration<DectSystem>
    {
        public DectSystemMap()
            : this("dbo")
        {
        }

        public DectSystemMap(string schema)
        {
            ToTable("DectSystem", schema);
            HasKey(x => x.DectSystemId);
            // Because this is an Identity column, DectSystemId is left unset when a system is
            // added, and SaveChanges fills it from the generated value.
            Property(x => x.DectSystemId).HasColumnName("DectSystemId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Type).HasColumnName("Type").HasColumnType("nvarchar").IsOptional().HasMaxLength(30);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(250);
            Property(x => x.Sari).HasColumnName("Sari").HasColumnType("nvarchar").IsRequired().HasMaxLength(25);
            // This is a fixed-length, non-Unicode char(17). A MAC written as six colon-separated
            // byte pairs is 12 + 5 = 17 characters, and a shorter value is stored padded with
            // trailing spaces.
            Property(x => x.MasterBaseMacAddress).HasColumnName("MasterBaseMacAddress").HasColumnType("char").IsOptional().IsFixedLength().IsUnicode(false).HasMaxLength(17);
            Property(x => x.Pin).HasColumnName("Pin").HasColumnType("nvarchar").IsRequired().HasMaxLength(60);
            Property(x => x.IsSariRequired).HasColumnName("IsSariRequired").HasColumnType("bit").IsRequired();
            // Both limits are nullable, so a system may have no stored maximum for base stations
            // or handsets.
            Property(x => x.MaxBaseStations).HasColumnName("MaxBaseStations").HasColumnType("int").IsOptional();
            Property(x => x.MaxHandsets).HasColumnName("MaxHandsets").HasColumnType("int").IsOptional();
            Property(x => x.CanBeMixedWith).HasColumnName("CanBeMixedWith").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
        }
    }
}
