/*
 * Maps FileHash to the FileHashes table, storing one hash string of up to 80 characters for each
 * file GUID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    // ReSharper disable once UnusedMember.Global
    public class FileHashMap : EntityTypeConfiguration<FileHash>
    {
        public FileHashMap() : this("dbo")
        {
        }

        // ReSharper disable once MemberCanBePublic.Global
        public FileHashMap(string schema)
        {
            ToTable("FileHashes", schema);
            HasKey(x => x.FileId);
            // The application supplies FileId, so it can carry the same GUID as a FileData row; no
            // relationship between the two is configured here.
            Property(x => x.FileId).HasColumnName("FileId").HasColumnType("uniqueidentifier").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Hash).HasColumnName("Hash").HasColumnType("nvarchar").IsRequired().HasMaxLength(80);
        }
    }
}
