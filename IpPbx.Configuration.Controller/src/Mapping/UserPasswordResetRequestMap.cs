/*
 * Maps UserPasswordResetRequest to the table of the same name for Entity Framework 6. Every column
 * is required, so each row carries its user id, token, URL, expiry, e-mail address, login and
 * creation time.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPasswordResetRequestMap : EntityTypeConfiguration<UserPasswordResetRequest>
    {
        public UserPasswordResetRequestMap() 
            : this("dbo")
        {
        }

        public UserPasswordResetRequestMap(string schema)
        {
            ToTable("UserPasswordResetRequest", schema);
            // The key is a database-generated Id rather than UserId or Token, so several requests
            // for one user can exist side by side.
            HasKey(x => x.Id);
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired();
            Property(x => x.Token).HasColumnName("Token").HasColumnType("nvarchar").IsRequired().HasMaxLength(60);
            Property(x => x.Url).HasColumnName("Url").HasColumnType("nvarchar").IsRequired().HasMaxLength(512);
            // datetimeoffset keeps the offset, so the expiry instant is unambiguous across time
            // zones.
            Property(x => x.NotValidAfter).HasColumnName("NotValidAfter").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.EMailAddress).HasColumnName("EMailAddress").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.Login).HasColumnName("Login").HasColumnType("nvarchar").IsRequired().HasMaxLength(80);
            Property(x => x.CreatedAt).HasColumnName("CreatedAt").HasColumnType("datetimeoffset").IsRequired();
        }
    }
}
