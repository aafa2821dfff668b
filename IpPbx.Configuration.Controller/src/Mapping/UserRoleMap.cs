/*
 * Maps UserRole to the UserRoles table for Entity Framework 6, with one row for each pair of user
 * and role name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserRoleMap : EntityTypeConfiguration<UserRole>
    {
        public UserRoleMap() 
            : this("dbo")
        {
        }

        public UserRoleMap(string schema)
        {
            ToTable("UserRoles", schema);
            HasKey(x => new {x.UserId, x.RoleName});
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // varchar(30) with IsUnicode(false) stores role names as non-Unicode text, and
            // together with UserId this forms the key, so a user can hold many roles but each one
            // only once.
            Property(x => x.RoleName).HasColumnName("RoleName").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
