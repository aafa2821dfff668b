/*
 * Maps the remote inquiry credentials entity onto ClientRemoteInquiryCredentialsView, one row per
 * UserId. UserName and Password are required and limited to 256 characters. Folder, ServerName,
 * UseSsl and UseFromAddress are bound by column name only, so their nullability follows their
 * property types.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class RemoteInquiryCredentialsEntityMap : EntityTypeConfiguration<RemoteInquiryCredentialsEntity>
    {
        #region Constructors

        public RemoteInquiryCredentialsEntityMap()
        {
            // Primary Key
            HasKey(t => t.UserId);

            // Properties
            Property(t => t.UserName)
                .IsRequired()
                .HasMaxLength(256);

            Property(t => t.Password)
                .IsRequired()
                .HasMaxLength(256);

            // Table & Column Mappings
            ToTable("ClientRemoteInquiryCredentialsView");
            // As in the configuration map, UserId is store-generated, so inserts leave its value
            // to the database.
            Property(t => t.UserId).HasColumnName("UserID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.UserName).HasColumnName("UserName");
            Property(t => t.Password).HasColumnName("Password");
            Property(t => t.Folder).HasColumnName("Folder");
            Property(t => t.ServerName).HasColumnName("ServerName");
            Property(t => t.UseSsl).HasColumnName("UseSsl");
            Property(t => t.UseFromAddress).HasColumnName("UseFromAddress");

        }

        #endregion
    }
}
