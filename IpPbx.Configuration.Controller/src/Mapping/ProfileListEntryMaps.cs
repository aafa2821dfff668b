/*
 * Configures Entity Framework 6 for six entities of the client profile lists. Every setting lives
 * in the constructor that takes a schema, and the parameterless constructor passes "dbo" to it.
 * Each map names a table and sets its key, and where it applies also column names, lengths,
 * required columns, row versions and one required relationship. An Identity key is filled in by
 * the database on insert and is read back into the entity after the save.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    // The entries of a user's client profile lists; each entry belongs to its list by the list's
    // id (found by convention through the navigation property).

    public class TabMap : EntityTypeConfiguration<Tab>
    {
        public TabMap() : this("dbo") { }

        public TabMap(string schema)
        {
            ToTable("Tab", schema);
            HasKey(x => x.TabId);
            // Identity means any TabId set before the insert is not sent. The value the database
            // assigns is written back to the entity once the save completes.
            Property(x => x.TabId).HasColumnName("TabID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.TabListId).HasColumnName("TabListID");
            // The column is not null and holds at most 256 characters, so saving a null or longer
            // Title fails.
            Property(x => x.Title).IsRequired().HasMaxLength(256);
        }
    }

    public class HotKeyListEntryMap : EntityTypeConfiguration<HotKeyListEntry>
    {
        public HotKeyListEntryMap() : this("dbo") { }

        public HotKeyListEntryMap(string schema)
        {
            ToTable("HotKeyListEntry", schema);
            HasKey(x => x.HotKeyListEntryId);
            Property(x => x.HotKeyListEntryId).HasColumnName("HotKeyListEntryID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.HotKeyListId).HasColumnName("HotKeyListID");
        }
    }

    public class LineKeyListMap : EntityTypeConfiguration<LineKeyList>
    {
        public LineKeyListMap() : this("dbo") { }

        public LineKeyListMap(string schema)
        {
            ToTable("LineKeyList", schema);
            HasKey(x => x.LineKeyListID);
            // LineKeyListID already matches its column name, so unlike the other keys in this file
            // it needs no HasColumnName.
            Property(x => x.LineKeyListID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Name).IsRequired().HasMaxLength(50);
            Property(x => x.DisplayName).HasMaxLength(100);
        }
    }

    public class LineKeyListEntryMap : EntityTypeConfiguration<LineKeyListEntry>
    {
        public LineKeyListEntryMap() : this("dbo") { }

        public LineKeyListEntryMap(string schema)
        {
            ToTable("LineKeyListEntry", schema);
            HasKey(x => x.LineKeyListEntryID);
            Property(x => x.LineKeyListEntryID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.ExtensionOutgoing).IsRequired().HasMaxLength(30);
            // All incoming extensions share one required string of up to 1024 characters, while
            // the outgoing extension gets only 30.
            Property(x => x.ExtensionsIncomming).IsRequired().HasMaxLength(1024);
            Property(x => x.Label).IsRequired().HasMaxLength(256);
            // Each entry must refer through LineKeyListID to an existing LineKeyList. The entry
            // then appears in that list's LineKeyListEntries collection.
            HasRequired(x => x.LineKeyList).WithMany(x => x.LineKeyListEntries).HasForeignKey(x => x.LineKeyListID);
        }
    }

    public class RingingSoundSettingMap : EntityTypeConfiguration<RingingSoundSetting>
    {
        public RingingSoundSettingMap() : this("dbo") { }

        public RingingSoundSettingMap(string schema)
        {
            ToTable("RingingSoundSetting", schema);
            HasKey(x => x.RingingSoundSettingId);
            Property(x => x.RingingSoundSettingId).HasColumnName("RingingSoundSettingID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.RingingSoundSettingListId).HasColumnName("RingingSoundSettingListID");
            // This is an 8-byte row version that the database changes on every update. Entity
            // Framework puts it in the WHERE clause of updates and deletes, so a row changed by
            // someone else since it was read makes the save fail with a concurrency error instead
            // of overwriting that change.
            Property(x => x.Timestamp).IsFixedLength().HasMaxLength(8).IsRowVersion();
        }
    }

    public class SpecialRelationMap : EntityTypeConfiguration<SpecialRelation>
    {
        public SpecialRelationMap() : this("dbo") { }

        public SpecialRelationMap(string schema)
        {
            ToTable("SpecialRelation", schema);
            HasKey(x => x.SpecialRelationId);
            Property(x => x.SpecialRelationId).HasColumnName("SpecialRelationID").HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.SpecialRelationListId).HasColumnName("SpecialRelationListID");
            // This is the same concurrency check as for RingingSoundSetting: a stale Timestamp
            // makes the update or delete fail.
            Property(x => x.Timestamp).IsFixedLength().HasMaxLength(8).IsRowVersion();
        }
    }
}
