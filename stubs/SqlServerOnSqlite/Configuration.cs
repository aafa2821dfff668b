// Stand-in for Entity Framework's SQL Server setup (the SqlClient provider and SqlConnectionFactory of the
// application's configuration): registers the SQLite-backed provider and makes connections from connection strings
// with it, so contexts built from a connection string or from Database.DefaultConnectionFactory use the SQLite file.
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace SqlServerOnSqlite
{
    public sealed class Configuration : DbConfiguration
    {
        public const string InvariantName = "SqlServerOnSqlite";

        public Configuration()
        {
            SetProviderFactory(InvariantName, Factory.Instance);
            SetProviderServices(InvariantName, ProviderServices.Instance);
            SetDefaultConnectionFactory(new ConnectionFactory());
        }

        private sealed class ConnectionFactory : IDbConnectionFactory
        {
            public DbConnection CreateConnection(string nameOrConnectionString) => new Connection(nameOrConnectionString);
        }
    }
}
