/*
 * Maps UserSoftwareDevice onto the UserSoftwareDevice table, in dbo unless another schema is
 * passed to the second constructor.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserSoftwareDeviceMap : EntityTypeConfiguration<UserSoftwareDevice>
    {
        public UserSoftwareDeviceMap()
            : this("dbo")
        {
        }

        public UserSoftwareDeviceMap(string schema)
        {
            this.ToTable("UserSoftwareDevice", schema);
            // Entity Framework treats each UserId and DeviceId pair as one entity, so a user can
            // have several devices and the same device ID can appear for different users.
            this.HasKey(x => new { x.UserId, x.DeviceId });
            this.Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.DeviceId).HasColumnName("DeviceId").HasColumnType("nvarchar").IsRequired().HasMaxLength(120).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.SharedSecretePushNotification).HasColumnName("SharedSecretePushNotification").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
        }
    }
}
