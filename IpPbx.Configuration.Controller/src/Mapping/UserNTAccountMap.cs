/*
 * Maps UserNTAccount entities onto the UserNTAccounts table, keyed by EntryID, with UserID and
 * NTAccount both required and every column name pinned to its property name.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UserNTAccountMap : EntityTypeConfiguration<UserNTAccount>
    {
        public UserNTAccountMap()
        {
            // Primary Key
            HasKey(t => t.EntryID);

            // Properties
            Property(t => t.UserID)
                .IsRequired();

            // NTAccount becomes a NOT NULL column capped at 256 characters.
            Property(t => t.NTAccount)
                .IsRequired()
                .HasMaxLength(256);

            // Table & Column Mappings
            ToTable("UserNTAccounts");
            Property(t => t.EntryID).HasColumnName("EntryID");
            Property(t => t.UserID).HasColumnName("UserID");
            Property(t => t.NTAccount).HasColumnName("NTAccount");
        }
    }
}
