/*
 * Maps the line key list entity onto the LineKeyList table, keyed by LineKeyListID. Name is
 * required and holds up to 50 characters, and DisplayName holds up to 100.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class LineKeyListEntityMap : EntityTypeConfiguration<LineKeyListEntity>
    {
        #region Constructors

        public LineKeyListEntityMap()
        {
            // Primary Key
            HasKey(t => t.LineKeyListID);

            // Properties
            Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(50);

            Property(t => t.DisplayName)
                .HasMaxLength(100);

            // As a fixed 8-byte row version, Timestamp is set by the database on every write and
            // is used as a concurrency token, so saving a stale copy makes SaveChanges throw.
            Property(t => t.Timestamp)
                .IsFixedLength()
                .HasMaxLength(8)
                .IsRowVersion();

            // Table & Column Mappings
            ToTable("LineKeyList");
            Property(t => t.LineKeyListID).HasColumnName("LineKeyListID");
            Property(t => t.UserID).HasColumnName("UserID");
            Property(t => t.Name).HasColumnName("Name");
            Property(t => t.DisplayName).HasColumnName("DisplayName");
            Property(t => t.Created).HasColumnName("Created");
            Property(t => t.Updated).HasColumnName("Updated");
            Property(t => t.Imported).HasColumnName("Imported");
            Property(t => t.MaxLineKeyCount).HasColumnName("MaxLineKeyCount");
            Property(t => t.Timestamp).HasColumnName("Timestamp");
        }
        #endregion
    }
}
