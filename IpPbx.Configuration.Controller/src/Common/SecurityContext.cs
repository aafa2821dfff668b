/*
 * Entity Framework context over a caller-supplied connection that exposes security data: tokens,
 * user and admin identities, admin profiles, credentials and their history, roles, password reset
 * requests and a legacy entry set. The static constructor switches off database initialization
 * once per type, and each instance runs DateTimeKindAttribute.Apply on every entity it loads.
 * OnModelCreating supplies the mapping class for each set.
 */
using System.Data.Common;
using System.Data.Entity;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.DataAnotations;

namespace IpPbx.Configuration.Controller.Common
{
    public class SecurityContext : DbContext
    {
        static SecurityContext()
        {
            // Passing null removes the initializer, so Entity Framework never creates, migrates or
            // checks the schema for this context, and the existing database must already match the
            // mappings. Doing this in the static constructor sets it once, before any instance is
            // built.
            Database.SetInitializer<SecurityContext>(null);
        }

        /// <summary>
        /// Disposing this context also disposes the connection passed in, so callers must not reuse
        /// or dispose that connection themselves.
        /// </summary>
        public SecurityContext(DbConnection connection)
            : base(connection, contextOwnsConnection: true)
        {
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter)this).ObjectContext.ObjectMaterialized += (sender, e) =>
                DateTimeKindAttribute.Apply(e.Entity);
        }

        /// <summary>
        /// Each set is read and written through the mapping class added for its entity in
        /// OnModelCreating.
        /// </summary>
        public DbSet<UserTokenReference> UserTokenReferences { get; set; }
        public DbSet<AdminUserTokenReference> AdminUserTokenReferences { get; set; }
        public DbSet<AdminUserIdentity> AdminUserIdentities { get; set; }
        public DbSet<AdminProfile> AdminProfiles { get; set; }
        public DbSet<AdminProfileEntry> AdminProfileEntries { get; set; }
        public DbSet<UserCredentials> UserCredentials { get; set; }
        public DbSet<UserCredentialHistoryEntry> UserCredentialHistory { get; set; }
        public DbSet<FullUserCredentials> FullUserCredentials { get; set; }
        public DbSet<UserIdentity> UserIdentities { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<UserPasswordResetRequest> UserPasswordResetRequests { get; set; }
        public DbSet<UserLegacyViewEntry> UserLegacyView { get; set; }
        /// <summary>
        /// Entity Framework builds this model once per context type and caches it, so changes to
        /// these mappings take effect only on a new application domain.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // A new DbSet needs its mapping added here too; otherwise Entity Framework falls back
            // to its default conventions for that entity.
            modelBuilder.Configurations.Add(new UserTokenReferenceMap());
            modelBuilder.Configurations.Add(new AdminUserTokenReferenceMap());
            modelBuilder.Configurations.Add(new AdminUserIdentityViewMap());
            modelBuilder.Configurations.Add(new AdminProfileEntryMap());
            modelBuilder.Configurations.Add(new AdminProfileMap());
            modelBuilder.Configurations.Add(new UserCredentialMap());
            modelBuilder.Configurations.Add(new UserCredentialHistoryMap());
            modelBuilder.Configurations.Add(new FullUserCredentialsViewMap());
            modelBuilder.Configurations.Add(new UserIdentityMap());
            modelBuilder.Configurations.Add(new UserRoleMap());
            modelBuilder.Configurations.Add(new UserPasswordResetRequestMap());
            modelBuilder.Configurations.Add(new UserLegacyViewMap());
        }
    }
}
