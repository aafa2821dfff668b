namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AdOwnerMap : EntityTypeConfiguration<AdOwner>
    {
        public AdOwnerMap()
            : this("dbo")
        {
        }

        public AdOwnerMap(string schema)
        {
            ToTable("ADOwner", schema);
            HasKey(x => x.UserId);

            Property(x => x.UserId).HasColumnName("UserID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.None);
            Property(x => x.OwnerSid).HasColumnName("OwnerSID").HasColumnType("nvarchar").IsRequired().HasMaxLength(50);

            // Foreign keys
            this.HasRequired(a => a.User).WithOptional(b => b.AdOwner).WillCascadeOnDelete(false); //  FK_ADOwner_User
        }
    }
}
