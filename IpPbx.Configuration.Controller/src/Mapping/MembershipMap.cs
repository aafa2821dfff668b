/*
 * Maps Membership onto the Membership table for Entity Framework, with a key of the user and group
 * IDs together, so each user-group pair can appear only once.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // Membership
    public class MembershipMap : EntityTypeConfiguration<Membership>
    {
        public MembershipMap()
        {
            // Primary Key
            this.HasKey(t => new { t.UserID, t.GroupID});

            // Properties
            this.Property(t => t.UserID).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(t => t.GroupID).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // Table & Column Mappings
            this.ToTable("Membership");
            this.Property(t => t.UserID).HasColumnName("UserID");
            this.Property(t => t.GroupID).HasColumnName("GroupID");
            this.Property(t => t.Position).HasColumnName("Position");
            this.Property(x => x.CallDeliveryDisabled).HasColumnName("CallDeliveryDisabled").HasColumnType("bit").IsRequired();
        }
    }
}
