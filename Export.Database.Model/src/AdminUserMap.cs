namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdminUserMap : EntityTypeConfiguration<AdminUser>
    {
        public AdminUserMap()
            : this("dbo")
        {
        }

        public AdminUserMap(string schema)
        {
            ToTable("AdminUsers", schema);
            HasKey(x => x.AdminUserId);

            Property(x => x.AdminUserId).HasColumnName("AdminUserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.WindowsIdentitiy).HasColumnName("WindowsIdentitiy").HasColumnType("nvarchar").IsOptional().HasMaxLength(128);
            Property(x => x.Sid).HasColumnName("SID").HasColumnType("nchar").IsOptional().IsFixedLength().HasMaxLength(128);
            Property(x => x.AdminProfileId).HasColumnName("AdminProfileID").HasColumnType("int").IsRequired();

            // Foreign keys
            HasRequired(a => a.AdminProfile).WithMany(b => b.AdminUsers).HasForeignKey(c => c.AdminProfileId).WillCascadeOnDelete(false); //  FK_AdminUsers_AdminProfiles
        }
    }
}
