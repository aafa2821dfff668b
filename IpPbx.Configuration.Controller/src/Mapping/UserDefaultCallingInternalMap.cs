/*
 * Maps the UserDefaultCallingInternal entity to the UserDefaultCallingInternal table. Its key
 * combines UserID, DefaultOutgoingInternal and Name, and UserID is never database-generated, so
 * callers must set all three before inserting.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    /// <summary>
    /// UserDefaultCallingInternal mapping config that is used for EF code first generation
    /// </summary>
    public class UserDefaultCallingInternalMap : EntityTypeConfiguration<UserDefaultCallingInternal>
    {
        /// <summary>
        /// UserDefaultCallingInternalMap mapping configuration constructor 
        /// </summary>	
        public UserDefaultCallingInternalMap()
        {
            // Primary Key
            this.HasKey(t => new { t.UserID, t.DefaultOutgoingInternal, t.Name });

            // Properties
            this.Property(t => t.UserID)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);

            // The key columns DefaultOutgoingInternal (30) and Name (50) are required and capped
            // in length.
            this.Property(t => t.DefaultOutgoingInternal)
                .IsRequired()
                .HasMaxLength(30);

            this.Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(50);

            // Table & Column Mappings
            this.ToTable("UserDefaultCallingInternal");
            // Column names equal the property names, so these calls only make the conventional
            // mapping explicit.
            this.Property(t => t.UserID).HasColumnName("UserID");
            this.Property(t => t.DefaultOutgoingInternal).HasColumnName("DefaultOutgoingInternal");
            this.Property(t => t.Name).HasColumnName("Name");
        }
    }
}
