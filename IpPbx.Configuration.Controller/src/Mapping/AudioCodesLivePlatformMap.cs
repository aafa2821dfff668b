/*
 * Maps AudioCodesLivePlatform to its table under a chosen schema, which defaults to dbo. The table
 * has an identity key, two required GUID columns, an optional customer GUID, an optional
 * credentials key and optional public IP text. It also declares an optional many-to-one link to a
 * credentials entity through CredentialsId.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.ComponentModel.DataAnnotations.Schema;

using IpPbx.Configuration.Model;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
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

            // With identity generation, the database assigns Id on insert and EF reads it back
            // afterwards.
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.MsApplicationId).HasColumnName("MSApplicationId").HasColumnType("uniqueidentifier").IsRequired();
            Property(x => x.MsTenantId).HasColumnName("MSTenantId").HasColumnType("uniqueidentifier").IsRequired();
            Property(x => x.CustomerGuid).HasColumnName("CustomerGuid").HasColumnType("uniqueidentifier").IsOptional();
            Property(x => x.CredentialsId).HasColumnName("CredentialsId").HasColumnType("int").IsOptional();
            Property(x => x.PublicIpAddress).HasColumnName("PublicIpAddress").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            // Deleting the referenced credentials does not cascade to these rows. Because
            // CredentialsId is nullable, the link can be absent.
            HasOptional(a => a.Credentials).WithMany(b => b.AudioCodesLivePlatforms).HasForeignKey(c => c.CredentialsId).WillCascadeOnDelete(false);
        }
    }
}
