/*
 * Maps the editable phonebook entity to the EditablePhonebook table, keyed on EntryId, with Name
 * and Number limited to 50 characters.
 */
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class EditablePhonebookEntryMap : EntityTypeConfiguration<EditablePhonebookEntry>
    {
        public EditablePhonebookEntryMap()
        {
            HasKey(t => t.EntryId);

            Property(t => t.Name).HasMaxLength(50);
            Property(t => t.Number).HasMaxLength(50);

            ToTable("EditablePhonebook");
            Property(t => t.EntryId).HasColumnName("EntryID");
            Property(t => t.Name).HasColumnName("Name");
            Property(t => t.Number).HasColumnName("Number");
            Property(t => t.Hide).HasColumnName("Hide");
            // Unlike Name and Number, which keep the provider's default Unicode string type,
            // SearchNumber is stored as varchar(50) and may be null.
            Property(x => x.SearchNumber).HasColumnName("SearchNumber").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(50);
        }
    }
}
