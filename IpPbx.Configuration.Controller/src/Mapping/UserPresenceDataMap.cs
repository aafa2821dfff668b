/*
 * Maps UserPresenceData to the UserPresenceData table for Entity Framework 6, keyed by UserID. It
 * holds away and do-not-disturb flags, optional away and appointment texts with optional expiry
 * times, and two required flags about federated appointments. The Appointments property is left
 * out of the mapping entirely.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserPresenceDataMap : EntityTypeConfiguration<UserPresenceData>
    {
        public UserPresenceDataMap() 
            : this("dbo")
        {
        }

        public UserPresenceDataMap(string schema)
        {
            ToTable("UserPresenceData", schema);
            HasKey(x => x.UserId);

            // DatabaseGeneratedOption.None means the key is the user id supplied by the caller,
            // not generated, so at most one presence row exists for each user.
            Property(x => x.UserId)
                .HasColumnName("UserID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.IsAway)
                .HasColumnName("IsAway")
                .HasColumnType("bit")
                .IsRequired();
            Property(x => x.DoNotDisturb)
                .HasColumnName("DoNotDisturb")
                .HasColumnType("bit")
                .IsRequired();
            Property(x => x.AwayText)
                .HasColumnName("AwayText")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(512);
            // Plain datetime stores no offset, unlike the datetimeoffset columns in other maps,
            // and IsOptional allows NULL.
            Property(x => x.ExpirationDate)
                .HasColumnName("ExpirationDate")
                .HasColumnType("datetime")
                .IsOptional();
            Property(x => x.AppointmentText)
                .HasColumnName("AppointmentText")
                .HasColumnType("nvarchar")
                .IsOptional()
                .HasMaxLength(512);
            Property(x => x.AppointmentExpirationDate)
                .HasColumnName("AppointmentExpirationDate")
                .HasColumnType("datetime")
                .IsOptional();
            Property(x => x.ShowMeAwayFromFederatedAppointments)
                .HasColumnName("ShowMeAwayFromFederatedAppointments")
                .HasColumnType("bit")
                .IsRequired();
            Property(x => x.ShowFederatedAppointmentAsAwayText)
                .HasColumnName("ShowFederatedAppointmentAsAwayText")
                .HasColumnType("bit")
                .IsRequired();
            // Ignore removes Appointments from the model, so its value is neither read from nor
            // written to the table.
            Ignore(t => t.Appointments);
        }
    }
}
