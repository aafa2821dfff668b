namespace IpPbx.Configuration.Controller.Mapping
{
    using IpPbx.Configuration.Controller.Model;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity.ModelConfiguration;

    // NumberHistoryListEntry
    public class NumberHistoryListEntryMap : EntityTypeConfiguration<NumberHistoryListEntry>
    {
        /// <summary>
        /// Uses the dbo schema when none is given; the other constructor lets the same mapping
        /// target another schema.
        /// </summary>
        public NumberHistoryListEntryMap()
            : this("dbo")
        {
        }

        public NumberHistoryListEntryMap(string schema) : base()
        {
            //1) Entity-Type Configuration -SpecifiesConfiguration That Configures An Entity Type. Defines what a table represents in EF.

            this.ToTable("NumberHistoryListEntry", schema);
            // Single identity key; the list link below is a separate, required foreign key, not
            // part of this key.
            this.HasKey(x => x.NumberHistoryListEntryId);

            //2) Property Configuration -Specifies Configuration For Properties and Relationships of an Entity Type or Complex Type.

            // Properties
            this.Property(x => x.NumberHistoryListEntryId)
                .HasColumnName("NumberHistoryListEntryID")
                .HasColumnType("int")
                .IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            // Every entry must point at an existing list, because the relationship below is
            // required and uses this column.
            this.Property(x => x.NumberHistoryListId)
                .HasColumnName("NumberHistoryListID")
                .HasColumnType("int")
                .IsRequired();

            this.Property(x => x.HistoryNumber)
                .HasColumnName("HistoryNumber")
                .HasColumnType("int")
                .IsRequired();

            // Dialled numbers are kept as text of up to 256 characters, so prefixes, leading zeros
            // and symbols survive unchanged.
            this.Property(x => x.DialNumber)
                .HasColumnName("DialNumber")
                .HasColumnType("nvarchar")
                .IsRequired()
                .HasMaxLength(256);

            // Relationships
            this.HasRequired(a => a.NumberHistoryList)
                .WithMany(b => b.NumberHistoryListEntries)
                .HasForeignKey(c => c.NumberHistoryListId); //defines the foreign key like in database table for this specific entity
        }
    }
}
