/*
 * Maps UserProfileInfo onto UserProfileView, keyed by UserID, naming each column explicitly and
 * leaving SQL types to Entity Framework conventions. No schema is passed to ToTable, so the
 * model's default schema applies.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserProfileViewMap : EntityTypeConfiguration<UserProfileInfo>
    {
        public UserProfileViewMap()
        {
            HasKey(t => t.UserID);
            // Identity means UserID is produced by the store, while the three profile IDs are set
            // to None so their values come from the entity.
            Property(t => t.UserID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.AdminProfileID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(t => t.FeatureProfileID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(t => t.CallingRightProfileID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            ToTable("UserProfileView");
            Property(t => t.UserID).HasColumnName("UserID");
            Property(t => t.AdminProfileID).HasColumnName("AdminProfileID");
            Property(t => t.FeatureProfileID).HasColumnName("FeatureProfileID");
            // The property name differs from the column here: CallingRightProfileID reads the
            // ProfileID column.
            Property(t => t.CallingRightProfileID).HasColumnName("ProfileID");
            Property(t => t.ConferenceUser).HasColumnName("ConferenceUser");
            Property(t => t.Name).HasColumnName("Name");
            Property(t => t.ShortName).HasColumnName("ShortName");
        }
    }
}
