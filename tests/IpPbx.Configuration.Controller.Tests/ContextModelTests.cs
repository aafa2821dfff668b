/*
 * Builds the Entity Framework model of every context class from its mapping code without a
 * database server. Each context gets a SqlConnection that is never opened. Asking for its
 * ObjectContext builds the model, which is then checked to exist.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using IpPbx.Configuration.Controller.Common;
using Xunit;

namespace IpPbx.Configuration.Controller.Tests
{
    public class ContextModelTests
    {
        private class FixedManifestToken : IManifestTokenResolver
        {
            /// <summary>
            /// Hands Entity Framework this fixed token where it would otherwise ask the server for
            /// its version.
            /// </summary>
            public string ResolveManifestToken(DbConnection connection) => "2008";
        }

        static ContextModelTests()
        {
            // The SQL Server version is given instead of asked for, so no server is needed.
            DbConfiguration.Loaded += (sender, e) => e.ReplaceService<IManifestTokenResolver>((service, key) => new FixedManifestToken());
        }

        [Fact]
        public void EveryContextBuildsItsModelFromTheMaps()
        {
            Func<DbConnection, DbContext>[] contexts =
            {
                c => new IpPbxContext(c), c => new UserProfileContext(c), c => new GlobalSettingsContext(c), c => new SecurityContext(c),
                c => new UserViewContext(c), c => new UserPresenceContext(c), c => new ScaleUnitContext(c), c => new ReportingContext(c),
                c => new IpPbx.Web.Controller.Context.IPbxUserContext(c.ConnectionString),
            };
            foreach (var create in contexts)
            {
                using (var context = create(new SqlConnection("Data Source=unused")))
                {
                    // Reaching ObjectContext through IObjectContextAdapter is what makes the
                    // context build its model, so a broken map throws here.
                    Assert.NotNull(((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace);
                }
            }
        }
    }
}
