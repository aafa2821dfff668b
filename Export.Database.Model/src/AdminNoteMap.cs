namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminNoteMap : EntityTypeConfiguration<AdminNote>
    {
        public AdminNoteMap()
            : this("dbo")
        {
        }

        public AdminNoteMap(string schema)
        {
            ToTable("AdminNotes", schema);
            HasKey(x => x.Id);

            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.CreatedBy).HasColumnName("CreatedBy").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);
            Property(x => x.CreatedAt).HasColumnName("CreatedAt").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.LastModifiedBy).HasColumnName("LastModifiedBy").HasColumnType("nvarchar").IsOptional().HasMaxLength(80);
            Property(x => x.LastModifiedAt).HasColumnName("LastModifiedAt").HasColumnType("datetimeoffset").IsOptional();
            Property(x => x.Note).HasColumnName("Note").HasColumnType("nvarchar").IsRequired().HasMaxLength(1000);
        }
    }
}
