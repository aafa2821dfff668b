/*
 * Maps ClientUserDataList, a named list tied to a UserID, to the ClientUserDataList table. Its
 * entries reach it through the relationship configured in ClientUserDataListEntryMap, so this map
 * declares no relationships itself.
 */
using System.ComponentModel.DataAnnotations.Schema;

using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class ClientUserDataListMap : EntityTypeConfiguration<ClientUserDataList>
    {
        public ClientUserDataListMap()
        {
            // Primary Key
            this.HasKey(t => t.ClientUserDataListID);

			// Properties
			this.Property(t => t.Name)
				.IsRequired()
				.HasMaxLength(50);

			this.Property(t => t.DisplayName)
				.HasMaxLength(100);
			// Row version: the database sets it, and Entity Framework checks it on each save.
			this.Property(t => t.Timestamp)
				.IsFixedLength()
				.HasMaxLength(8)
				.IsRowVersion();

			// Table & Column Mappings
			this.ToTable("ClientUserDataList");
            this.Property(t => t.ClientUserDataListID).HasColumnName("ClientUserDataListID");
            this.Property(t => t.UserID).HasColumnName("UserID");
            this.Property(t => t.Name).HasColumnName("Name");
            this.Property(t => t.DisplayName).HasColumnName("DisplayName");
            // Created, Updated, Imported, MaxCount and Filter only get column names here, so their
            // types and nullability follow the entity's property types by convention.
            this.Property(t => t.Created).HasColumnName("Created");
            this.Property(t => t.Updated).HasColumnName("Updated");
            this.Property(t => t.Imported).HasColumnName("Imported");
            this.Property(t => t.MaxCount).HasColumnName("MaxCount");
            this.Property(t => t.Filter).HasColumnName("Filter");
            this.Property(t => t.Timestamp).HasColumnName("Timestamp");
        }
    }
}
