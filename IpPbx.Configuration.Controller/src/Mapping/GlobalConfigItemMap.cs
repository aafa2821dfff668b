/*
 * Entity Framework 6 fluent mapping that binds GlobalConfigItem to the GlobalConfigItems table.
 * Each item is addressed by a section, subsection and key name. It has a required ValueType and
 * separate optional columns for string, binary, int, long, decimal, guid, text and date values.
 * The mapping itself does not tie ValueType to any one column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.DataSource.Model;
using SWConfigDataSharedLib.Model.Extensions;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class GlobalConfigItemMap : EntityTypeConfiguration<GlobalConfigItem>
    {
        public GlobalConfigItemMap()
            : this("dbo")
        {
        }

        public GlobalConfigItemMap(string schema)
        {
            ToTable("GlobalConfigItems", schema);
            // The three parts together form the key, each supplied by the application and limited
            // to 50 characters, so two items may share a KeyName in different sections.
            HasKey(x => new {x.Section, x.SubSection, x.KeyName});

            Property(x => x.Section).HasColumnName("Section").HasColumnType("nvarchar").IsRequired().HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.SubSection).HasColumnName("SubSection").HasColumnType("nvarchar").IsRequired().HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.KeyName).HasColumnName("KeyName").HasColumnType("nvarchar").IsRequired().HasMaxLength(50)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.ValueType).HasColumnName("ValueType").HasColumnType("smallint").IsRequired();
            // Short strings go here, capped at 256 characters.
            Property(x => x.ValueString).HasColumnName("ValueString").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.ValueBinary).HasColumnName("ValueBinary").HasColumnType("image").IsOptional().HasMaxLength(int.MaxValue);
            Property(x => x.ValueInt).HasColumnName("ValueInt").HasColumnType("int").IsOptional();
            Property(x => x.ValueLong).HasColumnName("ValueLong").HasColumnType("bigint").IsOptional();
            // decimal(18,4) keeps 4 places after the point and at most 14 before it, so a value
            // such as 12.34567 cannot be stored exactly.
            Property(x => x.ValueDecimal).HasColumnName("ValueDecimal").HasColumnType("decimal").IsOptional().HasPrecision(18, 4);
            Property(x => x.ValueGuid).HasColumnName("ValueGuid").HasColumnType("uniqueidentifier").IsOptional();
            // Legacy text column with IsUnicode(false), so it stores non-Unicode characters.
            Property(x => x.ValueText).HasColumnName("ValueText").HasColumnType("text").IsUnicode(false).IsOptional()
                .HasMaxLength(int.MaxValue);
            // SQL datetime accepts only dates from 1753 on, so an unset DateTime.MinValue cannot
            // be saved here.
            Property(x => x.ValueDateTime).HasColumnName("ValueDateTime").HasColumnType("datetime").IsOptional();
        }
    }
}
