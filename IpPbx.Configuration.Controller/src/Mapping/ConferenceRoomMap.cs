/*
 * Maps ConferenceRoom to the ConferenceRoom table in a chosen schema, defaulting to dbo. It has a
 * database-set Id, a required UserID and an optional non-Unicode Number of up to 30 characters.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ConferenceRoomMap : EntityTypeConfiguration<ConferenceRoom>
    {
        public ConferenceRoomMap() : this("dbo") { }

        public ConferenceRoomMap(string schema)
        {
            // Properties
            this.HasKey(x => x.Id);
            // Computed means Entity Framework never sends Id on insert or update and reads the
            // database's value back after saving.
            this.Property(x => x.Id)
                .HasColumnName("Id")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Computed);

            // Because of None, the caller must set UserID before saving.
            this.Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            this.Property(x => x.Number)
                .HasColumnName("Number")
                .HasColumnType("varchar")
                .IsOptional()
                .HasMaxLength(30)
                .IsUnicode(false);

            this.ToTable("ConferenceRoom", schema);
        }
    }
}
