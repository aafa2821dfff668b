/*
 * Maps PublicNumber onto the PublicNumbers table with Number required and up to 256 characters,
 * and maps IsTeamsNumber as a required bit column.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // PublicNumber
    public class PublicNumberMap : EntityTypeConfiguration<PublicNumber>
    {
        public PublicNumberMap()
        {
            // Primary Key
            this.HasKey(t => t.PublicNumberID);

            // Properties
            this.Property(t => t.Number)
                .IsRequired()
                .HasMaxLength(256);

            // Table & Column Mappings
            this.ToTable("PublicNumbers");
            this.Property(t => t.PublicNumberID).HasColumnName("PublicNumberID");
            // InternalNumberID is mapped only as a column here; this class configures no
            // navigation relationship for it.
            this.Property(t => t.InternalNumberID).HasColumnName("InternalNumberID");
            this.Property(t => t.Number).HasColumnName("Number");
            this.Property(t => t.Hide).HasColumnName("Hide");
            // The column type here is set to bit explicitly, while Hide's type comes from
            // convention.
            this.Property(x => x.IsTeamsNumber).HasColumnName("IsTeamsNumber").HasColumnType("bit").IsRequired();
        }
    }
}
