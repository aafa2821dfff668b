/*
 * Reads and writes FirmwareLorvenia, change log, vendor package and schema version rows through
 * Entity Framework on a connection the context takes ownership of. Initialization is disabled once
 * per type. Every materialized entity goes through DateTimeKindAttribute.Apply before it is
 * returned. The four mapping classes registered in OnModelCreating sit beside the four DbSet
 * properties.
 */
using System.Data.Common;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.Web.Model.DataAnotations;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Controller.Mapping;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Model;

namespace IpPbx.Configuration.Controller
{
    /// <summary>
    /// Entity Framework context for firmware LORVENIA entries, the change log, vendor packages and
    /// schema versions on an existing database.
    /// </summary>
    public class ScaleUnitContext : DbContext
    {
        static ScaleUnitContext()
        {
            // A null initializer stops Entity Framework from creating or altering the schema on
            // first use.
            Database.SetInitializer<ScaleUnitContext>(null);
        }

        public ScaleUnitContext(DbConnection connection)
            : base(connection, true)
        {
            ( (System.Data.Entity.Infrastructure.IObjectContextAdapter) this ).ObjectContext.ObjectMaterialized +=
                ( sender, e ) => DateTimeKindAttribute.Apply( e.Entity );
        }

        public DbSet<FirmwareLorvenia> FirmwareLorveniaEntries { get; set; }
        public DbSet<ChangeLogEntry> ChangeLog { get; set; }
        public DbSet<VendorPackage> VendorPackages { get; set; }
        public DbSet<SchemaVersion> SchemaVersions { get; set; }

        /// <summary>
        /// Called when the model is first built for this context type; the model is then cached for
        /// the process, so changes here only take effect after a restart.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new FirmwareLorveniaMap());
            modelBuilder.Configurations.Add(new ChangeLogMap());
            modelBuilder.Configurations.Add(new VendorPackageMap());
            modelBuilder.Configurations.Add(new SchemaVersionMap());
        }
    }
}
