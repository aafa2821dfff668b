/*
 * Entity Framework 6 fluent mapping that binds FederationIdentityImportConfiguration to its table,
 * column names and SQL types, with a single int flag column beside the key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.DataSource.Model;
using SWConfigDataSharedLib.Model.Extensions;

namespace IpPbx.Configuration.Controller.Mapping
{
    public class FederationIdentityImportConfigurationMap : EntityTypeConfiguration<FederationIdentityImportConfiguration>
    {
        /// <summary>
        /// Chains to the schema constructor with dbo, so all mapping rules live in one place.
        /// </summary>
        public FederationIdentityImportConfigurationMap()
            : this("dbo")
        {
        }

        public FederationIdentityImportConfigurationMap(string schema)
        {
            ToTable("FederationIdentityImportConfiguration", schema);
            // EndpointType is the whole key and is never generated by the database, so the caller
            // must set it before insert, and a second row with the same type violates the key.
            HasKey(x => x.EndpointType);

            Property(x => x.EndpointType).HasColumnName("EndpointType").HasColumnType("int").IsRequired()
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            Property(x => x.RemoveVelvodexWareUserOnDeletedFederationIdentity).HasColumnName("RemoveVelvodexWareUserOnDeletedFederationIdentity").HasColumnType("int").IsRequired();
        }
    }
}
