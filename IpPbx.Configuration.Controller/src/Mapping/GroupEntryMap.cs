/*
 * Maps GroupEntry entities to the Groups table through Entity Framework's fluent configuration,
 * keyed on GroupId.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;


namespace IpPbx.Configuration.Controller.Mapping
{
    public class GroupEntryMap : EntityTypeConfiguration<GroupEntry>
    {
        public GroupEntryMap()
        {
            this.HasKey(t => t.GroupId);
            // Saving a group whose Name is null fails validation.
            this.Property(t => t.Name).IsRequired();

            this.ToTable("Groups");

            this.Property(t => t.GroupId).HasColumnName("GroupId");
            this.Property(t => t.Name).HasColumnName("Name");
        }
    }
}
