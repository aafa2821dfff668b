/*
 * Maps the read-side TrunkRecordingViewEntry onto the TrunkRecordingView database object, with one
 * row per trunk recording. Each row carries call direction, trunk name, UTC start and end times, a
 * duration, address, canonical address and name for the internal, origination and remote parties,
 * plus four nullable file columns. The parameterless constructor passes "dbo" to the schema-taking
 * one.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class TrunkRecordingViewMap : EntityTypeConfiguration<TrunkRecordingViewEntry>
    {
        public TrunkRecordingViewMap()
            : this("dbo")
        {
        }

        /// <summary>
        /// The schema parameter lets the same mapping target a non-default schema. Every column
        /// name, type and length below must match the view's definition, because EF reads rows
        /// using exactly these names.
        /// </summary>
        public TrunkRecordingViewMap(string schema)
        {
            ToTable("TrunkRecordingView", schema);
            // The key is a one-member anonymous type, so it works as a single-column key on
            // TrunkRecordingId. EF uses the key for identity resolution, so if the view returned
            // two rows with the same id, a tracked query would hand back the same entity for both.
            HasKey(x => new {  x.TrunkRecordingId});

            // With None, EF treats the id as a value carried by the row itself rather than one
            // produced by the database on insert.
            Property(x => x.TrunkRecordingId)
                .HasColumnName("TrunkRecordingId")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.CallDirection)
                .HasColumnName("CallDirection")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.TrunkName)
                .HasColumnName("TrunkName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // The datetime type stores no offset, so StartTimeUtc and EndTimeUtc are UTC only
            // because of the values the view returns. LastDownloadedAt, by contrast, is a
            // datetimeoffset.
            Property(x => x.StartTimeUtc)
                .HasColumnName("StartTimeUtc")
                .HasColumnType("datetime")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.EndTimeUtc)
                .HasColumnName("EndTimeUtc")
                .HasColumnType("datetime")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // The duration is read as a stored int; this mapping does not derive it from
            // StartTimeUtc and EndTimeUtc.
            Property(x => x.DurationInSeconds)
                .HasColumnName("DurationInSeconds")
                .HasColumnType("int")
                .IsRequired();

            // Each party is described by three columns: an address, its canonical form and a
            // display name. All of them are declared as required nvarchar(50).
            Property(x => x.InternalAddress)
                .HasColumnName("InternalAddress")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.InternalAddressCanonical)
                .HasColumnName("InternalAddressCanonical")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.InternalName)
                .HasColumnName("InternalName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.OriginationAddress)
                .HasColumnName("OriginationAddress")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.OriginationAddressCanonical)
                .HasColumnName("OriginationAddressCanonical")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.OriginationName)
                .HasColumnName("OriginationName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.RemoteAddress)
                .HasColumnName("RemoteAddress")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.RemoteAddressCanonical)
                .HasColumnName("RemoteAddressCanonical")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            Property(x => x.RemoteName)
                .HasColumnName("RemoteName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(50)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // The column is spelled FileID while the property is FileId, and this explicit name is
            // what links them. From here on the four columns are nullable, so FileId, Name,
            // OriginalFileSize and LastDownloadedAt must accept null for rows where the view
            // returns none.
            Property(x => x.FileId)
                .HasColumnName("FileID")
                .HasColumnType("uniqueidentifier")
                .IsOptional();

            Property(x => x.Name)
                .HasColumnName("Name")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(256);

            Property(x => x.OriginalFileSize)
                .HasColumnName("OriginalFileSize")
                .HasColumnType("int")
                .IsOptional();

            // The datetimeoffset type keeps the offset the value was written with, so
            // LastDownloadedAt round-trips without depending on a UTC convention.
            Property(x => x.LastDownloadedAt)
                .HasColumnName("LastDownloadedAt")
                .HasColumnType("datetimeoffset")
                .IsOptional();
        }
    }
}
