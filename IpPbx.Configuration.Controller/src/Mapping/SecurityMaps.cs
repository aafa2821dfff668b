/*
 * Maps three security entities for Entity Framework 6: the token reference kept for each user, and
 * admin profiles whose entries each name one API role. Each map follows the same pattern, with
 * "dbo" as the default schema.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserTokenReferenceMap : EntityTypeConfiguration<UserTokenReference>
    {
        public UserTokenReferenceMap() : this("dbo") { }

        public UserTokenReferenceMap(string schema)
        {
            ToTable("UserTokenReferences", schema);
            // One token reference per user; Id is the user id again and no column.
            HasKey(x => x.UserId);
            // With None the database does not create this key, so UserId must be set before the
            // insert. A second reference for the same user violates the key.
            Property(x => x.UserId).HasColumnName("UserId").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // This is a fixed-size binary(77) column that must be set. SQL Server pads a shorter
            // value with zero bytes, so every key reads back as exactly 77 bytes.
            Property(x => x.Key).HasColumnType("binary").IsRequired().HasMaxLength(77);
        }
    }

    public class AdminProfileMap : EntityTypeConfiguration<AdminProfile>
    {
        public AdminProfileMap() : this("dbo") { }

        public AdminProfileMap(string schema)
        {
            ToTable("AdminProfiles", schema);
            HasKey(x => x.AdminProfileID);
            Property(x => x.AdminProfileID).HasColumnName("AdminProfileID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Name).IsRequired().HasMaxLength(100);
            Property(x => x.Description).HasMaxLength(250);
            Property(x => x.DisplayName).HasMaxLength(128);
        }
    }

    public class AdminProfileEntryMap : EntityTypeConfiguration<AdminProfileEntry>
    {
        public AdminProfileEntryMap() : this("dbo") { }

        public AdminProfileEntryMap(string schema)
        {
            ToTable("AdminProfileEntry", schema);
            HasKey(x => x.AdminProfileEntryID);
            Property(x => x.AdminProfileEntryID).HasColumnName("AdminProfileEntryID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // This is a non-Unicode varchar(30), so role names hold only characters of the
            // column's code page. A name that is null or longer than 30 characters fails on save.
            Property(x => x.APIRoleName).HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30);
            // Each entry belongs to one existing AdminProfile through AdminProfileID and shows up
            // in that profile's AdminProfileEntries.
            HasRequired(x => x.AdminProfile).WithMany(x => x.AdminProfileEntries).HasForeignKey(x => x.AdminProfileID);
        }
    }
}
