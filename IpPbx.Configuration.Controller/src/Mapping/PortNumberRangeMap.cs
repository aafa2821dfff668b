/*
 * Maps PortNumberRange onto the PortNumberRanges table, whose name is plural unlike the class, and
 * attaches each range to one port via PortID, which the port exposes as PortNumberRanges. Every
 * string part of the range is required, so a range is saved only with all its parts present.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // PortNumberRange
    public class PortNumberRangeMap : EntityTypeConfiguration<PortNumberRange>
    {
        public PortNumberRangeMap()
        {
            // Primary Key
            this.HasKey(t => t.PortNumberRangeID);

            // Properties
            this.Property(t => t.CountryCode)
                .IsRequired()
                .HasMaxLength(10);

            this.Property(t => t.AreaCode)
                .IsRequired()
                .HasMaxLength(10);

            this.Property(t => t.HeadNumber)
                .IsRequired()
                .HasMaxLength(150);

            // The range bounds are stored as strings of up to 50 characters, so leading zeros, as
            // in "0100", are kept as typed.
            this.Property(t => t.TailNumberStart)
                .IsRequired()
                .HasMaxLength(50);

            this.Property(t => t.TailNumberEnd)
                .IsRequired()
                .HasMaxLength(50);

            this.Property(t => t.Realm)
                .IsRequired()
                .HasMaxLength(150);

            // Table & Column Mappings
            this.ToTable("PortNumberRanges");
            this.Property(t => t.PortNumberRangeID).HasColumnName("PortNumberRangeID");
            // PortID is the foreign key of the required relationship below, so each range must
            // point at an existing port.
            this.Property(t => t.PortID).HasColumnName("PortID");
            this.Property(t => t.NumberType).HasColumnName("NumberType");
            this.Property(t => t.CountryCode).HasColumnName("CountryCode");
            this.Property(t => t.AreaCode).HasColumnName("AreaCode");
            this.Property(t => t.HeadNumber).HasColumnName("HeadNumber");
            this.Property(t => t.TailNumberStart).HasColumnName("TailNumberStart");
            this.Property(t => t.TailNumberEnd).HasColumnName("TailNumberEnd");
            this.Property(t => t.Realm).HasColumnName("Realm");

            // Relationships
            this.HasRequired(t => t.Port)
                .WithMany(t => t.PortNumberRanges)
                .HasForeignKey(d => d.PortID);

        }
    }
}
