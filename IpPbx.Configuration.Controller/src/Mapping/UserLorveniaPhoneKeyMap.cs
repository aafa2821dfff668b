using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// UserLorveniaPhoneKey mapping config that is used for EF code first generation
    /// </summary>
    public class UserLorveniaPhoneKeyMap : EntityTypeConfiguration<UserLorveniaPhoneKey>
    {
        /// <summary>
        /// UserLorveniaPhoneKeyMap mapping configuration constructor 
        /// </summary>	
        public UserLorveniaPhoneKeyMap()
        {
            // Primary Key
            this.HasKey(t => t.Id);
            // Properties
            this.Property(t => t.Label)
                .HasMaxLength(50);

            // Table & Column Mappings
            this.ToTable("UserLorveniaPhoneKey");
            // Only Label gets an explicit length (50); the other columns keep EF's default type
            // mapping, so their database types are not fixed here.
            this.Property(t => t.Id).HasColumnName("Id");
            this.Property(t => t.DeviceId).HasColumnName("DeviceId");
            this.Property(t => t.KeyModule).HasColumnName("KeyModule");
            this.Property(t => t.KeyIndex).HasColumnName("KeyIndex");
            this.Property(t => t.Function).HasColumnName("Function");
            this.Property(t => t.Label).HasColumnName("Label");
            this.Property(t => t.SpeedDialIndex).HasColumnName("SpeedDialIndex");

            // InternalNumber is not stored in UserLorveniaPhoneKey; EF neither reads nor writes it, so
            // it is empty after a query unless code fills it.
            this.Ignore(x => x.InternalNumber);
        }
    }
}
