/*
 * Maps UserCredentials to the UserCredentials table with one row per UserId. Each row holds the
 * login, a password hash with its salt, an optional validity end and an expired flag.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserCredentialMap : EntityTypeConfiguration<UserCredentials>
    {
        public UserCredentialMap()
            : this("dbo")
        {
        }

        public UserCredentialMap(string schema)
        {
            ToTable("UserCredentials", schema);
            // A single int key would become an identity by EF6 convention. The None option below
            // turns that off, so the UserId set on the entity is the value that gets stored.
            HasKey(x => x.UserId);

            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Login).HasColumnName("Login").HasColumnType("nvarchar").IsRequired().HasMaxLength(80);
            Property(x => x.IpPbxPasswordHash).HasColumnName("IpPbxPasswordHash").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            // The salt is limited to 32 characters and the hash above to 256, and both are
            // required.
            Property(x => x.Salt).HasColumnName("Salt").HasColumnType("nvarchar").IsRequired().HasMaxLength(32);
            Property(x => x.NotValidAfter).HasColumnName("NotValidAfter").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Expired).HasColumnName("Expired").HasColumnType("bit").IsRequired();
        }
    }
}
