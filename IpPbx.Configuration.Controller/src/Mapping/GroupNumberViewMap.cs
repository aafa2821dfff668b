/*
 * Maps GroupNumberViewEntry onto GroupNumberView in the given schema, dbo by default. No single
 * column identifies a row, so the key combines group id, name and internal number, and the
 * database generates none of the three.
 */
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Groups;
using IpPbx.Configuration.Model.Info;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class GroupNumberViewMap : EntityTypeConfiguration<GroupNumberViewEntry>
    {
        public GroupNumberViewMap() : this("dbo") { }
        public GroupNumberViewMap(string schema)
        {
            ToTable("GroupNumberView", schema);
            HasKey(x => new { x.GroupId, x.Name, x.InternalNumber });

            Property(x => x.GroupId).HasColumnName("GroupID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Numbers are stored as non-Unicode varchar; the internal number is part of the key
            // and limited to 30 characters.
            Property(x => x.InternalNumber).HasColumnName("InternalNumber").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // PublicNumber may be null and runs to 256 characters, far longer than the internal
            // number.
            Property(x => x.PublicNumber).HasColumnName("PublicNumber").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(256);
            // IsSubstituteNumber is a nullable bit column.
            Property(x => x.IsSubstituteNumber).HasColumnName("IsSubstituteNumber").HasColumnType("bit").IsOptional();
        }
    }
}
