/*
 * Maps the UserForwardingConfig entity onto the UserForwardingView database view with Entity
 * Framework, so per-user forwarding, voicemail and call settings can be read as entities. Because
 * a view has no declared primary key, the mapping builds a composite key from five required
 * columns. The parameterless constructor supplies "dbo" as the schema. Columns outside the key are
 * mostly optional smallint, int, tinyint, bit or nvarchar values with explicit maximum lengths.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration; 
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.Mapping;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// "UserForwardingView" View mapping
    /// </summary>
    public class UserForwardingViewMap : EntityTypeConfiguration<UserForwardingConfig>
    {
        /// <summary>
        /// Defaults to the "dbo" schema.
        /// </summary>
        public UserForwardingViewMap() : this("dbo") { }

        public UserForwardingViewMap(string schema)
        {
            ToTable("UserForwardingView", schema);
            // EF identifies an entity by all five values together. Two view rows equal in all five
            // would be resolved to one tracked entity within a context, so the first row read
            // would be returned for both.
            HasKey(x => new { x.UserId, x.Name, x.VoiceMessageQuotaHandling, x.VoiceTranscriptionEnabled, x.LoginDeviceType, });
            // UserId is marked as generated by the store, so EF never includes it in an INSERT;
            // the other key columns are set to None, so their values come from the entity.
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // Name allows up to 80 characters here, longer than the 50-character Name columns in
            // the list tables.
            Property(x => x.Name)
                .HasColumnName("Name")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(80)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Each forwarding mode column is a nullable smallint paired with an nvarchar(30)
            // target number; the no-answer mode also has an int timeout.
            Property(x => x.DefaultFwd)
                .HasColumnName("DefaultFwd")
                .HasColumnType("smallint")
                .IsOptional();
            Property(x => x.DefaultFwdNum)
                .HasColumnName("DefaultFwdNum")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(30);
            Property(x => x.FwdOnBusy)
                .HasColumnName("FwdOnBusy")
                .HasColumnType("smallint")
                .IsOptional();
            Property(x => x.FwdOnBusyNumber)
                .HasColumnName("FwdOnBusyNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(30);
            Property(x => x.FwdOnNoAnswer)
                .HasColumnName("FwdOnNoAnswer")
                .HasColumnType("smallint")
                .IsOptional();
            Property(x => x.FwdOnNoAnswerNumber)
                .HasColumnName("FwdOnNoAnswerNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(30);
            Property(x => x.FwdOnNoAnswerTimeout)
                .HasColumnName("FwdOnNoAnswerTimeout")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VoiceMailFile)
                .HasColumnName("VoiceMailFile")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(512);
            Property(x => x.EnableParallelCalls)
                .HasColumnName("EnableParallelCalls")
                .HasColumnType("bit")
                .IsOptional();
            Property(x => x.MaxVoiceMailRecLen)
                .HasColumnName("MaxVoiceMailRecLen")
                .HasColumnType("int")
                .IsOptional();
            Property(x => x.VoiceMessageQuotaHandling)
                .HasColumnName("VoiceMessageQuotaHandling")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.VoiceTranscriptionEnabled)
                .HasColumnName("VoiceTranscriptionEnabled")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // EMailAddr allows up to 128 characters; EF validation rejects longer values on
            // SaveChanges.
            Property(x => x.EMailAddr)
                .HasColumnName("EMailAddr")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(128);
            Property(x => x.FwdSecCall)
                .HasColumnName("FwdSecCall")
                .HasColumnType("smallint")
                .IsOptional();
            Property(x => x.SecondCallEnabled)
                .HasColumnName("SecondCallEnabled")
                .HasColumnType("smallint")
                .IsOptional();
            // LoginDeviceType is a tinyint, so it holds values from 0 to 255; it is the last of
            // the five key columns and cannot be NULL.
            Property(x => x.LoginDeviceType)
                .HasColumnName("LoginDeviceType")
                .HasColumnType("tinyint")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.SuppressOwnNumber)
                .HasColumnName("SuppressOwnNumber")
                .HasColumnType("smallint")
                .IsOptional();
            Property(x => x.RecordingCodec)
                .HasColumnName("RecordingCodec")
                .HasColumnType("tinyint")
                .IsOptional();
        }
    }
}
