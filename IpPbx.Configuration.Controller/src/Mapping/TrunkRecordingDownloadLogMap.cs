/*
 * Maps the download log entity onto the TrunkRecordingDownloadLog table using Entity Framework's
 * fluent configuration, fixing each property's column name, SQL type, nullability and length. The
 * parameterless constructor passes "dbo" to the schema-taking one, so both build the same mapping.
 */
using IpPbx.Configuration.Model.Entities;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class TrunkRecordingDownloadLogMap : EntityTypeConfiguration<TrunkRecordingLogEntry>
    {
        public TrunkRecordingDownloadLogMap()
            : this("dbo")
        {
        }

        public TrunkRecordingDownloadLogMap(string schema)
        {
            ToTable("TrunkRecordingDownloadLog", schema);

            HasKey(x => x.Id);
            // Identity means SQL Server assigns Id on insert and Entity Framework reads it back
            // after SaveChanges, so a new entry keeps its default Id until it has been saved.
            Property(x => x.Id)
                .HasColumnName("Id")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(x => x.LoggedAction)
                .HasColumnName("LoggedAction")
                .HasColumnType("int")
                .IsRequired();

            // Optional makes this column nullable, so an entry can be stored without a recording
            // id, while CallId below must always be present.
            Property(x => x.TrunkRecordingId)
                .HasColumnName("TrunkRecordingId")
                .HasColumnType("int")
                .IsOptional();

            Property(x => x.CallId)
                .HasColumnName("CallId")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.FileName)
                .HasColumnName("FileName")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(128);

            Property(x => x.Date)
                .HasColumnName("Date")
                .HasColumnType("datetimeoffset")
                .IsRequired();

            Property(x => x.Username)
                .HasColumnName("Username")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(150);
        }
    }
}
