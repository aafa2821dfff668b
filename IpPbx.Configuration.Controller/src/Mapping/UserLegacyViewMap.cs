/*
 * Maps UserLegacyViewEntry onto the object named UserLegacyView for Entity Framework 6, with one
 * row per UserID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserLegacyViewMap : EntityTypeConfiguration<UserLegacyViewEntry>
    {
        public UserLegacyViewMap()
            : this("dbo")
        {
        }

        public UserLegacyViewMap(string schema)
        {
            ToTable("UserLegacyView", schema);
            // The anonymous type has a single member, so the key is UserId alone and behaves
            // exactly like HasKey(x => x.UserId).
            HasKey(x => new {x.UserId});
            // The property UserId maps to the column UserID, and Identity marks the value as
            // assigned by the database, so EF does not send it on insert.
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Login).HasColumnName("Login").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.IpPbxLoginAllowed).HasColumnName("IpPbxLoginAllowed").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.PasswordExpired).HasColumnName("PasswordExpired").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // This is a nullable varbinary of at most 256 bytes, so EF reads it as binary data,
            // unlike the string columns above it.
            Property(x => x.IpPbxPassword).HasColumnName("IpPbxPassword").HasColumnType("varbinary").IsOptional().HasMaxLength(256);
        }
    }
}
