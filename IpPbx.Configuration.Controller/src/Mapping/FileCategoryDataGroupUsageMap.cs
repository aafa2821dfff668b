/*
 * Maps FileCategoryDataGroupUsage to its table. Each row holds an optional FileUsage value for one
 * combination of group, file category and file data location.
 */
using IpPbx.Configuration.Model.Info;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration.Configuration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FileCategoryDataGroupUsageMap : EntityTypeConfiguration<FileCategoryDataGroupUsage>
    {
        public FileCategoryDataGroupUsageMap()
            : this("dbo")
        {
        }

        public FileCategoryDataGroupUsageMap(string schema)
        {
            ToTable("FileCategoryDataGroupUsage", schema);
            HasKey(x => new { x.GroupId, x.Category, x.FileDataLocation });
            // No generated option is set here. EF6 makes only a single integer key an identity by
            // convention, so GroupId in this composite key is still supplied by the application.
            Property(x => x.GroupId).HasColumnName("GroupId").HasColumnType("int").IsRequired();
            Property(x => x.Category).HasColumnName("Category").HasColumnType("nvarchar").IsRequired().HasMaxLength(50).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // FileDataLocation is stored as a tinyint, so its values must fit in 0 to 255.
            Property(x => x.FileDataLocation).HasColumnName("FileDataLocation").HasColumnType("tinyint").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.FileUsage).HasColumnName("FileUsage").HasColumnType("bigint").IsOptional();
        }
    }
}
