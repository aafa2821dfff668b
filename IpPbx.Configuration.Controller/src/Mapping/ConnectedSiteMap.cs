/*
 * Maps ConnectedSite to the ConnectedSites table, keyed by ConnectedIpPbxID. SIPRealm,
 * MasterServer and StandbyServer are required strings of up to 256 characters.
 */
using System.ComponentModel.DataAnnotations.Schema;

using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
	public class ConnectedSiteMap : EntityTypeConfiguration<ConnectedSite>
    {
        public ConnectedSiteMap()
        {
            // Primary Key
            this.HasKey(t => t.ConnectedIpPbxID);

			// Properties
			this.Property(t => t.SIPRealm)
				.IsRequired()
				.HasMaxLength(256);

			// IsRequired makes Entity Framework reject a null value during validation, before any
			// SQL is sent, and makes the column non-nullable.
			this.Property(t => t.MasterServer)
				.IsRequired()
				.HasMaxLength(256);

			this.Property(t => t.StandbyServer)
				.IsRequired()
				.HasMaxLength(256);

			// Table & Column Mappings
			this.ToTable("ConnectedSites");
            this.Property(t => t.ConnectedIpPbxID).HasColumnName("ConnectedIpPbxID");
            // SiteGUID, LastConfirmation and IsLocalSite are only renamed here, so their types and
            // nullability follow the entity's property types.
            this.Property(t => t.SiteGUID).HasColumnName("SiteGUID");
            this.Property(t => t.SIPRealm).HasColumnName("SIPRealm");
            this.Property(t => t.LastConfirmation).HasColumnName("LastConfirmation");
            this.Property(t => t.IsLocalSite).HasColumnName("IsLocalSite");
            this.Property(t => t.MasterServer).HasColumnName("MasterServer");
            this.Property(t => t.StandbyServer).HasColumnName("StandbyServer");
        }
    }
}
