/*
 * Maps mail server settings to the MailServer table for Entity Framework 6, keyed on an EntryId
 * that the database generates. SMTP host, port, TLS, authentication flag, sender address and mail
 * mode become columns. The related credentials object is left out of the model, and only its id is
 * stored.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using System.Data.Entity.ModelConfiguration;
    using Model;
    
    
    /// <summary>
    /// EntityTypeConfiguration for MailServer.
    /// </summary>
    public class MailServerMap : EntityTypeConfiguration<MailServer>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MailServerMap"/> class.
        /// </summary>
        public MailServerMap() : this("dbo")
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MailServerMap"/> class.
        /// </summary>
        /// <param name="schema">The schema to use.</param>
        public MailServerMap(string schema)
        {
            this.ToTable("MailServer", schema);
            HasKey((x)=> new {x.EntryId });

            this.Property(x => x.EntryId).HasColumnName(@"EntryID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // SmtpServer and VoiceMailSenderAddress are optional, so null is stored as NULL; when
            // set, each is varchar limited to 128 characters.
            this.Property(x => x.SmtpServer).HasColumnName(@"SmtpServer").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(128);
            this.Property(x => x.SmtpCredentialsId).HasColumnName(@"SmtpCredentialsId").HasColumnType("int").IsOptional();
            this.Property(x => x.UseSmtpAuthentication).HasColumnName(@"UseSmtpAuthentication").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.VoiceMailSenderAddress).HasColumnName(@"VoiceMailSenderAddress").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(128);
            this.Property(x => x.SmtpPort).HasColumnName(@"SmtpPort").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            this.Property(x => x.SmtpWithTls).HasColumnName(@"SmtpWithTls").HasColumnType("bit").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // MailMode is a tinyint column, so it can hold only values from 0 to 255.
            this.Property(x => x.MailMode).HasColumnName(@"MailMode").HasColumnType("tinyint").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            // Ignoring SmtpCredentials keeps EF from mapping it to a column or a relationship, so
            // it is neither loaded nor saved with the row. SmtpCredentialsId, which may be NULL,
            // is the only persisted link.
            this.Ignore(x => x.SmtpCredentials);
       }
    }
}
