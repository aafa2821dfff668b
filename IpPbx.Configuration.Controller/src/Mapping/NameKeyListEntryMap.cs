/*
 * Maps NameKeyListEntry onto its table: a database-generated identity key, then the entry's
 * required data (list id, key number, dial number, label, three dial flags), then a long run of
 * optional columns that may hold NULL. Each entry belongs to exactly one NameKeyList through
 * NameKeyListId. The WithMany side of that link fills NameKeyList.NameKeyListEntries, and cascade
 * behaviour is left to EF's conventions.
 */
using IpPbx.Configuration.Controller.Model;
using SWConfigDataSharedLib.Enums;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class NameKeyListEntryMap : EntityTypeConfiguration<NameKeyListEntry>
    {
        public NameKeyListEntryMap()
            : this("dbo")
        {
        }

        public NameKeyListEntryMap(string schema)
        {
            ToTable("NameKeyListEntry", schema);
            // NameKeyListEntryId is an Identity column: EF inserts the row without it and reads
            // the generated value back after SaveChanges.
            HasKey(x => x.NameKeyListEntryId);

            Property(x => x.NameKeyListEntryId).HasColumnName("NameKeyListEntryID").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // NameKeyListId is also the foreign key of the required NameKeyList relationship
            // configured at the end of the constructor.
            Property(x => x.NameKeyListId).HasColumnName("NameKeyListID").HasColumnType("int").IsRequired();
            Property(x => x.NameKeyNumber).HasColumnName("NameKeyNumber").HasColumnType("int").IsRequired();
            // DialNumber and Label are required, so a null value fails on save; both allow up to
            // 256 characters, as does the optional UserBitmap.
            Property(x => x.DialNumber).HasColumnName("DialNumber").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.Label).HasColumnName("Label").HasColumnType("nvarchar").IsRequired().HasMaxLength(256);
            Property(x => x.UserBitmap).HasColumnName("UserBitmap").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.DeleteForDial).HasColumnName("DeleteForDial").HasColumnType("bit").IsRequired();
            Property(x => x.DialImmediately).HasColumnName("DialImmediately").HasColumnType("bit").IsRequired();
            Property(x => x.DirectCall).HasColumnName("DirectCall").HasColumnType("bit").IsRequired();
            // The hotkey modifiers, key code, scan code and Command are all optional, so an entry
            // without a hotkey can store NULL in each of these columns.
            Property(x => x.HotkeyCtrl).HasColumnName("HotkeyCtrl").HasColumnType("bit").IsOptional();
            Property(x => x.HotkeyShift).HasColumnName("HotkeyShift").HasColumnType("bit").IsOptional();
            Property(x => x.HotkeyAlt).HasColumnName("HotkeyAlt").HasColumnType("bit").IsOptional();
            Property(x => x.KeyCode).HasColumnName("KeyCode").HasColumnType("int").IsOptional();
            Property(x => x.ScanCode).HasColumnName("ScanCode").HasColumnType("int").IsOptional();
            Property(x => x.Command).HasColumnName("Command").HasColumnType("int").IsOptional();
            Property(x => x.SelectedNumberSource).HasColumnName("SelectedNumberSource").HasColumnType("int").IsOptional();
            Property(x => x.SelectedLabelSource).HasColumnName("SelectedLabelSource").HasColumnType("int").IsOptional();
            // Two optional groups follow: string identifiers in the Plugin columns and integer
            // identifiers in the IpPbx columns; nothing here requires either group to be filled.
            Property(x => x.PluginId).HasColumnName("PluginID").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.PluginContactId).HasColumnName("PluginContactID").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.PluginSelectedNumberId).HasColumnName("PluginSelectedNumberID").HasColumnType("nvarchar").IsOptional().HasMaxLength(256);
            Property(x => x.IpPbxEntityId).HasColumnName("IpPbxEntityID").HasColumnType("int").IsOptional();
            Property(x => x.IpPbxEntityType).HasColumnName("IpPbxEntityType").HasColumnType("int").IsOptional();
            Property(x => x.IpPbxSiteId).HasColumnName("IpPbxSiteID").HasColumnType("int").IsOptional();
            Property(x => x.IpPbxSelectedNumberId).HasColumnName("IpPbxSelectedNumberID").HasColumnType("int").IsOptional();
            Property(x => x.IpPbxSelectedNumberType).HasColumnName("IpPbxSelectedNumberType").HasColumnType("int").IsOptional();

            // Relationships
            HasRequired(a => a.NameKeyList)
                .WithMany(b => b.NameKeyListEntries)
                .HasForeignKey(c => c.NameKeyListId);
        }
    }
}
