/*
 * Maps the AbandonedVoiceMessage entity onto the AbandonedVoiceMessages table with Entity
 * Framework fluent configuration, using the dbo schema unless the caller passes another.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;


namespace IpPbx.Configuration.Controller.Mapping
{
    // AbandonedVoiceMessage
    public class AbandonedVoiceMessageMap : EntityTypeConfiguration<AbandonedVoiceMessage>
    {
        public AbandonedVoiceMessageMap() : this("dbo")
        {
        }

        public AbandonedVoiceMessageMap(string schema)
        {
            ToTable("AbandonedVoiceMessages", schema);
            // No single column identifies a row: the same file id and name with a different last
            // modification time is a separate row, and none of the three key values is generated
            // by the database.
            HasKey(x => new {x.FileId, x.Name, x.LastModification});
            Property(x => x.FileId).HasColumnName("FileID").HasColumnType("uniqueidentifier").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.LastModification).HasColumnName("LastModification").HasColumnType("datetime").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
