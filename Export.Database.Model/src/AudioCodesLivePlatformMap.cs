namespace Export.Database.Model
{
    using System.Data.Entity.ModelConfiguration;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("EF.Reverse.POCO.Generator", "2.37.2.0")]
    public class AudioCodesLivePlatformMap : EntityTypeConfiguration<AudioCodesLivePlatform>
    {
        public AudioCodesLivePlatformMap()
            : this("dbo")
        {
        }

        public AudioCodesLivePlatformMap(string schema)
        {
            ToTable("AudioCodesLivePlatform", schema);
            HasKey(x => x.Id);

            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            Property(x => x.MsApplicationId).HasColumnName("MSApplicationId").HasColumnType("uniqueidentifier").IsRequired();
            Property(x => x.MsTenantId).HasColumnName("MSTenantId").HasColumnType("uniqueidentifier").IsRequired();
            Property(x => x.CustomerGuid).HasColumnName("CustomerGuid").HasColumnType("uniqueidentifier").IsOptional();
            Property(x => x.CredentialsId).HasColumnName("CredentialsId").HasColumnType("int").IsOptional();

            // Foreign keys
            this.HasOptional(a => a.Credential).WithMany(b => b.AudioCodesLivePlatforms).HasForeignKey(c => c.CredentialsId).WillCascadeOnDelete(false); //  AudioCodesLivePlatform_CredentialsId_Credentials_Id
        }
    }
}
