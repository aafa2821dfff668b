/*
 * Maps the Group model type onto the Groups table, using a database-generated GroupId key stored
 * in the GroupID column.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Web.Model;

namespace IpPbx.Web.Controller.Mapping
{
    public class GroupMap : EntityTypeConfiguration<Group>
    {
        #region Constructors

        public GroupMap()
        {
            // Primary Key
            HasKey(t => t.GroupId);

            // Properties
            Property(t => t.GroupId)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
 
            // Name is required and limited to 80 characters, so it becomes a non-null column of
            // that length.
            Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(80);

            // Table & Column Mappings
            ToTable("Groups");
            Property(t => t.GroupId).HasColumnName("GroupID");
            Property(t => t.Name).HasColumnName("Name");
        }
        #endregion
    }
}
