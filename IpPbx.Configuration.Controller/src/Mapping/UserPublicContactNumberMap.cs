/*
 * Maps UserPublicContactNumber onto UserPublicContactNumbers with the same shape as the
 * internal-number map, keyed by the pair of user and public number.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPublicContactNumberMap : EntityTypeConfiguration<UserPublicContactNumber>
    {
        public UserPublicContactNumberMap()
            : this("dbo")
        {
        }

        public UserPublicContactNumberMap(string schema)
        {
            ToTable("UserPublicContactNumbers", schema);
            // Because the key is composite, adding a second row for a user and public number that
            // are already stored conflicts with the existing row.
            HasKey(x => new {x.UserId, x.PublicNumberId});

            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.PublicNumberId).HasColumnName("PublicNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Number is required non-Unicode varchar of up to 256 characters. Name, Number and
            // Hide carry DatabaseGeneratedOption.None, which EF assumes for non-key columns
            // anyway, so EF writes their values from the entity.
            Property(x => x.Number).HasColumnName("Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Hide).HasColumnName("Hide").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
