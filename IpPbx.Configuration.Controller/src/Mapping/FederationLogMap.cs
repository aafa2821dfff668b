/*
 * Maps FederationLogEntry, which comes from the shared model entities namespace rather than the
 * controller model, to the FederationLog table. Each row records an action with its time, actor,
 * subject and result.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederationLogMap : EntityTypeConfiguration<FederationLogEntry>
    {
        public FederationLogMap() : this("dbo")
        {
        }

        public FederationLogMap(string schema)
        {
            ToTable("FederationLog", schema);
            HasKey(x => x.Id);
            Property(x => x.Id).HasColumnName("Id").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            Property(x => x.Action).HasColumnName("Action").HasColumnType("int").IsRequired();
            // datetimeoffset keeps the offset of each logged time.
            Property(x => x.At).HasColumnName("At").HasColumnType("datetimeoffset").IsRequired();
            Property(x => x.By).HasColumnName("By").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            // This Oid is a uniqueidentifier, while FederatedIdentityListMap stores Oid as
            // nvarchar(50), so values moving between the two need converting.
            Property(x => x.Oid).HasColumnName("Oid").HasColumnType("uniqueidentifier").IsOptional();
            Property(x => x.Upn).HasColumnName("Upn").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            Property(x => x.DisplayName).HasColumnName("DisplayName").HasColumnType("nvarchar").IsOptional().HasMaxLength(150);
            Property(x => x.Result).HasColumnName("Result").HasColumnType("int").IsRequired();
            // OldValue is required, unlike the other text columns here, so every entry must carry
            // a non-null string of at most 150 characters.
            Property(x => x.OldValue).HasColumnName("OldValue").HasColumnType("nvarchar").IsRequired().HasMaxLength(150);
        }
    }
}
