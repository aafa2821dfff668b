/*
 * Maps Port onto the Port table and ties each port to exactly one port bundle through
 * PortBundleID, which the bundle exposes as its Ports collection. Besides the key, lengths and
 * column names, it maps codec, transport, encryption and fax setting columns, whose types and
 * nullability come from the entity's properties.
 */
namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.Data.Entity.ModelConfiguration;

    // Port
    public class PortMap : EntityTypeConfiguration<Port>
    {
        public PortMap()
        {
            // Primary Key
            this.HasKey(t => t.PortID);

            // Properties
            this.Property(t => t.Name)
                .IsRequired()
                .HasMaxLength(50);

            // Host is required and capped at 50 characters, so a longer host name fails validation
            // on save.
            this.Property(t => t.Host)
                .IsRequired()
                .HasMaxLength(50);

            // NonMatchingNumberCallingNumber has no IsRequired, so null is allowed, and its limit
            // of 128 is the largest string limit here after Description's 256.
            this.Property(t => t.NonMatchingNumberCallingNumber)
                .HasMaxLength(128);

            this.Property(t => t.Description)
                .HasMaxLength(256);

            // Table & Column Mappings
            this.ToTable("Port");
            // Column names match property names one to one, spelling included, so each must stay
            // identical to its column in the table.
            this.Property(t => t.PortID).HasColumnName("PortID");
            // PortBundleID is also the foreign key of the required relationship configured below,
            // so it cannot be null and must name an existing bundle when saving.
            this.Property(t => t.PortBundleID).HasColumnName("PortBundleID");
            this.Property(t => t.Name).HasColumnName("Name");
            this.Property(t => t.Host).HasColumnName("Host");
            this.Property(t => t.NonMatchingNumberBehavior).HasColumnName("NonMatchingNumberBehavior");
            this.Property(t => t.NonMatchingNumberCallingNumber).HasColumnName("NonMatchingNumberCallingNumber");
            this.Property(t => t.MaxIncommingCalls).HasColumnName("MaxIncommingCalls");
            this.Property(t => t.MaxOutgoingCalls).HasColumnName("MaxOutgoingCalls");
            this.Property(t => t.MaxCalls).HasColumnName("MaxCalls");
            this.Property(t => t.Enabled).HasColumnName("Enabled");
            this.Property(t => t.Description).HasColumnName("Description");
            this.Property(t => t.CodecG711).HasColumnName("CodecG711");
            this.Property(t => t.CodecG729).HasColumnName("CodecG729");
            this.Property(t => t.CodecT38).HasColumnName("CodecT38");
            this.Property(t => t.CodecG722).HasColumnName("CodecG722");
            this.Property(t => t.SiteConnectionType).HasColumnName("SiteConnectionType");
            this.Property(t => t.TransportDataType).HasColumnName("TransportDataType");
            this.Property(t => t.SyncDataType).HasColumnName("SyncDataType");
            this.Property(t => t.MediaEncryptionType).HasColumnName("MediaEncryptionType");
            this.Property(t => t.CodecTransparent).HasColumnName("CodecTransparent");
            this.Property(t => t.NoSupportOfInitialInvitesWithG711AndT38).HasColumnName("NoSupportOfInitialInvitesWithG711AndT38");
            this.Property(t => t.SupportsFaxmethod3).HasColumnName("SupportsFaxmethod3");
            this.Property(t => t.CodecG711_A_law).HasColumnName("CodecG711_A_law");
            this.Property(t => t.CodecPreferenceMode).HasColumnName("CodecPreferenceMode");

            // Relationships
            this.HasRequired(t => t.PortBundle)
                .WithMany(t => t.Ports)
                .HasForeignKey(d => d.PortBundleID);
        }
    }
}
