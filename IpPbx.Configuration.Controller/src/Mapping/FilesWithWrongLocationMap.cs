/*
 * Maps the FilesWithWrongLocation entity onto the table of the same name for Entity Framework 6,
 * in the dbo schema unless another schema is passed to the second constructor.
 */
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Common;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FilesWithWrongLocationMap : EntityTypeConfiguration<FilesWithWrongLocation>
    {
        public FilesWithWrongLocationMap() 
            : this("dbo")
        {
        }

        public FilesWithWrongLocationMap(string schema)
        {
            ToTable("FilesWithWrongLocation", schema);
            // The composite key spans all three columns, so one file may have several rows that
            // differ in Expected or Actual, but a repeated FileId, Expected and Actual triple is a
            // duplicate key.
            HasKey(x => new {x.FileId, x.Expected, x.Actual});
            Property(x => x.FileId).HasColumnName("FileID").HasColumnType("uniqueidentifier").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Expected).HasColumnName("Expected").HasColumnType("tinyint").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Actual).HasColumnName("Actual").HasColumnType("tinyint").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
