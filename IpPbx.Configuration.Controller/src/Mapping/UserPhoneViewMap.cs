/*
 * Maps UserPhoneConfig onto the UserPhoneView database object, setting each property's column
 * name, SQL type, length and whether it is required. Calling the parameterless constructor is the
 * same as passing "dbo" as the schema.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPhoneViewMap : EntityTypeConfiguration<UserPhoneConfig>
    {
        public UserPhoneViewMap()
            : this("dbo")
        {
        }

        public UserPhoneViewMap(string schema)
        {
            this.ToTable("UserPhoneView", schema);
            this.HasKey(x => new { x.UserId });

            // Identity marks UserId as generated by the store, so Entity Framework does not send
            // it on insert and reads it back afterwards.
            this.Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            this.Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.LanPhonePin).HasColumnName("LanPhonePin").HasColumnType("nvarchar").IsOptional().HasMaxLength(16);
            this.Property(x => x.NumFailedPinAuth).HasColumnName("NumFailedPINAuth").HasColumnType("int").IsOptional();
            this.Property(x => x.AutoLogin).HasColumnName("AutoLogin").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.AutoLoginEndpoint).HasColumnName("AutoLoginEndpoint").HasColumnType("tinyint").IsOptional();
            // Unlike the other string columns, this one is non-Unicode varchar, limited to 20
            // characters.
            this.Property(x => x.AutoLoginPhone).HasColumnName("AutoLoginPhone").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(20);
            this.Property(x => x.Locked).HasColumnName("Locked").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // LocationId and FeatureProfileId are required and set to None, so every saved row
            // must carry both values from the entity.
            this.Property(x => x.LocationId).HasColumnName("LocationID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            this.Property(x => x.FeatureProfileId).HasColumnName("FeatureProfileID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
