using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// UserEmailAddress mapping config that is used for EF code first generation
    /// </summary>
    public class UserEmailAddressMap : EntityTypeConfiguration<UserEmailAddress>
    {

        /// <summary>
        /// UserEmailAddressMap mapping configuration constructor 
        /// </summary>	
        public UserEmailAddressMap()
        {

            // Primary Key
            this.HasKey(t => t.EntryID);


            // Properties
            this.Property(t => t.Address)
                .IsRequired()
                .HasMaxLength(256);


            // Table & Column Mappings
            this.ToTable("UserEmailAddresses");
            // EntryID is the only key; nothing here makes UserID and Address unique together, so
            // duplicate addresses per user are allowed.
            this.Property(t => t.EntryID).HasColumnName("EntryID");
            this.Property(t => t.UserID).HasColumnName("UserID");
            // Address is required and limited to 256 characters, the same length the identity view
            // uses for UserEmailAddress.
            this.Property(t => t.Address).HasColumnName("Address");
            this.Property(t => t.Type).HasColumnName("Type");
        }
    }
}
