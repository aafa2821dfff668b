namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminProfileMap : EntityTypeConfiguration<AdminProfile>
    {
        public AdminProfileMap()
            : this("dbo")
        {
        }

        public AdminProfileMap(string schema)
        {
            ToTable("AdminProfiles", schema);
            HasKey(x => x.AdminProfileId);

            Property(x => x.AdminProfileId).HasColumnName("AdminProfileID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(100);
            Property(x => x.Hidden).HasColumnName("Hidden").HasColumnType("bit").IsRequired();
            Property(x => x.SystemProfile).HasColumnName("SystemProfile").HasColumnType("bit").IsRequired();
            Property(x => x.Type).HasColumnName("Type").HasColumnType("smallint").IsRequired();
            Property(x => x.Description).HasColumnName("Description").HasColumnType("nvarchar").IsOptional().HasMaxLength(250);
            Property(x => x.DisplayName).HasColumnName("DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.RequiredSecurityLevel).HasColumnName("RequiredSecurityLevel").HasColumnType("smallint").IsRequired();
        }
    }
}
