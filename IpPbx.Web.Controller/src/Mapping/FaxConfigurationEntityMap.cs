/*
 * Maps the fax client configuration entity onto the FaxClientLocalConfig table, with SettingId as
 * a database-generated key. The station ID, the internal number and the four notification flags
 * are marked required, so they map to non-nullable columns and Entity Framework validation rejects
 * null values before saving.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class FaxConfigurationEntityMap : EntityTypeConfiguration<FaxConfigurationEntity>
    {
        #region Constructors

        public FaxConfigurationEntityMap()
        {
            // Primary Key
            HasKey(t => t.SettingId);

            // Properties
            Property(t => t.SettingId)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // Table & Column Mappings
            ToTable("FaxClientLocalConfig");
            Property(t => t.SettingId).HasColumnName("SettingID");
            Property(t => t.UserId).HasColumnName("UserID");
            // Each property keeps its own name as its column name, except FaxStationId, which is
            // stored in StationID.
            Property(t => t.FaxStationId).IsRequired().HasColumnName("StationID");
            Property(t => t.InternalNumber).IsRequired().HasColumnName("InternalNumber");
            Property(t => t.FailedNotificationToPrinterEnabled).IsRequired().HasColumnName("FailedNotificationToPrinterEnabled");
            Property(t => t.SucceedConfirmationToPrinterEnabled).IsRequired().HasColumnName("SucceedConfirmationToPrinterEnabled");
            Property(t => t.FailedNotificationToEmailEnabled).IsRequired().HasColumnName("FailedNotificationToEmailEnabled");
            Property(t => t.SucceedConfirmationToEmailEnabled).IsRequired().HasColumnName("SucceedConfirmationToEmailEnabled");
        }
        #endregion
    }
}
