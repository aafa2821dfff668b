/*
 * Maps UserRemoteInquiryConfig onto ClientRemoteInquiryConfigurationView, keyed by UserID, which
 * Entity Framework treats as generated by the store.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserRemoteInquiryConfigMap : EntityTypeConfiguration<UserRemoteInquiryConfig>
    {
        public UserRemoteInquiryConfigMap()
        {
            HasKey(t => t.UserId);
            // This length limit and the column name set below both apply to the same PIN property
            // configuration.
            Property(t => t.PIN).HasMaxLength(256);
            ToTable("ClientRemoteInquiryConfigurationView");
            Property(t => t.UserId).HasColumnName("UserID")
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(t => t.Enabled).HasColumnName("Enabled");
            Property(t => t.UsePIN).HasColumnName("UsePIN");
            Property(t => t.PIN).HasColumnName("PIN");
        }
    }
}
