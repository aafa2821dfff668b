/*
 * Maps UserCredentialHistoryEntry to the UserCredentialHistory table for Entity Framework 6. Each
 * row stores a login's user id, password hash, salt and creation time under a database-generated
 * integer Id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserCredentialHistoryMap : EntityTypeConfiguration<UserCredentialHistoryEntry>
    {
        public UserCredentialHistoryMap() 
            : this("dbo")
        {
        }

        public UserCredentialHistoryMap(string schema)
        {
            ToTable("UserCredentialHistory", schema);
            // The key is a surrogate Id rather than UserId, so one user can have any number of
            // history rows.
            HasKey(x => x.Id);
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Login).HasColumnName("Login").HasColumnType("nvarchar").IsRequired().HasMaxLength(80);
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired();
            Property(x => x.IpPbxPasswordHash).HasColumnName("IpPbxPasswordHash").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.Salt).HasColumnName("Salt").HasColumnType("nvarchar").IsRequired().HasMaxLength(32);
            // datetimeoffset stores the UTC offset along with the timestamp, so the creation
            // instant stays unambiguous.
            Property(x => x.CreatedAt).HasColumnName("CreatedAt").HasColumnType("datetimeoffset").IsRequired();
        }
    }
}
