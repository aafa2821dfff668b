/*
 * Entity Framework 6 fluent mapping that binds FileCategoryDataUsage to its table, keyed by a
 * category and a storage location, with an optional usage total and file count per pair.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.DataSource.Model;
using SWConfigDataSharedLib.Model.Extensions;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FileCategoryDataUsageMap : EntityTypeConfiguration<FileCategoryDataUsage>
    {
        /// <summary>
        /// Chains to the schema constructor with dbo, so all mapping rules live in one place.
        /// </summary>
        public FileCategoryDataUsageMap()
            : this("dbo")
        {
        }

        public FileCategoryDataUsageMap(string schema)
        {
            ToTable("FileCategoryDataUsage", schema);

            // Composite key: one row per category and location pair, both values supplied by the
            // application.
            HasKey(x => new { x.Category, x.FileDataLocation });

            Property(x => x.Category).HasColumnName("Category").HasColumnType("nvarchar").IsRequired().HasMaxLength(50).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // tinyint holds only 0 to 255, so the location value must fit that range.
            Property(x => x.FileDataLocation).HasColumnName("FileDataLocation").HasColumnType("tinyint").IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Both counters are optional, so a row can exist before any usage or count is known.
            Property(x => x.FileUsage).HasColumnName("FileUsage").HasColumnType("bigint").IsOptional();
            Property(x => x.FileCount).HasColumnName("FileCount").HasColumnType("int").IsOptional();
        }
    }
}
