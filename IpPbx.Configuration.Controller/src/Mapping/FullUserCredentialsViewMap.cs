/*
 * Maps FullUserCredentials onto the FullUserCredentialsView object, addressed like a table. It
 * carries each user's login, password hash, salt, optional validity end, expired and locked flags,
 * tenant domain and name.
 */
using IpPbx.Configuration.Controller.Model;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FullUserCredentialsViewMap : EntityTypeConfiguration<FullUserCredentials>
    {
        public FullUserCredentialsViewMap()
            : this("dbo")
        {
        }

        public FullUserCredentialsViewMap(string schema)
        {
            ToTable("FullUserCredentialsView", schema);
            // The key covers every required column and leaves out only the nullable NotValidAfter.
            // EF therefore treats two rows as the same entity only when all eight values match, so
            // two rows for one UserId that differ only in Locked are kept apart.
            HasKey(x => new { x.UserId, x.Login, x.IpPbxPasswordHash, x.Salt, x.Expired, x.Locked, x.TenantDomain, x.Name });
            // Every key column uses DatabaseGeneratedOption.None, so when writing, EF sends the
            // values held in the entity rather than expecting the database to produce them.
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Login).HasColumnName("Login").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.IpPbxPasswordHash).HasColumnName("IpPbxPasswordHash").HasColumnType("nvarchar").IsRequired().HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Salt).HasColumnName("Salt").HasColumnType("nvarchar").IsRequired().HasMaxLength(32).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // NotValidAfter is a nullable datetimeoffset, so it keeps the time-zone offset along
            // with the moment.
            Property(x => x.NotValidAfter).HasColumnName("NotValidAfter").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Expired).HasColumnName("Expired").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Locked).HasColumnName("Locked").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.TenantDomain).HasColumnName("TenantDomain").HasColumnType("nvarchar").IsRequired().HasMaxLength(120).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
