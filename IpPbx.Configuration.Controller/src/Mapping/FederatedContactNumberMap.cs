/*
 * Maps FederatedContactNumber to the FederatedContactNumber table and ties each number to its
 * owning FederatedContact through ContactId. Together with FederatedContactMap it forms a
 * one-to-many link: one contact, many numbers.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedContactNumberMap : EntityTypeConfiguration<FederatedContactNumber>
    {
        public FederatedContactNumberMap() : this("dbo") { }

        public FederatedContactNumberMap(string schema)
        {
            ToTable("FederatedContactNumber", schema);
            HasKey(x => x.NumberId);
            Property(x => x.NumberId).HasColumnName("NumberId").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // ContactId is a plain int column here; the relationship configured at the end of the
            // constructor makes it the foreign key.
            Property(x => x.ContactId).HasColumnName("ContactId").HasColumnType("int").IsRequired();
            Property(x => x.OrigNumber).HasColumnName("OrigNumber").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(128);
            Property(x => x.SearchNumber).HasColumnName("SearchNumber").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(128);
            Property(x => x.CanonicalNumber).HasColumnName("CanonicalNumber").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(128);
            Property(x => x.NumberType).HasColumnName("NumberType").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(50);

            // HasRequired keeps the foreign key non-nullable, so every number must reference an
            // existing contact, and EF fills that contact's FederatedContactNumbers collection
            // from these rows.
            HasRequired(a => a.FederatedContact)
                .WithMany(b => b.FederatedContactNumbers)
                .HasForeignKey(c => c.ContactId);
        }
    }
}
