/*
 * Maps the file-category entity onto the FileCategories table for Entity Framework 6, keyed by its
 * category name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Common;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FileCategoryMap : EntityTypeConfiguration<FileCategory>
    {
        public FileCategoryMap()
            : this("dbo")
        {
        }

        public FileCategoryMap(string schema)
        {
            ToTable("FileCategories", schema);
            // The Category string is the whole key, and the database does not generate it, so
            // callers must set it before inserting.
            HasKey(x => x.Category);

            Property(x => x.Category)
                .HasColumnName(@"Category")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.FileDataLocation)
                .HasColumnName(@"FileDataLocation")
                .HasColumnType("tinyint")
                .IsRequired();
        }
    }
}
