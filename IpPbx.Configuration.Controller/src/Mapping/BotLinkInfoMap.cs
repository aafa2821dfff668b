/*
 * Maps the BotLinkInfo entity from the shared model assembly onto the BotLinkInfoView database
 * object, with every column except the key optional.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;


namespace IpPbx.Configuration.Controller.Mapping
{
    using Model = IpPbx.Configuration.Model.Entities.BotLinkInfo;
    // BotLinkInfoView
    public class BotLinkInfoMap : EntityTypeConfiguration<Model>
    {
        public BotLinkInfoMap() : this("dbo")
        {
        }

        public BotLinkInfoMap(string schema)
        {
            // Reads from a view, so the key below is declared only in this model and the database
            // does not enforce it.
            ToTable("BotLinkInfoView", schema);
            HasKey(x => x.RoutingEntryId);
            // The property name differs from the stored name: RoutingEntryId is read from the
            // RoutedNumbersEntryID column.
            Property(x => x.RoutingEntryId).HasColumnName("RoutedNumbersEntryID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.PortBundleId).HasColumnName("PortBundleID").HasColumnType("int").IsOptional();
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.Enabled).HasColumnName("Enabled").HasColumnType("bit").IsOptional();
            // Extension is stored as non-Unicode varchar of at most 10 characters, so characters
            // outside the column's code page cannot be stored unchanged.
            Property(x => x.Extension).HasColumnName("Extension").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(10);
            // The three restriction ids are nullable ints, so the entity's matching properties
            // must accept null.
            Property(x => x.GroupRestriction).HasColumnName("GroupRestriction").HasColumnType("int").IsOptional();
            Property(x => x.UserRestriction).HasColumnName("UserRestriction").HasColumnType("int").IsOptional();
            Property(x => x.LocationRestriction).HasColumnName("LocationRestriction").HasColumnType("int").IsOptional();
        }
    }
}
