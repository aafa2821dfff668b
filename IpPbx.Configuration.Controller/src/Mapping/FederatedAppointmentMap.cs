/*
 * Configures how Entity Framework maps FederatedAppointment objects onto the FederatedAppointments
 * table, fixing column names, SQL types, nullability and string length limits. The parameterless
 * constructor passes dbo to the schema-taking one, so every mapping rule lives in a single
 * constructor and another schema only changes the table's owner.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedAppointmentMap : EntityTypeConfiguration<FederatedAppointment>
    {
        public FederatedAppointmentMap() : this("dbo") { }

        public FederatedAppointmentMap(string schema)
        {
            ToTable("FederatedAppointments", schema);
            HasKey(x => x.Id);
            // Id is an identity column, so SQL Server assigns it on insert and EF reads it back
            // afterwards; a value set before saving is not written.
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.EventId).HasColumnName("EventId").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(250);
            Property(x => x.UserOid).HasColumnName("UserOid").HasColumnType("nvarchar").IsRequired()
                .HasMaxLength(50);
            Property(x => x.Header).HasColumnName("Header").HasColumnType("nvarchar").IsRequired()
                .HasMaxLength(1265);
            // SeriesMasterId is the only column in this table that may be NULL; every other
            // property must be set before saving.
            Property(t => t.SeriesMasterId).HasColumnName("SeriesMasterId").HasColumnType("nvarchar")
                .IsOptional().HasMaxLength(250);
            // datetimeoffset keeps each time's UTC offset alongside the value.
            Property(x => x.StartTime).HasColumnName("StartTime").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.EndTime).HasColumnName("EndTime").HasColumnType("datetimeoffset").IsRequired();
            // ShowAs, Sensitivity and Type are stored as plain int columns.
            Property(x => x.ShowAs).HasColumnName("ShowAs").HasColumnType("int").IsRequired();
            Property(x => x.Sensitivity).HasColumnName("Sensitivity").HasColumnType("int").IsRequired();
            Property(x => x.Type).HasColumnName("Type").HasColumnType("int").IsRequired();
        }
    }
}
