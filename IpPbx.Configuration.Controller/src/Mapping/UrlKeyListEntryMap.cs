/*
 * Maps UrlKeyListEntry onto the UrlKeyListEntry table and ties each entry to its parent UrlKeyList
 * through UrlKeyListId. The parameterless constructor passes "dbo" to the schema-taking one.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class UrlKeyListEntryMap : EntityTypeConfiguration<UrlKeyListEntry>
    {
        public UrlKeyListEntryMap()
            : this("dbo")
        {
        }

        public UrlKeyListEntryMap(string schema)
        {
            ToTable("UrlKeyListEntry", schema);

            HasKey(x => x.UrlKeyListEntryId);

            // The key is an identity column, so new entries get their id from SQL Server on
            // insert.
            Property(x => x.UrlKeyListEntryId)
                .HasColumnName("UrlKeyListEntryID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);

            Property(x => x.UrlKeyListId)
                .HasColumnName("UrlKeyListID")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.UrlKeyNumber)
                .HasColumnName("UrlKeyNumber")
                .HasColumnType("int")
                .IsRequired();

            Property(x => x.CommandLine)
                .HasColumnName("CommandLine")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(256);

            Property(x => x.CurrentDirectory)
                .HasColumnName("CurrentDirectory")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(256);

            Property(x => x.Label)
                .HasColumnName("Label")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(256);

            // As a rowversion column, Timestamp is set by the database, and EF adds it to the
            // WHERE clause of updates and deletes. Saving over a row that changed since it was
            // read therefore affects no rows and raises DbUpdateConcurrencyException.
            Property(x => x.Timestamp)
                .HasColumnName("Timestamp")
                .HasColumnType("timestamp")
                .IsOptional()
                .IsRowVersion();

            Property(x => x.UserBitmap)
                .HasColumnName("UserBitmap")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(256);

            // The required relationship makes UrlKeyListId non-nullable, so each entry belongs to
            // exactly one UrlKeyList. That list's UrlKeyListEntries collection holds the entries
            // whose foreign key points to it.
            HasRequired(a => a.UrlKeyList)
                .WithMany(b => b.UrlKeyListEntries)
                .HasForeignKey(c => c.UrlKeyListId);
        }
    }
}
