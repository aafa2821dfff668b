/*
 * Exposes user, group member, signal relation, message count and number information as Entity
 * Framework sets over an existing database. Each DbSet has a mapping class registered in
 * OnModelCreating. Initialization is turned off, and loaded entities pass through
 * DateTimeKindAttribute.Apply.
 */
using System.Data.Common;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model.DataAnotations;
using System.Data.Entity;

namespace IpPbx.Configuration.Controller
{
    public class UserViewContext : DbContext
    {
        static UserViewContext()
        {
            Database.SetInitializer<UserViewContext>(null);
        }

        /// <summary>
        /// The context takes ownership of the connection and disposes it along with itself.
        /// </summary>
        public UserViewContext(DbConnection connection)
            : base(connection, true)
        {
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter) this).ObjectContext.ObjectMaterialized +=
                (sender, e) => DateTimeKindAttribute.Apply(e.Entity);
        }

        public DbSet<UserWebInfo> UserWebView { get; set; }
        public DbSet<GroupMemberWebInfo> GroupMemberWebView {get; set;}
        public DbSet<SignalRelationWebInfo> SignalRelationsView { get; set; }
        public DbSet<UserMessageCount> MessageCounts { get; set; }
        public DbSet<GroupMessageCount> GroupMessageCounts { get; set; }
        public DbSet<GroupNumberViewEntry> GroupNumberView { get; set; }
        public DbSet<UserNumberViewEntry> UserNumberView { get; set; }

        /// <summary>
        /// Seven maps for the seven DbSets above; any set whose entity has no registered map would
        /// fall back to Entity Framework conventions.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new UserWebInfoMap());
            modelBuilder.Configurations.Add(new GroupMemberWebInfoMap());
            modelBuilder.Configurations.Add(new SignalRelationWebInfoMap());
            modelBuilder.Configurations.Add(new UserMessageCountMap());
            modelBuilder.Configurations.Add(new GroupMessageCountMap());
            modelBuilder.Configurations.Add(new UserNumberViewMap());
            modelBuilder.Configurations.Add(new GroupNumberViewMap());
        }
    }
}
