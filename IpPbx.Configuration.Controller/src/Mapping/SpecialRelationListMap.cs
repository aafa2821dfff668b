/*
 * Maps SpecialRelationList to its table in a given schema, which defaults to dbo, with an identity
 * key and an explicit SQL type per column. UserId, Name, Created, Updated and MaxCount are
 * required, while DisplayName, Imported and Timestamp may be null.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.ComponentModel.DataAnnotations.Schema;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class SpecialRelationListMap : EntityTypeConfiguration<SpecialRelationList>
    {
        public SpecialRelationListMap()
            : this("dbo")
        {
        }

        public SpecialRelationListMap(string schema)
        {
            ToTable("SpecialRelationList", schema);
            HasKey(x => x.SpecialRelationListId);

            // The columns end in uppercase ID while the properties use Id, so HasColumnName
            // bridges the two spellings.
            Property(x => x.SpecialRelationListId).HasColumnName("SpecialRelationListID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired();
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            Property(x => x.DisplayName).HasColumnName("DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(100);
            Property(x => x.Created).HasColumnName("Created").HasColumnType("datetime").IsRequired();
            Property(x => x.Updated).HasColumnName("Updated").HasColumnType("datetime").IsRequired();
            Property(x => x.Imported).HasColumnName("Imported").HasColumnType("datetime").IsOptional();
            Property(x => x.MaxCount).HasColumnName("MaxCount").HasColumnType("int").IsRequired();
            // IsRowVersion makes Timestamp a database-computed concurrency token. An update whose
            // loaded Timestamp no longer matches the row affects no rows, and EF then raises a
            // concurrency exception.
            Property(x => x.Timestamp).HasColumnName("Timestamp").HasColumnType("timestamp").IsOptional().IsRowVersion();
        }
    }
}
