/*
 * Maps ClientUserDataListEntry to its table for Entity Framework. Each entry belongs to exactly
 * one ClientUserDataList and points at one ClientUserDataKey. It holds ValueInt and a ValueString
 * of up to 256 characters, guarded by a row-version Timestamp.
 */
using System.ComponentModel.DataAnnotations.Schema;

using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class ClientUserDataListEntryMap : EntityTypeConfiguration<ClientUserDataListEntry>
    {
        public ClientUserDataListEntryMap()
        {
            // Primary Key
            this.HasKey(t => t.ClientUserDataListEntryID);

			// Properties
			this.Property(t => t.ValueString)
				.HasMaxLength(256);

			this.Property(t => t.Timestamp)
				.IsFixedLength()
				.HasMaxLength(8)
				.IsRowVersion();

			// Table & Column Mappings
			this.ToTable("ClientUserDataListEntry");
			this.Property(t => t.ClientUserDataListEntryID).HasColumnName("ClientUserDataListEntryID");
			this.Property(t => t.ClientUserDataListID).HasColumnName("ClientUserDataListID");
			// UserDataKey is the foreign key column for the ClientUserDataKey relationship set up
			// below.
			this.Property(t => t.UserDataKey).HasColumnName("UserDataKey");
			this.Property(t => t.ValueInt).HasColumnName("ValueInt");
			this.Property(t => t.ValueString).HasColumnName("ValueString");
			this.Property(t => t.Timestamp).HasColumnName("Timestamp");

			// Relationships
			this.HasRequired(t => t.ClientUserDataKey)
				.WithMany(t => t.ClientUserDataListEntries)
				.HasForeignKey(d => d.UserDataKey);
			// HasRequired makes ClientUserDataListID non-nullable, so an entry cannot be saved
			// without its list, and the list sees its entries through ClientUserDataListEntries.
			this.HasRequired(t => t.ClientUserDataList)
				.WithMany(t => t.ClientUserDataListEntries)
				.HasForeignKey(d => d.ClientUserDataListID);
		}
	}
}
