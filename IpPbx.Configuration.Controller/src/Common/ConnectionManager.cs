using System.Data.Common;
using System.Threading;
using SWConfigDataSharedLib.Config;

namespace IpPbx.Configuration.Controller.Common
{
    /// <summary>
    /// Holds the process-wide connection strings of the configuration database and of the
    /// reporting database, read from the configuration store on first use unless set beforehand.
    /// </summary>
    public class ConnectionManager
    {
        private static ConnectionManager singleton = null;
        private static ReaderWriterLockSlim lockObj = new ReaderWriterLockSlim();
        private static string additionalKey = "Ippbx ConfigDataStore Configuration";
        private static string reportConnection;
        private string productionConnection;

        public static string ConnectionString
        {
            get
            {
                Initialize();
                return singleton.productionConnection;
            }
        }

        /// <summary>
        /// The reporting database, stored beside the configuration database's connection.
        /// </summary>
        public static string ConnectionStringReport
        {
            get
            {
                if (reportConnection == null)
                {
                    reportConnection = SDBConnection.FromRegistry(additionalKey, "ReportDBConnection").ConnectionString(true);
                }
                return reportConnection;
            }
        }

        protected ConnectionManager()
        {
            productionConnection = SDBConnection.FromRegistry(additionalKey, SDBConnection.ConnectionType.Sql).ConnectionString(true);
        }

        private ConnectionManager(string connectionString)
        {
            productionConnection = connectionString;
        }

        public static void SetConnectionString(string connectionString)
        {
            singleton = new ConnectionManager(connectionString);
        }

        private static void Initialize()
        {
            if (singleton == null)
            {
                lockObj.EnterWriteLock();
                try
                {
                    if (singleton == null)
                    {
                        singleton = new ConnectionManager();
                    }
                }
                finally
                {
                    lockObj.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Builds but does not open the connection; the context that takes it owns it. Entity
        /// Framework's connection factory makes it: a SqlConnection unless the application
        /// configured another database.
        /// </summary>
        public static DbConnection CreateDbConnection(string connectionString)
        {
            return System.Data.Entity.Database.DefaultConnectionFactory.CreateConnection(connectionString);
        }
    }
}
