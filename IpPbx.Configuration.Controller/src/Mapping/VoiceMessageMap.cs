/*
 * Configures the Entity Framework code-first mapping of the VoiceMessage entity to a VoiceMessage
 * table: its key, column names, SQL types, nullability and string lengths. The parameterless
 * constructor targets the dbo schema, and the other constructor takes any schema name. Both build
 * the whole configuration in one pass. Every nvarchar column carries an explicit maximum length,
 * and the date columns use datetime2.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class VoiceMessageMap : EntityTypeConfiguration<VoiceMessage>
    {
        /// <summary>
        /// Delegates to the schema constructor with dbo.
        /// </summary>
        public VoiceMessageMap()
            : this("dbo")
        {
        }

        public VoiceMessageMap(string schema)
        {
            ToTable("VoiceMessage", schema);
            HasKey(x => x.CallId);

            // DatabaseGeneratedOption.None means the database does not generate CallId. The value
            // set on the entity is inserted as is, so it must be assigned before saving and be
            // unique within the table.
            Property(x => x.CallId)
                .HasColumnName("CallId")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // UserId and GroupId are both optional, so the mapping lets a row have either, both or
            // neither.
            Property(x => x.UserId)
                .HasColumnName("UserId")
                .HasColumnType("int")
                .IsOptional();

            Property(x => x.GroupId)
                .HasColumnName("GroupId")
                .HasColumnType("int")
                .IsOptional();

            // FileId is a required uniqueidentifier column that may not be NULL.
            Property(x => x.FileId)
                .HasColumnName("FileId")
                .HasColumnType("uniqueidentifier")
                .IsRequired();

            // MimeType must be present and fit in 20 characters.
            Property(x => x.MimeType)
                .HasColumnName("MimeType")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(20);

            Property(x => x.Seconds)
                .HasColumnName("Seconds")
                .HasColumnType("int")
                .IsRequired();

            // datetime2 covers years 1 to 9999, so any DateTime value fits, unlike the narrower
            // datetime type.
            Property(x => x.LastModified)
                .HasColumnName("LastModified")
                .HasColumnType("datetime2")
                .IsRequired();

            // ViewedAt and ViewedBy are both optional and independent in this mapping, so either
            // can be NULL without the other.
            Property(x => x.ViewedAt)
                .HasColumnName("ViewedAt")
                .HasColumnType("datetime2")
                .IsOptional();

            Property(x => x.ViewedBy)
                .HasColumnName("ViewedBy")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);

            // Number columns allow 50 characters. CallingName allows 80, while CalledName and
            // ConnectedName allow 150.
            Property(x => x.CallingNumber)
                .HasColumnName("CallingNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.CallingName)
                .HasColumnName("CallingName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(80);

            Property(x => x.CalledNumber)
                .HasColumnName("CalledNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.CalledName)
                .HasColumnName("CalledName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(150);

            Property(x => x.ConnectedNumber)
                .HasColumnName("ConnectedNumber")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.ConnectedName)
                .HasColumnName("ConnectedName")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(150);

            Property(x => x.StartTime)
                .HasColumnName("StartTime")
                .HasColumnType("datetime2")
                .IsOptional();

            Property(x => x.EndTime)
                .HasColumnName("EndTime")
                .HasColumnType("datetime2")
                .IsOptional();

            // The three canonical number columns repeat the 50-character limit of the raw number
            // columns.
            Property(x => x.CallingNumberCanonical)
                .HasColumnName("CallingNumberCanonical")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.CalledNumberCanonical)
                .HasColumnName("CalledNumberCanonical")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.ConnectedNumberCanonical)
                .HasColumnName("ConnectedNumberCanonical")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(50);

            Property(x => x.Transcription)
                .HasColumnName("TranscriptionId")
                .HasColumnType("uniqueidentifier")
                .IsOptional();

            // TranscriptionState is required, so every row holds a value.
            Property(x => x.TranscriptionState)
                .HasColumnName("TranscriptionState")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.Transcription)
                .HasColumnName("Transcription")
                .HasColumnType("varbinary(max)")
                .IsOptional();

            // tinyint stores 0 to 255, and ConfidenceLevel may be NULL.
            Property(x => x.ConfidenceLevel)
                .HasColumnName("ConfidenceLevel")
                .HasColumnType("tinyint")
                .IsOptional();
        }
    }
}
