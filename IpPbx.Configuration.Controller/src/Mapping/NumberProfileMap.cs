/*
 * Maps the number-profile entity onto the NumberProfilesV2 table for Entity Framework 6, with a
 * database-generated integer key and required profile, file and origin columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class NumberProfileMap : EntityTypeConfiguration<NumberProfile>
    {
        public NumberProfileMap()
            : this("dbo")
        {
        }

        public NumberProfileMap(string schema)
        {
            // The table name has a V2 suffix that the entity name lacks, so renaming either side
            // means updating this string.
            ToTable("NumberProfilesV2", schema);
            HasKey(x => x.NumberProfileId);

            Property(x => x.NumberProfileId)
                .HasColumnName(@"NumberProfileID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.ProfileId)
                .HasColumnName(@"ProfileID")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(30);
            Property(x => x.ProfileName)
                .HasColumnName(@"ProfileName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(30);
            Property(x => x.FileId)
                .HasColumnName(@"FileID")
                .HasColumnType("int")
                .IsRequired();
            // Node is stored as a non-Unicode text column, and the int.MaxValue length leaves
            // Entity Framework no practical length check on it.
            Property(x => x.Node)
                .HasColumnName(@"Node")
                .HasColumnType("text")
                .IsRequired()
                .IsUnicode(false)
                .HasMaxLength(int.MaxValue);
            Property(x => x.Origin)
                .HasColumnName(@"Origin")
                .HasColumnType("int")
                .IsRequired();
            // OriginDate is the only optional column here, so it maps to a value that may be null
            // or left unset.
            Property(x => x.OriginDate)
                .HasColumnName(@"OriginDate")
                .HasColumnType("datetimeoffset")
                .IsOptional();
        }
    }
}
