/*
 * Maps PortBundle onto the PortBundle table with its key, string length limits, required flags and
 * column names. Entity Framework checks the length and required rules on save, so an over-long
 * value, or null in a required field, fails before any SQL is sent. Each property is pinned to a
 * column of the same name, so renaming a property leaves its column unchanged.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // PortBundle
    public class PortBundleMap : EntityTypeConfiguration<PortBundle>
    {
        public PortBundleMap()
        {
            // Primary Key
            this.HasKey(t => t.PortBundleID);

            // Properties
            this.Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(50);

            // AccessPrefix has no IsRequired, so null is allowed, up to 10 characters.
            this.Property(t => t.AccessPrefix)
                .HasMaxLength(10);

            this.Property(t => t.ProviderID)
                .IsRequired()
                .HasMaxLength(50);

            // ProviderSettingsName allows 60 characters, more than the 50 of Name and ProviderID,
            // so a 61-character value fails validation.
            this.Property(t => t.ProviderSettingsName)
                .IsRequired()
                .HasMaxLength(60);

            this.Property(t => t.Description)
                .HasMaxLength(256);

            // The four number-conversion properties each carry their own optional 50-character
            // limit, so changing one leaves the others as they are.
            this.Property(t => t.OutBoundCalledNumberConversion)
                .HasMaxLength(50);

            this.Property(t => t.OutBoundCallingNumberConversion)
                .HasMaxLength(50);

            this.Property(t => t.InBoundCalledNumberConversion)
                .HasMaxLength(50);

            this.Property(t => t.InBoundCallingNumberConversion)
                .HasMaxLength(50);

            this.Property(t => t.MasterPBXPublicAccessPrefix)
                .HasMaxLength(30);

            // Table & Column Mappings
            this.ToTable("PortBundle");
            // Properties mapped here with no length or required rule, such as LocationID,
            // ProfileID and the flags, take their nullability and size from their CLR types and
            // Entity Framework conventions.
            this.Property(t => t.PortBundleID).HasColumnName("PortBundleID");
            this.Property(t => t.LocationID).HasColumnName("LocationID");
            this.Property(t => t.ProfileID).HasColumnName("ProfileID");
            this.Property(t => t.Name).HasColumnName("Name");
            this.Property(t => t.AccessPrefix).HasColumnName("AccessPrefix");
            this.Property(t => t.PortBundleType).HasColumnName("PortBundleType");
            this.Property(t => t.ProviderID).HasColumnName("ProviderID");
            this.Property(t => t.CustomProviderSettingsEnabled).HasColumnName("CustomProviderSettingsEnabled");
            this.Property(t => t.ProviderSettingsName).HasColumnName("ProviderSettingsName");
            this.Property(t => t.Description).HasColumnName("Description");
            this.Property(t => t.OutBoundCalledNumberConversion).HasColumnName("OutBoundCalledNumberConversion");
            this.Property(t => t.OutBoundCallingNumberConversion).HasColumnName("OutBoundCallingNumberConversion");
            this.Property(t => t.InBoundCalledNumberConversion).HasColumnName("InBoundCalledNumberConversion");
            this.Property(t => t.InBoundCallingNumberConversion).HasColumnName("InBoundCallingNumberConversion");
            this.Property(t => t.EnableCallRecording).HasColumnName("EnableCallRecording");
            this.Property(t => t.MasterPBXPublicAccessPrefix).HasColumnName("MasterPBXPublicAccessPrefix");
        }
    }
}
