/*
 * Configures how Entity Framework stores AdminUserTokenReference rows, linking an admin user to a
 * user with a reference id and a binary key, in the dbo schema by default.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;


namespace IpPbx.Configuration.Controller.Mapping
{
    // AdminUserTokenReference
    public class AdminUserTokenReferenceMap : EntityTypeConfiguration<AdminUserTokenReference>
    {
        public AdminUserTokenReferenceMap() : this("dbo")
        {
        }

        public AdminUserTokenReferenceMap(string schema)
        {
            ToTable("AdminUserTokenReferences", schema);
            // The composite key allows one row per admin user and user pair; both ids are supplied
            // by the caller.
            HasKey(x => new { x.AdminUserId , x.UserId});
            Property(x => x.AdminUserId).HasColumnName("AdminUserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Reference).HasColumnName("Reference").HasColumnType("uniqueidentifier").IsRequired();
            // With the binary column type and a maximum length, the column is fixed-length
            // binary(77), so SQL Server pads shorter values to 77 bytes.
            Property(x => x.Key).HasColumnName("Key").HasColumnType("binary").IsRequired().HasMaxLength(77);
        }
    }
}
