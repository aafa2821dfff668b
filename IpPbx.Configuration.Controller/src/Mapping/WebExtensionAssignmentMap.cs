/*
 * Maps the web extension user assignment entity to the WebExtensionAssignments table, recording
 * under a name which users are assigned which web extensions.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Model.Info;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class WebExtensionAssignmentMap : EntityTypeConfiguration<WebExtensionUserAssignment>
    {
        public WebExtensionAssignmentMap() : this("dbo")
        {}

        public WebExtensionAssignmentMap(string schema)
        {
            ToTable("WebExtensionAssignments", schema);
            // The key spans UserId, WebExtensionId and Name, so the same user and extension can
            // have several rows as long as each Name differs; none of the three is
            // database-generated, so the caller sets all of them.
            HasKey(x => new {x.UserId, x.WebExtensionId, x.Name});

            Property(x => x.UserId).HasColumnName(@"UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.WebExtensionId).HasColumnName(@"WebExtensionId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName(@"Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(120).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.AssignmentType).HasColumnName(@"AssignmentType").HasColumnType("int").IsOptional();
        }
    }
}
