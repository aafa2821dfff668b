/*
 * Maps the global configuration entity onto the GlobalConfig table in a caller-chosen schema, with
 * EntryId as a database-generated int key. MessagingSystem and
 * ServerDefaultVoiceTranscriptionEnabled are required int columns, while MailServer has only its
 * column name set.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class GlobalConfigEntityMap : EntityTypeConfiguration<GlobalConfigEntity>
    {
        #region Constructors

        /// <summary>
        /// The parameterless constructor places the table in the dbo schema; use the other
        /// constructor to choose a different schema.
        /// </summary>
        public GlobalConfigEntityMap() : this("dbo")
        {
        }

        public GlobalConfigEntityMap(string schema)
        {
            ToTable("GlobalConfig", schema);
            HasKey(x => x.EntryId);

            Property(x => x.EntryId).IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity).HasColumnName("EntryID").HasColumnType("int");
            Property(x => x.MessagingSystem).IsRequired().HasColumnName("MessagingSystem").HasColumnType("int");
            Property(x => x.MailServer).HasColumnName("MailServer");
            Property(x => x.ServerDefaultVoiceTranscriptionEnabled).IsRequired().HasColumnName("ServerDefaultVoiceTranscriptionEnabled").HasColumnType("int");
        }

        #endregion
    }
}
