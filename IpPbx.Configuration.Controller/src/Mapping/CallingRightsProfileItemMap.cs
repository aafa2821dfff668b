/*
 * Maps CallingRightsProfileItem to the ProfileItem table, keyed by ProfileItemID, and gives each
 * property an explicit column name. Every item must belong to one CallingRightsProfile through
 * ProfileID and appears in that profile's ProfileItems collection.
 */
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class CallingRightsProfileItemMap : EntityTypeConfiguration<CallingRightsProfileItem>
    {
        public CallingRightsProfileItemMap()
        {
            // Primary Key
            this.HasKey(t => t.ProfileItemID);

            // Properties
            this.Property(t => t.PublicAccessPrefix)
                .HasMaxLength(10);

            // CalledParty is required and capped at 128 characters. PublicAccessPrefix has no
            // IsRequired call, so whether it may be null follows EF conventions for its type.
            this.Property(t => t.CalledParty)
                .IsRequired()
                .HasMaxLength(128);

            // Table & Column Mappings
            this.ToTable("ProfileItem");
            this.Property(t => t.ProfileItemID).HasColumnName("ProfileItemID");
            this.Property(t => t.ProfileID).HasColumnName("ProfileID");
            this.Property(t => t.CalledParty).HasColumnName("CalledParty");
            this.Property(t => t.Deny).HasColumnName("Deny");
            this.Property(t => t.PortBundleID).HasColumnName("PortBundleID");
            this.Property(t => t.PublicAccessPrefix).HasColumnName("PublicAccessPrefix");

            // Relationships
            this.HasRequired(t => t.Profile)
                .WithMany(t => t.ProfileItems)
                .HasForeignKey(d => d.ProfileID);

        }
    }
}
