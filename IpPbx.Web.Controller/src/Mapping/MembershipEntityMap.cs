/*
 * Maps user-to-group memberships onto the Membership table, with a key made of the user and group
 * ids together.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class MembershipEntityMap : EntityTypeConfiguration<MembershipEntity>
    {
        public MembershipEntityMap()
        {
            // The composite key lets one user belong to many groups but only once to each group.
            HasKey(t => new { t.UserId, t.GroupId });

            ToTable("Membership");
            // Neither id is generated, so the caller must set both before an insert.
            Property(t => t.UserId).HasColumnName("UserID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(t => t.GroupId).HasColumnName("GroupID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
