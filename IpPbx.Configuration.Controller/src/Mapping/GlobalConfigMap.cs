/*
 * Maps the GlobalConfig entity onto a single database table through Entity Framework's fluent
 * configuration, fixing its table, key, column names, SQL types, nullability and string lengths.
 * All of the work is done in the constructor, which records the settings on this configuration
 * object. Entity Framework reads them when it builds its model. The parameterless constructor only
 * chains to the schema-taking one, so both paths produce the same column layout. No data is read
 * or written here. The code only describes how GlobalConfig properties and table columns
 * correspond when other code queries or saves entities.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// Deriving from EntityTypeConfiguration of GlobalConfig ties every call below to that one
    /// entity type. Each Property call picks a GlobalConfig member by lambda and chains facets onto
    /// it. HasColumnName gives the stored column, HasColumnType the SQL type, IsRequired or
    /// IsOptional the nullability, and HasMaxLength and IsUnicode the string limits. Adding or
    /// renaming a GlobalConfig property needs a matching Property line here. Otherwise the column
    /// name or type falls back to convention and may not match the existing table.
    /// </summary>
    public class GlobalConfigMap : EntityTypeConfiguration<GlobalConfig>
    {
        /// <summary>
        /// Uses "dbo" as the schema by passing it to the other constructor, so code that needs no
        /// particular schema gets the table as dbo.GlobalConfig. Because the chained constructor
        /// runs all the mapping, any change to columns belongs there and not here. A caller that
        /// passes "dbo" explicitly ends up with exactly the same configuration as one that uses
        /// this overload.
        /// </summary>
        public GlobalConfigMap()
            : this("dbo")
        {
        }

        /// <summary>
        /// The schema argument affects only where the table lives. Every column mapping below is
        /// the same whatever schema is given, so one entity layout can be pointed at a table in
        /// another schema. String facets carry the storage rules. IsUnicode(false) pairs with
        /// varchar so values are handled as non-Unicode text, while nvarchar columns keep the
        /// default Unicode handling. HasMaxLength sets the limit that Entity Framework's save
        /// validation checks. For example, NumberRangeStart is varchar(10), so a ten-character
        /// value passes and an eleven-character one is rejected before any SQL is sent.
        /// </summary>
        public GlobalConfigMap(string schema)
        {
            // Binds the entity to the table named GlobalConfig in the given schema; passing "dbo"
            // yields dbo.GlobalConfig. Column names come from HasColumnName rather than from
            // property names. That is how SmtpCredentialsId is stored in the column
            // SMTPCredentialsId and DefaultPasswordPolicyEnabled in the column
            // DefaultPasswordPolicyEnabled. A property can therefore be renamed in code without
            // touching the table, as long as its HasColumnName value stays the same.
            this.ToTable("GlobalConfig", schema);
            // EntryID is the entity key, so the context's change tracking treats two GlobalConfig
            // objects with the same EntryID as one row. Its Identity option below means the
            // database assigns the value, so EntryID is left out of INSERT statements and read
            // back after the insert. A value set on a new entity before saving is not what ends up
            // stored. Other columns are marked IsRequired and become NOT NULL, for example
            // LCREnabled and TenantDomain. Required strings such as TenantDomain must be non-null
            // when saving, while IsOptional columns such as StunServerPort accept nulls.
            this.HasKey(x => x.EntryID);

            // EntryID
            this.Property(x => x.EntryID).HasColumnName("EntryID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            // NumberRangeStart
            this.Property(x => x.NumberRangeStart).HasColumnName("NumberRangeStart").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(10);

            // NumberRangeEnd
            this.Property(x => x.NumberRangeEnd).HasColumnName("NumberRangeEnd").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(10);

            // DefaultVoiceMailFile
            this.Property(x => x.DefaultVoiceMailFile).HasColumnName("DefaultVoiceMailFile").HasColumnType("nvarchar").IsOptional().HasMaxLength(512);

            // VoiceMailRecCodec
            this.Property(x => x.VoiceMailRecCodec).HasColumnName("VoiceMailRecCodec").HasColumnType("tinyint").IsOptional();

            // DefaultRedialListLen
            this.Property(x => x.DefaultRedialListLen).HasColumnName("DefaultRedialListLen").HasColumnType("int").IsOptional();

            // DefaultPhoneCallListLen
            this.Property(x => x.DefaultPhoneCallListLen).HasColumnName("DefaultPhoneCallListLen").HasColumnType("int").IsOptional();

            // LCROwnProviderRateId
            this.Property(x => x.LCROwnProviderRateId).HasColumnName("LCROwnProviderRateId").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(10);

            // LCREnabled
            this.Property(x => x.LCREnabled).HasColumnName("LCREnabled").HasColumnType("bit").IsRequired();

            // MailServer
            this.Property(x => x.MailServer).HasColumnName("MailServer").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(128);

            // SMTPUser
            this.Property(x => x.SMTPUser).HasColumnName("SMTPUser").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);

            // SMTPPassword
            this.Property(x => x.SMTPPassword).HasColumnName("SMTPPassword").HasColumnType("varbinary").IsOptional().HasMaxLength(64);

            // UseSMTPAuthentication
            this.Property(x => x.UseSMTPAuthentication).HasColumnName("UseSMTPAuthentication").HasColumnType("bit").IsRequired();

            // VoiceMailSenderAddress
            this.Property(x => x.VoiceMailSenderAddress).HasColumnName("VoiceMailSenderAddress").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(128);

            // HoldMusicFile
            this.Property(x => x.HoldMusicFile).HasColumnName("HoldMusicFile").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(512);

            // LogCDRMode
            this.Property(x => x.LogCDRMode).HasColumnName("LogCDRMode").HasColumnType("tinyint").IsRequired();

            // CDRFileFolder
            this.Property(x => x.CDRFileFolder).HasColumnName("CDRFileFolder").HasColumnType("nvarchar").IsOptional().HasMaxLength(512);

            // MaxCDRFileSize
            this.Property(x => x.MaxCDRFileSize).HasColumnName("MaxCDRFileSize").HasColumnType("int").IsOptional();

            // DefaultSkinFileName
            this.Property(x => x.DefaultSkinFileName).HasColumnName("DefaultSkinFileName").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);

            // ChargingUnitValue
            this.Property(x => x.ChargingUnitValue).HasColumnName("ChargingUnitValue").HasColumnType("real").IsOptional();

            // ChargingUnitCurrency
            this.Property(x => x.ChargingUnitCurrency).HasColumnName("ChargingUnitCurrency").HasColumnType("nvarchar").IsOptional().HasMaxLength(5);

            // VoicemailRetrievalDefaultSSL
            this.Property(x => x.VoicemailRetrievalDefaultSSL).HasColumnName("VoicemailRetrievalDefaultSSL").HasColumnType("bit").IsRequired();

            // LastCallId
            this.Property(x => x.LastCallId).HasColumnName("LastCallId").HasColumnType("int").IsOptional();

            // LastCDRFileId
            this.Property(x => x.LastCDRFileId).HasColumnName("LastCDRFileId").HasColumnType("int").IsOptional();

            // HoldmusicVolume
            this.Property(x => x.HoldmusicVolume).HasColumnName("HoldmusicVolume").HasColumnType("smallint").IsOptional();

            // SIPAuthMode
            this.Property(x => x.SIPAuthMode).HasColumnName("SIPAuthMode").HasColumnType("tinyint").IsRequired();

            // LoginDeviceType
            this.Property(x => x.LoginDeviceType).HasColumnName("LoginDeviceType").HasColumnType("tinyint").IsRequired();

            // NonDeliverableNumber
            this.Property(x => x.NonDeliverableNumber).HasColumnName("NonDeliverableNumber").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(30);

            // CDRDBConn
            this.Property(x => x.CDRDBConn).HasColumnName("CDRDBConn").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(128);

            // HiddenCDRNumberDigits
            this.Property(x => x.HiddenCDRNumberDigits).HasColumnName("HiddenCDRNumberDigits").HasColumnType("tinyint").IsRequired();

            // SmtpWithTls
            this.Property(x => x.SmtpWithTls).HasColumnName("SmtpWithTls").HasColumnType("bit").IsRequired();

            // SmtpPort
            this.Property(x => x.SmtpPort).HasColumnName("SmtpPort").HasColumnType("int").IsRequired();

            // RecEnabled
            this.Property(x => x.RecEnabled).HasColumnName("RecEnabled").HasColumnType("bit").IsOptional();

            // RecFolder
            this.Property(x => x.RecFolder).HasColumnName("RecFolder").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);

            // RecCodec
            this.Property(x => x.RecCodec).HasColumnName("RecCodec").HasColumnType("tinyint").IsOptional();

            // RecDTMFOn
            this.Property(x => x.RecDTMFOn).HasColumnName("RecDTMFOn").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(10);

            // RecDTMFOff
            this.Property(x => x.RecDTMFOff).HasColumnName("RecDTMFOff").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(10);

            // RecAll
            this.Property(x => x.RecAll).HasColumnName("RecAll").HasColumnType("bit").IsOptional();

            // RecAutoNumbers
            this.Property(x => x.RecAutoNumbers).HasColumnName("RecAutoNumbers").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);

            // RecDirections
            this.Property(x => x.RecDirections).HasColumnName("RecDirections").HasColumnType("tinyint").IsOptional();

            // DefaultSIPRealm
            this.Property(x => x.DefaultSIPRealm).HasColumnName("DefaultSIPRealm").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);

            // DefaultConversationRecordingPath
            this.Property(x => x.DefaultConversationRecordingPath).HasColumnName("DefaultConversationRecordingPath").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);

            // StunServer
            this.Property(x => x.StunServer).HasColumnName("StunServer").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);

            // StunServerPort
            this.Property(x => x.StunServerPort).HasColumnName("StunServerPort").HasColumnType("smallint").IsOptional();

            // MediaEncryptionType
            this.Property(x => x.MediaEncryptionType).HasColumnName("MediaEncryptionType").HasColumnType("smallint").IsRequired();

            // TransparentCodecModeDisabled
            this.Property(x => x.TransparentCodecModeDisabled).HasColumnName("TransparentCodecModeDisabled").HasColumnType("bit").IsRequired();

            // Default_CodecG711
            this.Property(x => x.Default_CodecG711).HasColumnName("Default_CodecG711").HasColumnType("bit").IsRequired();

            // Default_CodecG711_A_law
            this.Property(x => x.Default_CodecG711_A_law).HasColumnName("Default_CodecG711_A_law").HasColumnType("bit").IsRequired();

            // Default_CodecG722
            this.Property(x => x.Default_CodecG722).HasColumnName("Default_CodecG722").HasColumnType("bit").IsRequired();

            // Default_CodecG729
            this.Property(x => x.Default_CodecG729).HasColumnName("Default_CodecG729").HasColumnType("bit").IsRequired();

            // Default_CodecT38
            this.Property(x => x.Default_CodecT38).HasColumnName("Default_CodecT38").HasColumnType("bit").IsRequired();

            // Default_CodecTransparentMode
            this.Property(x => x.Default_CodecTransparentMode).HasColumnName("Default_CodecTransparentMode").HasColumnType("bit").IsRequired();

            // DefaultPasswordPolicy
            this.Property(x => x.DefaultPasswordPolicyEnabled).HasColumnName("DefaultPasswordPolicyEnabled").HasColumnType("tinyint").IsRequired();

            // DefaultInitialPasswordExpiration
            this.Property(x => x.DefaultInitialPasswordExpiration).HasColumnName("DefaultInitialPasswordExpiration").HasColumnType("tinyint").IsRequired();

            // MaxFailedLoginAttempts
            this.Property(x => x.MaxFailedLoginAttempts).HasColumnName("MaxFailedLoginAttempts").HasColumnType("smallint").IsRequired();

            // CDRFileRotation
            this.Property(x => x.CDRFileRotation).HasColumnName("CDRFileRotation").HasColumnType("bit").IsRequired();

            // CDRFileRotationLastWrite
            this.Property(x => x.CDRFileRotationLastWrite).HasColumnName("CDRFileRotationLastWrite").HasColumnType("datetime").IsOptional();

            // CDRFileRotationPostfix
            this.Property(x => x.CDRFileRotationPostfix).HasColumnName("CDRFileRotationPostfix").HasColumnType("datetime").IsOptional();

            // TenantDomain
            this.Property(x => x.TenantDomain).HasColumnName("TenantDomain").HasColumnType("nvarchar").IsRequired().HasMaxLength(120);

            // CDRRetentionDays
            this.Property(x => x.CDRRetentionDays).HasColumnName("CDRRetentionDays").HasColumnType("int").IsRequired();

            // CDRRetentionMaxDays
            this.Property(x => x.CDRRetentionMaxDays).HasColumnName("CDRRetentionMaxDays").HasColumnType("int").IsRequired();

            // MessagingSystem
            this.Property(x => x.MessagingSystem).HasColumnName("MessagingSystem").HasColumnType("int").IsRequired();

            // RecordingsRetentionDays
            this.Property(x => x.RecordingsRetentionDays).HasColumnName("RecordingsRetentionDays").HasColumnType("int").IsOptional();

            // RecordingsRetentionMaxDays
            this.Property(x => x.RecordingsRetentionMaxDays).HasColumnName("RecordingsRetentionMaxDays").HasColumnType("int").IsOptional();

            // S3Url
            this.Property(x => x.S3Url).HasColumnName("S3Url").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);

            // S3CredentialId
            this.Property(x => x.S3CredentialId).HasColumnName("S3CredentialId").HasColumnType("int").IsOptional();

            // VoiceMessageRetentionDays
            this.Property(x => x.VoiceMessageRetentionDays).HasColumnName("VoiceMessageRetentionDays").HasColumnType("int").IsOptional();

            // VoiceMessageRetentionMaxDays
            this.Property(x => x.VoiceMessageRetentionMaxDays).HasColumnName("VoiceMessageRetentionMaxDays").HasColumnType("int").IsOptional();

            // VoiceMessageQuotaInMegaBytes
            this.Property(x => x.VoiceMessageQuotaInMegaBytes).HasColumnName("VoiceMessageQuotaInMegaBytes").HasColumnType("int").IsRequired();

            // VoiceMessageMaxQuotaInMegaBytes
            this.Property(x => x.VoiceMessageMaxQuotaInMegaBytes).HasColumnName("VoiceMessageMaxQuotaInMegaBytes").HasColumnType("int").IsRequired();

            // GroupVoiceMessageQuotaInMegaBytes
            this.Property(x => x.GroupVoiceMessageQuotaInMegaBytes).HasColumnName("GroupVoiceMessageQuotaInMegaBytes").HasColumnType("int").IsRequired();

            // GroupVoiceMessageMaxQuotaInMegaBytes
            this.Property(x => x.GroupVoiceMessageMaxQuotaInMegaBytes).HasColumnName("GroupVoiceMessageMaxQuotaInMegaBytes").HasColumnType("int").IsRequired();

            // ServerDefaultAppMode
            this.Property(x => x.ServerDefaultAppMode).HasColumnName("ServerDefaultAppMode").HasColumnType("int").IsRequired();

            // ServerDefaultVoiceTranscriptionEnabled
            this.Property(x => x.ServerDefaultVoiceTranscriptionEnabled).HasColumnName("ServerDefaultVoiceTranscriptionEnabled").HasColumnType("int").IsRequired();

            // SMTPCredentialsId
            this.Property(x => x.SmtpCredentialsId).HasColumnName("SMTPCredentialsId").HasColumnType("int").IsOptional();

            // MailMode
            this.Property(x => x.MailMode).HasColumnName("MailMode").HasColumnType("tinyint").IsRequired();
        }
    }
}
