/*
 * Maps ProviderProfile onto the ProviderProfilesV2 table, in schema dbo unless another is given.
 * The database assigns ProviderProfileID, and every other column except OriginDate is required.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class ProviderProfileMap : EntityTypeConfiguration<ProviderProfile>
    {
        public ProviderProfileMap() : this("dbo") { }
        public ProviderProfileMap(string schema)
        {
            ToTable("ProviderProfilesV2", schema);
            HasKey(x => x.ProviderProfileId);

            Property(x => x.ProviderProfileId).HasColumnName("ProviderProfileID").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // Provider id, provider name and profile type are short non-Unicode varchar columns
            // capped at 30, 30 and 20 characters.
            Property(x => x.ProviderId).HasColumnName("ProviderID").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30);
            Property(x => x.ProviderName).HasColumnName("ProviderName").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(30);
            Property(x => x.ProfileType).HasColumnName("ProfileType").HasColumnType("varchar").IsRequired().IsUnicode(false).HasMaxLength(20);
            Property(x => x.FileId).HasColumnName("FileID").HasColumnType("int").IsRequired();
            // Node uses the text type with the maximum length set to int.MaxValue, so Entity
            // Framework places no practical length limit on the string it writes.
            Property(x => x.Node).HasColumnName("Node").HasColumnType("text").IsRequired().IsUnicode(false).HasMaxLength(int.MaxValue);
            Property(x => x.PortBundleType).HasColumnName("PortBundleType").HasColumnType("int").IsRequired();
            Property(x => x.Removed).HasColumnName("Removed").HasColumnType("bit").IsRequired();
            Property(x => x.Origin).HasColumnName("Origin").HasColumnType("int").IsRequired();
            // OriginDate is the only optional column; as datetimeoffset it keeps the UTC offset
            // together with the time.
            Property(x => x.OriginDate).HasColumnName("OriginDate").HasColumnType("datetimeoffset").IsOptional();
        }
    }
}
