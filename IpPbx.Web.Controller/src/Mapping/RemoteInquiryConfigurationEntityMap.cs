/*
 * Maps the remote inquiry configuration entity onto ClientRemoteInquiryConfigurationView, keyed by
 * UserId in the UserID column, with a PIN of at most 256 characters.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class RemoteInquiryConfigurationEntityMap : EntityTypeConfiguration<RemoteInquiryConfigurationEntity>
    {
        #region Constructors

        public RemoteInquiryConfigurationEntityMap()
        {
            // Primary Key
            HasKey(t => t.UserId);

            // Properties
            Property(t => t.PIN)
                .HasMaxLength(256);

            // Table & Column Mappings
            ToTable("ClientRemoteInquiryConfigurationView");
            // Because UserId is marked store-generated, Entity Framework leaves it out of INSERT
            // statements and reads the value back from the database afterwards.
            Property(t => t.UserId).HasColumnName("UserID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.Enabled).HasColumnName("Enabled");
            Property(t => t.PIN).HasColumnName("PIN");
            Property(t => t.UsePIN).HasColumnName("UsePIN");
        }

        #endregion
    }
}
