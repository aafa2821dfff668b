namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminUserTokenReferenceMap : EntityTypeConfiguration<AdminUserTokenReference>
    {
        public AdminUserTokenReferenceMap()
            : this("dbo")
        {
        }

        public AdminUserTokenReferenceMap(string schema)
        {
            ToTable("AdminUserTokenReferences", schema);
            HasKey(x => new { x.AdminUserId, x.UserId }); // Composite primary key

            Property(x => x.AdminUserId).HasColumnName("AdminUserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.Reference).HasColumnName("Reference").HasColumnType("uniqueidentifier").IsRequired();
            Property(x => x.Key).HasColumnName("Key").HasColumnType("binary").IsRequired().HasMaxLength(77);

            // Foreign keys
            HasRequired(a => a.AdminUser).WithMany(b => b.AdminUserTokenReferences).HasForeignKey(c => c.AdminUserId); //  FK_AdminUserTokenReferences_AdminUsers
        }
    }
}
