/*
 * Maps ClientUserDataKey to its table for Entity Framework, with ClientUserDataKeyID as key, Name
 * up to 80 characters and an 8-byte Timestamp.
 */
using System.ComponentModel.DataAnnotations.Schema;

using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class ClientUserDataKeyMap : EntityTypeConfiguration<ClientUserDataKey>
    {
        public ClientUserDataKeyMap()
        {
            // Primary Key
            this.HasKey(t => t.ClientUserDataKeyID);

			// Properties
			this.Property(t => t.Name)
				.HasMaxLength(80);

			// As a row version, Timestamp is set by the database and checked on updates and
			// deletes, so saving a stale copy raises a concurrency error.
			this.Property(t => t.Timestamp)
				.IsFixedLength()
				.HasMaxLength(8)
				.IsRowVersion();

			// Table & Column Mappings
			this.ToTable("ClientUserDataKey");
			this.Property(t => t.ClientUserDataKeyID).HasColumnName("ClientUserDataKeyID");
			this.Property(t => t.Name).HasColumnName("Name");
			this.Property(t => t.Timestamp).HasColumnName("Timestamp");
		}
	}
}
