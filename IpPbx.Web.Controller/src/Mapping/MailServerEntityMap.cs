/*
 * Maps the mail server entity onto the MailServer table in a caller-chosen schema, dbo by default.
 * SmtpServer and VoiceMailSenderAddress are optional non-Unicode varchar columns of up to 128
 * characters each, both using maxLength1, and MailMode is a required tinyint.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class MailServerEntityMap : EntityTypeConfiguration<MailServerEntity>
    {
        #region Constructors

        public MailServerEntityMap() : this("dbo")
        {
        }

        public MailServerEntityMap(string schema)
        {
            ToTable("MailServer", schema);
            HasKey(x => x.EntryId);

            var maxLength1 = 128;

            Property(x => x.EntryId).IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity).HasColumnName("EntryID").HasColumnType("int");
            Property(x => x.SmtpServer).IsOptional().IsUnicode(false).HasMaxLength(maxLength1).HasColumnName("SmtpServer").HasColumnType("varchar");
            Property(x => x.VoiceMailSenderAddress).IsOptional().IsUnicode(false).HasMaxLength(maxLength1).HasColumnName("VoiceMailSenderAddress").HasColumnType("varchar");
            // With DatabaseGeneratedOption.None, the application must supply MailMode on insert,
            // because the database does not fill it.
            Property(x => x.MailMode).IsRequired().HasColumnName("MailMode").HasColumnType("tinyint").HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }

        #endregion
    }
}
