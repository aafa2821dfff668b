/*
 * Maps the AdminNote entity to the AdminNotes table in a chosen schema, using Entity Framework
 * fluent configuration to fix each column's name, SQL type, nullability and length limit.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

using IpPbx.Configuration.Model.Entities;
using Export.Database.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class AdminNoteMap : EntityTypeConfiguration<AdminNote>
    {
        /// <summary>
        /// The parameterless constructor passes "dbo" to the schema constructor, so all mapping
        /// steps live in one place.
        /// </summary>
        public AdminNoteMap()
            : this("dbo")
        {
        }
    
        public AdminNoteMap(string schema)
        {
            ToTable("AdminNotes", schema);
            HasKey(x => x.Id);

            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.CreatedBy).HasColumnName("CreatedBy").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            Property(x => x.CreatedAt).HasColumnName("CreatedAt").HasColumnType("datetimeoffset").IsRequired();
            // Both last-modified columns are optional, so rows may leave them null while the
            // created pair stays required. LastModifiedBy allows 80 characters against CreatedBy's
            // 50.
            Property(x => x.LastModifiedBy).HasColumnName("LastModifiedBy").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.LastModifiedAt).HasColumnName("LastModifiedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Note).HasColumnName("Note").HasColumnType("nvarchar").IsRequired().HasMaxLength(1000);
        }
    }
}
