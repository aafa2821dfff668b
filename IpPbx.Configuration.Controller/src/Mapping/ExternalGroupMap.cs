/*
 * Maps ExternalGroup to the ExternalGroup table and ties each group to exactly one connected site
 * through ConnectedIpPbxID, with Name required up to 80 characters and Comment optional up to 256.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ExternalGroupMap : EntityTypeConfiguration<ExternalGroup>
    {
        public ExternalGroupMap()
        {
            // Primary Key
            HasKey(t => t.ExternalGroupID);

            // Properties
            Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(80);

            Property(t => t.Comment)
                .HasMaxLength(256);

            // Table & Column Mappings
            ToTable("ExternalGroup");
            Property(t => t.ExternalGroupID).HasColumnName("ExternalGroupID");
            // ConnectedIpPbxID holds the foreign key of the required relationship configured
            // below, so it must match the key of an existing connected site; with EF's default
            // conventions a required one-to-many relationship also cascades deletes from the site
            // to its groups.
            Property(t => t.ConnectedIpPbxID).HasColumnName("ConnectedIpPbxID");
            Property(t => t.Name).HasColumnName("Name");
            Property(t => t.Timestamp).HasColumnName("Timestamp");
            Property(t => t.GroupID).HasColumnName("GroupID");
            Property(t => t.Comment).HasColumnName("Comment");

            // Relationships
            HasRequired(t => t.ConnectedSite)
                .WithMany(t => t.ExternalGroups)
                .HasForeignKey(d => d.ConnectedIpPbxID);
        }
    }
}
