/*
 * Entity Framework context for user presence data and user appointments, each with one DbSet and
 * one mapping class registered in OnModelCreating.
 */
using System.Data.Common;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.DataAnotations;
using System.Data.Entity;

namespace IpPbx.Configuration.Controller
{
    public class UserPresenceContext : DbContext
    {
        static UserPresenceContext()
        {
            // Disables schema creation and checking for this context type.
            Database.SetInitializer<UserPresenceContext>(null);
        }

        /// <summary>
        /// Takes ownership of the connection and sends every entity loaded by a query through
        /// DateTimeKindAttribute.Apply before callers see it.
        /// </summary>
        public UserPresenceContext(DbConnection connection)
            : base(connection, true)
        {
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter) this).ObjectContext.ObjectMaterialized +=
                (sender, e) => DateTimeKindAttribute.Apply(e.Entity);
        }

        public DbSet<UserPresenceData> UserPresenceData { get; set; }
        public DbSet<UserAppointment> UserAppointments { get; set; }


        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new UserPresenceDataMap());
            modelBuilder.Configurations.Add(new UserAppointmentMap());
        }
    }
}
