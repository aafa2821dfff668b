/*
 * Maps FileDataEntry to the FileData table, which holds a file's bytes together with a validity
 * flag and a last upload time, keyed by a GUID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    // ReSharper disable once UnusedMember.Global
    public class FileDataMap : EntityTypeConfiguration<FileDataEntry>
    {
        public FileDataMap() : this("dbo")
        {
        }

        // ReSharper disable once MemberCanBePublic.Global
        public FileDataMap(string schema)
        {
            ToTable("FileData", schema);
            HasKey(x => x.FileDataId);
            // The property FileDataId maps to the column FileDataID. The database does not
            // generate this GUID, so callers must assign it before inserting.
            Property(x => x.FileDataId).HasColumnName("FileDataID").HasColumnType("uniqueidentifier")
                .IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Valid).HasColumnName("Valid").HasColumnType("bit").IsRequired();
            // datetime, not datetimeoffset, so no time zone offset is stored with the upload time.
            Property(x => x.LastUploadTime).HasColumnName("LastUploadTime").HasColumnType("datetime")
                .IsRequired();
            // The binary column is optional, so a row can exist with no content.
            Property(x => x.FileData).HasColumnName("FileData").HasColumnType("varbinary(max)").IsOptional();
        }
    }
}
