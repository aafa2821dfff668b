/*
 * Entity Framework context that declares no entity sets and no mappings; like the other contexts,
 * it disables database initialization, owns the connection passed in and hands each loaded entity
 * to DateTimeKindAttribute.Apply.
 */
using System.Data.Common;
using IpPbx.Configuration.Controller.Mapping;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Web.Model.DataAnotations;
using System.Data.Entity;
using IpPbx.Configuration.Model.Entities.VoiceDataRecords;

namespace IpPbx.Configuration.Controller
{
    public class ReportingContext : DbContext
    {
        static ReportingContext()
        {
            Database.SetInitializer<ReportingContext>(null);
        }

        public ReportingContext(DbConnection connection)
            : base(connection, true)
        {
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter) this).ObjectContext.ObjectMaterialized +=
                (sender, e) => DateTimeKindAttribute.Apply(e.Entity);
        }
    }
}
