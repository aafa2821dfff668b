/*
 * Builds an Entity Framework 6 context whose model consists only of the maps registered in
 * OnModelCreating. Database initialization is switched off for the type, so the schema must
 * already exist. Each instance opens the database named by the string passed to its constructor.
 */
using System.Data.Entity;
using IpPbx.Web.Controller.Mapping;

namespace IpPbx.Web.Controller.Context
{
    /// <summary>
    /// The web controller's context over the configuration database; its entities are reached
    /// through Set&lt;T&gt;().
    /// </summary>
    public class IPbxUserContext : DbContext
    {
        static IPbxUserContext()
        {
            // Passing null turns off database initialization for this context type, so Entity
            // Framework neither creates nor checks the schema. Doing it in the static constructor
            // makes it take effect before the first instance is used.
            Database.SetInitializer<IPbxUserContext>(null);
        }

        /// <summary>
        /// DbContext takes either a full connection string or a name=… configuration entry here.
        /// </summary>
        public IPbxUserContext(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Only the types mapped here become part of the model, so an entity whose map is not added
        /// cannot be reached through Set&lt;T&gt;(). Entity Framework builds this model once per
        /// context type and then caches it.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new ChatConfigurationEntityMap());
            modelBuilder.Configurations.Add(new CtiConfigurationEntityMap());
            modelBuilder.Configurations.Add(new FavoriteListEntityMap());
            modelBuilder.Configurations.Add(new FavoriteEntityMap());
            modelBuilder.Configurations.Add(new FaxConfigurationEntityMap());
            modelBuilder.Configurations.Add(new GlobalConfigEntityMap());
            modelBuilder.Configurations.Add(new GroupMap());
            modelBuilder.Configurations.Add(new LineKeyListEntityMap());
            modelBuilder.Configurations.Add(new LineKeyListEntryEntityMap());
            modelBuilder.Configurations.Add(new MailServerEntityMap());
            modelBuilder.Configurations.Add(new MembershipEntityMap());
            modelBuilder.Configurations.Add(new RemoteInquiryConfigurationEntityMap());
            modelBuilder.Configurations.Add(new RemoteInquiryCredentialsEntityMap());
        }
    }
}
