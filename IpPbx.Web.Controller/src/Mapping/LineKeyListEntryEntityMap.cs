/*
 * Maps each line key entry onto the LineKeyListEntry table and ties it to its parent list. Every
 * entry requires a LineKeyList, reached through the LineKeyListID foreign key, and the list
 * exposes its entries through LineKeyListEntries. The outgoing extension, the incoming extensions
 * and the label are required strings capped at 30, 1024 and 256 characters.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Web.Controller.Entities;

namespace IpPbx.Web.Controller.Mapping
{
    public class LineKeyListEntryEntityMap : EntityTypeConfiguration<LineKeyListEntryEntity>
    {
        #region Constructors

        public LineKeyListEntryEntityMap()
        {
            // Primary Key
            HasKey(t => t.LineKeyListEntryID);

            // Properties
            Property(t => t.ExtensionOutgoing)
                .IsRequired()
                .HasMaxLength(30);

            // The column name string must match the database spelling ExtensionsIncomming exactly,
            // or reads and writes of this property fail.
            Property(t => t.ExtensionsIncomming)
                .IsRequired()
                .HasMaxLength(1024);

            Property(t => t.Label)
                .IsRequired()
                .HasMaxLength(256);

            // Like the parent list's Timestamp, this row version is rewritten by the database on
            // each change, and a stale value makes SaveChanges fail with a concurrency error.
            Property(t => t.Timestamp)
                .IsFixedLength()
                .HasMaxLength(8)
                .IsRowVersion();

            // Table & Column Mappings
            ToTable("LineKeyListEntry");
            Property(t => t.LineKeyListEntryID).HasColumnName("LineKeyListEntryID");
            Property(t => t.LineKeyListID).HasColumnName("LineKeyListID");
            Property(t => t.LineKeyNumber).HasColumnName("LineKeyNumber");
            Property(t => t.ExtensionOutgoing).HasColumnName("ExtensionOutgoing");
            Property(t => t.ExtensionsIncomming).HasColumnName("ExtensionsIncomming");
            Property(t => t.Label).HasColumnName("Label");
            Property(t => t.ExtOutByAdmin).HasColumnName("ExtOutByAdmin");
            Property(t => t.HideDialNumber).HasColumnName("HideDialNumber");
            Property(t => t.EnableWrapUpTime).HasColumnName("EnableWrapUpTime");
            Property(t => t.WrapUpTimeout).HasColumnName("WrapUpTimeout");
            Property(t => t.LineDisabled).HasColumnName("LineDisabled");
            Property(t => t.DefaultLine).HasColumnName("DefaultLine");
            Property(t => t.Timestamp).HasColumnName("Timestamp");

            // Relationships
            HasRequired(t => t.LineKeyList)
                .WithMany(t => t.LineKeyListEntries)
                .HasForeignKey(d => d.LineKeyListID);
        }
        #endregion
    }
}
