/*
 * Maps FederatedIdentityListEntry to the FederatedIdentityList table, which has no surrogate id:
 * each row is identified by its user, endpoint type, address and name together.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedIdentityListMap : EntityTypeConfiguration<FederatedIdentityListEntry>
    {
        public FederatedIdentityListMap() : this("dbo") { }

        public FederatedIdentityListMap(string schema)
        {
            ToTable("FederatedIdentityList", schema);
            // The order of the anonymous type is the key order EF expects in Find calls. EF does
            // not allow a tracked entity's key to change, so editing any of these four values
            // means removing the row and adding a new one.
            HasKey(x => new { x.UserId, x.FederationEndpointType, x.Address, x.Name });
            // ReSharper disable once EntityFramework.ModelValidation.UnlimitedStringLength
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // DatabaseGeneratedOption.None on the key columns means the database generates none of
            // them, so the caller must supply all four.
            Property(x => x.FederationEndpointType).HasColumnName("FederationEndpointType").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // Oid and UniquePrincipalName are nullable and are not part of the key, so two rows
            // that differ only in these columns would collide.
            Property(x => x.Oid).HasColumnName("Oid").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.UniquePrincipalName).HasColumnName("UniquePrincipalName").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.Address).HasColumnName("Address").HasColumnType("nvarchar").IsRequired().HasMaxLength(256).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Name).HasColumnName("Name").HasColumnType("nvarchar").IsRequired().HasMaxLength(80).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }
}
