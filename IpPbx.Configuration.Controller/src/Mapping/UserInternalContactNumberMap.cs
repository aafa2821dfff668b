/*
 * Maps UserInternalContactNumber onto UserInternalContactNumbers, keyed by the pair of user and
 * internal number, so each user holds one row per internal number.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserInternalContactNumberMap : EntityTypeConfiguration<UserInternalContactNumber>
    {

        public UserInternalContactNumberMap()
            : this("dbo") { }

        public UserInternalContactNumberMap(string schema)
        {
            ToTable("UserInternalContactNumbers", schema);
            HasKey(x => new { x.UserId, x.InternalNumberId });

            // Both key columns use DatabaseGeneratedOption.None: the database creates neither, so
            // the application must set UserId and InternalNumberId before insert, and a repeated
            // pair violates the key.
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.InternalNumberId).HasColumnName("InternalNumberID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Number is required varchar(30), far shorter than the 256 characters allowed in the
            // public counterpart.
            Property(x => x.Number).HasColumnName("Number").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Hide).HasColumnName("Hide").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
