/*
 * Supplies one process-wide connection string for the Ippbx ConfigDataStore and builds SqlClient
 * connections from any given string. The shared string is read from the registry through
 * SDBConnection on first access to ConnectionString, unless SetConnectionString has already
 * installed an instance. Once an instance exists, every later read returns its stored string.
 */
using System.Data.SqlClient;
using System.Data.Common;
using System.Threading;
using SWConfigDataSharedLib.Config;

namespace IpPbx.Web.Controller.Common
{
    public class ConnectionManager
        {
        private static ConnectionManager singleton = null;
        private static ReaderWriterLockSlim lockObj = new ReaderWriterLockSlim();
        private static string additionalKey = "Ippbx ConfigDataStore Configuration";
        private string productionConnection;

        public static string ConnectionString
            {
            get {
                // Runs on every read, but the registry is only consulted while no instance exists,
                // so a string given to SetConnectionString earlier is returned unchanged.
                ConnectionManager.Initialize();
                return ConnectionManager.singleton.productionConnection;
                }
            }

        protected ConnectionManager()
            {
            this.productionConnection = SDBConnection.FromRegistry( additionalKey, SDBConnection.ConnectionType.Sql ).ConnectionString( true );
            }

        private ConnectionManager( string connectionString )
            {
            this.productionConnection = connectionString;
            }

        public static void SetConnectionString( string connectionString )
            {
            ConnectionManager.singleton = new ConnectionManager( connectionString );
            }

        private static void Initialize()
            {
            if( ConnectionManager.singleton == null )
                {
                ConnectionManager.lockObj.EnterWriteLock();
                try
                    {
                    // Checked again under the write lock because another thread may have created
                    // the instance between the first check and taking the lock.
                    if( ConnectionManager.singleton == null )
                        {
                        ConnectionManager.singleton = new ConnectionManager();
                        }
                    }
                finally
                    {
                    ConnectionManager.lockObj.ExitWriteLock();
                    }
                }
            }

        public static DbConnection CreateDbConnection( string connectionString )
            {
            // The connection comes back unopened; the caller opens and disposes it.
            DbConnection m_con = DbProviderFactories.GetFactory( "System.Data.SqlClient" ).CreateConnection();
            m_con.ConnectionString = connectionString;
            return m_con;
            }
        }
    }
