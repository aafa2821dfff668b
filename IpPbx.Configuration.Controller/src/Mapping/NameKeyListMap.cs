/*
 * Maps NameKeyList, the parent table whose entries are linked from NameKeyListEntryMap, with a
 * database-generated identity key and a required UserID.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class NameKeyListMap : EntityTypeConfiguration<NameKeyList>
    {
        public NameKeyListMap()
            : this("dbo")
        {
        }

        public NameKeyListMap(string schema)
        {
            ToTable("NameKeyList", schema);
            HasKey(x => x.NameKeyListId);

            Property(x => x.NameKeyListId).HasColumnName("NameKeyListID").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired();
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            Property(x => x.DisplayName).HasColumnName("DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(100);
            // Created and Updated are required SQL datetime columns, whose range starts in 1753,
            // so leaving either at default(DateTime) (year 1) makes the insert fail on conversion.
            Property(x => x.Created).HasColumnName("Created").HasColumnType("datetime").IsRequired();
            Property(x => x.Updated).HasColumnName("Updated").HasColumnType("datetime").IsRequired();
            Property(x => x.Imported).HasColumnName("Imported").HasColumnType("datetime").IsOptional();
            Property(x => x.MaxNameKeyCount).HasColumnName("MaxNameKeyCount").HasColumnType("int").IsRequired();
            // Timestamp is a rowversion concurrency token: SQL Server sets it on every write, EF
            // adds it to the WHERE clause of updates and deletes, and a row changed since it was
            // loaded yields a DbUpdateConcurrencyException.
            Property(x => x.Timestamp).HasColumnName("Timestamp").HasColumnType("timestamp").IsOptional().IsRowVersion();
        }
    }
}
