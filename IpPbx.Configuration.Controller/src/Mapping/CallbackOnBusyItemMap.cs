/*
 * Maps CallbackOnBusyItem onto the CallbackOnBusyItem table and ties each item to its owning
 * CallbackOnBusyList. The database generates each item's id, while the list id must refer to an
 * existing list, which exposes its items through CallbackOnBusyItems.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;


namespace IpPbx.Configuration.Controller.Mapping
{
    using Model = IpPbx.Configuration.Controller.Model.CallbackOnBusyItem;

    // CallbackOnBusyItem
    public class CallbackOnBusyItemMap : EntityTypeConfiguration<Model>
    {
        public CallbackOnBusyItemMap() : this("dbo")
        {
        }

        public CallbackOnBusyItemMap(string schema)
        {
            ToTable("CallbackOnBusyItem", schema);
            HasKey(x => x.CallbackOnBusyItemId);
            // Identity means the id is created by the database on insert; any value set before
            // SaveChanges is ignored and replaced by the generated one.
            Property(x => x.CallbackOnBusyItemId).HasColumnName("CallbackOnBusyItemID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // This is the foreign key configured at the end of the constructor; it is required, so
            // an item cannot be saved without a list.
            Property(x => x.CallbackOnBusyListId).HasColumnName("CallbackOnBusyListID").HasColumnType("int").IsRequired();
            Property(x => x.CallbackOnBusyItemNumber).HasColumnName("CallbackOnBusyItemNumber").HasColumnType("int").IsRequired();
            Property(x => x.ItemId).HasColumnName("ItemId").HasColumnType("int").IsRequired();
            Property(x => x.Time).HasColumnName("Time").HasColumnType("datetime").IsRequired();
            // The peer's number must be present, while the peer's user name and user id may be
            // null.
            Property(x => x.PeersNumber).HasColumnName("PeersNumber").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.PeersPbxUserName).HasColumnName("PeersPbxUserName").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.PeerUserId).HasColumnName("PeerUserId").HasColumnType("int").IsOptional();
            Property(x => x.OwnExtension).HasColumnName("OwnExtension").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            // The column name is kept exactly as the property is spelled, so renaming either side
            // requires changing this mapping.
            Property(x => x.Singaled).HasColumnName("Singaled").HasColumnType("bit").IsRequired();
            Property(x => x.OwnLine).HasColumnName("OwnLine").HasColumnType("int").IsRequired();

            // Foreign keys
            HasRequired(a => a.CallbackOnBusyList).WithMany(b => b.CallbackOnBusyItems).HasForeignKey(c => c.CallbackOnBusyListId);
        }
    }
}
