/*
 * Configures how Entity Framework maps the CTI settings entity onto the CtiSettings table. EntryId
 * is the key and is generated by the database, ControlledNumber is capped at 126 characters, and
 * every property gets an explicit column name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class CtiConfigurationEntityMap : EntityTypeConfiguration<CtiConfigurationEntity>
    {
        #region Constructors

        public CtiConfigurationEntityMap()
        {
            // Primary Key
            HasKey(t => t.EntryId);

            // Properties
            Property(t => t.EntryId)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.ControlledNumber)
                .HasMaxLength(126);

            // Table & Column Mappings
            ToTable("CtiSettings");
            Property(t => t.EntryId).HasColumnName("EntryID");
            Property(t => t.UserId).HasColumnName("UserID");
            Property(t => t.ControlledNumber).HasColumnName("ControlledNumber");
            // IsDeliveryTo3pccEnabled is stored in the EnableDeliveryTo3pcc column, so raw SQL and
            // migrations must use the column name, not the property name.
            Property(t => t.IsDeliveryTo3pccEnabled).HasColumnName("EnableDeliveryTo3pcc");
            Property(t => t.UseAsSystemPhone).HasColumnName("UseAsSystemPhone");
            Property(t => t.Use3pccAllowed).HasColumnName("Use3pccAllowed");
        }
        #endregion
    }
}
