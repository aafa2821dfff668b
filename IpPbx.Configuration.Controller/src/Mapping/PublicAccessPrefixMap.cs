/*
 * Maps PublicAccessPrefix onto its table and links each prefix to one location through LocationID,
 * which the location exposes as PublicAccessPrefixes.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // PublicAccessPrefix
    public class PublicAccessPrefixMap : EntityTypeConfiguration<PublicAccessPrefix>
    {
        public PublicAccessPrefixMap()
        {
            // Primary Key
            this.HasKey(t => t.PublicAccessPrefixID);

            // Properties
            this.Property(t => t.Prefix)
                .IsRequired()
                .HasMaxLength(10);

            // Table & Column Mappings
            this.ToTable("PublicAccessPrefix");
            this.Property(t => t.PublicAccessPrefixID).HasColumnName("PublicAccessPrefixID");
            this.Property(t => t.Prefix).HasColumnName("Prefix");
            // LocationID must name an existing location because of the required relationship
            // below.
            this.Property(t => t.LocationID).HasColumnName("LocationID");

            // Relationships
            this.HasRequired(t => t.Location)
                .WithMany(t => t.PublicAccessPrefixes)
                .HasForeignKey(d => d.LocationID);
        }
    }
}
