/*
 * Maps FederatedIdentity to its table, with at most one row per user and federation endpoint type.
 * Both parts of that composite key are supplied by the application.
 */
using IpPbx.Configuration.Controller.Model;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederatedIdentityMap : EntityTypeConfiguration<FederatedIdentity>
    {
        public FederatedIdentityMap()
            : this("dbo")
        {
        }

        public FederatedIdentityMap(string schema)
        {
            ToTable("FederatedIdentity", schema);
            HasKey(x => new { x.UserId, x.FederationEndpointType });

            // With None, EF sends UserId as set on the entity instead of expecting the database to
            // generate it.
            Property(x => x.UserId).HasColumnName("UserId").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            // The column name differs from the property name and is used exactly as written here,
            // so it must match the database column.
            Property(x => x.FederationEndpointType).HasColumnName("FeferationEndpointType").HasColumnType("int").IsRequired().HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            Property(x => x.Oid).HasColumnName("Oid").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
            Property(x => x.UniquePrincipalName).HasColumnName("UniquePrincipalName").HasColumnType("nvarchar").IsOptional().HasMaxLength(50);
        }
    }
}
