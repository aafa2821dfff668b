/*
 * Maps FederatedContact to the FederatedContact table under the given schema, which defaults to
 * dbo, with ContactId as an identity key that the database assigns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedContactMap : EntityTypeConfiguration<FederatedContact>
    {
        public FederatedContactMap() : this("dbo") { }

        public FederatedContactMap(string schema)
        {
            ToTable("FederatedContact", schema);
            HasKey(x => x.ContactId);
            Property(x => x.ContactId).HasColumnName("ContactId").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            // FederatedId and Source are required nvarchar(250) columns, so a null in either one
            // fails EF's validation on save.
            Property(x => x.FederatedId).HasColumnName("FederatedId").HasColumnType("nvarchar")
                .IsRequired().HasMaxLength(250);
            Property(x => x.Source).HasColumnName("Source").HasColumnType("nvarchar").IsRequired()
                .HasMaxLength(250);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired()
                .HasMaxLength(120);
            // The column name starts with a lowercase letter, unlike the others, and must match
            // the table exactly; it is the only nullable column in this map.
            Property(x => x.LastModifiedDateTime).HasColumnName("lastModifiedDateTime").HasColumnType("datetimeoffset").IsOptional();
        }
    }
}
