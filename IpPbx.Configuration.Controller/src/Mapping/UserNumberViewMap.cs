/*
 * Maps UserNumberViewEntry rows from UserNumberView. Each row pairs a name and internal number
 * with an optional user id, public number, group flag and substitute-number flag.
 */
using IpPbx.Configuration.Model.Info;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserNumberViewMap : EntityTypeConfiguration<UserNumberViewEntry>
    {
        public UserNumberViewMap()
            : this("dbo")
        {
        }

        public UserNumberViewMap(string schema)
        {
            ToTable("UserNumberView", schema);
            // Rows are identified by Name plus InternalNumber, with the nullable UserId left out.
            // Two rows with the same name and internal number are materialized as one entity.
            HasKey(x => new { x.Name, x.InternalNumber });
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsOptional();
            Property(x => x.GroupNumber).HasColumnName("GroupNumber").HasColumnType("bit").IsOptional();
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // varchar with IsUnicode(false) stores the internal number as non-Unicode text of up
            // to 30 characters, and PublicNumber below follows the same rule with up to 256.
            Property(x => x.InternalNumber).HasColumnName("InternalNumber").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.PublicNumber).HasColumnName("PublicNumber").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(256);
            Property(x => x.IsSubstituteNumber).HasColumnName("IsSubstituteNumber").HasColumnType("bit").IsOptional();
        }
    }
}
