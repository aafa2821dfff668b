/*
 * Maps PhoneBookEntry onto the PhoneBook table with an identity EntryID, a required UserID and
 * optional name and number columns; no relationship is configured here.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class PhoneBookMap : EntityTypeConfiguration<PhoneBookEntry>
    {

        public PhoneBookMap()
            : this("dbo")
        {

        }

        public PhoneBookMap(string schema)
        {
            ToTable("PhoneBook", schema);
            HasKey(x => x.EntryId);

            Property(x => x.EntryId).HasColumnName("EntryID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired();
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            // Number and SearchNumber are non-Unicode varchar(50), so EF sends them as varchar
            // parameters, and characters outside the column's code page cannot be stored as given.
            Property(x => x.Number).HasColumnName("Number").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(50);
            Property(x => x.SearchNumber).HasColumnName("SearchNumber").HasColumnType("varchar").IsOptional().IsUnicode(false).HasMaxLength(50);
            Property(x => x.Hide).HasColumnName("Hide").HasColumnType("bit").IsRequired();
        }
    }
}
