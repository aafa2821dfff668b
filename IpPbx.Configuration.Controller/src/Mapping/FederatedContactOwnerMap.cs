/*
 * Maps FederatedContactOwner rows, each pairing one contact with one user identifier; that pair is
 * the key, so a user owns a given contact at most once. The required link to FederatedContact has
 * cascade delete turned off.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedContactOwnerMap : EntityTypeConfiguration<FederatedContactOwner>
    {
        public FederatedContactOwnerMap()
            : this("dbo")
        {
        }

        public FederatedContactOwnerMap(string schema)
        {
            ToTable("FederatedContactOwner", schema);
            HasKey(x => new { x.ContactId, x.UserOid });

            Property(x => x.ContactId).HasColumnName("ContactId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Neither key part is database-generated: the application supplies both values, and
            // UserOid must be a non-null string of at most 50 characters.
            Property(x => x.UserOid).HasColumnName("UserOid").HasColumnType("nvarchar").IsRequired().HasMaxLength(50).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // Relationships
            HasRequired(a => a.FederatedContact)
                .WithMany(b => b.FederatedContactOwners)
                .HasForeignKey(c => c.ContactId)
                .WillCascadeOnDelete(false);
        }
    }
}
