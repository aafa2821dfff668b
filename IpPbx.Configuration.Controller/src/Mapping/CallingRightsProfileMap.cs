/*
 * Maps CallingRightsProfile to the Profiles table, keyed by ProfileID, with required Name and
 * Description columns. Its ProfileItems collection is configured from the item side in the profile
 * item mapping.
 */
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class CallingRightsProfileMap : EntityTypeConfiguration<CallingRightsProfile>
    {
        public CallingRightsProfileMap()
        {
            // Primary Key
            this.HasKey(t => t.ProfileID);

            // Properties
            this.Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(30);

            // Description is required like Name, so saving a profile with a null description fails
            // EF validation.
            this.Property(t => t.Description)
                .IsRequired()
                .HasMaxLength(256);

            // Table & Column Mappings
            this.ToTable("Profiles");
            this.Property(t => t.ProfileID).HasColumnName("ProfileID");
            this.Property(t => t.Name).HasColumnName("Name");
            this.Property(t => t.Description).HasColumnName("Description");
        }
    }
}
