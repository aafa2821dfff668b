using System.Data.SqlClient;
using SWConfigDataSharedLib.Config;

namespace CheckDbUpdate
{
    /// <summary>
    /// Setup of the configuration data store (CDS) database on SQL Server.
    /// </summary>
    public class Setup
    {
        /// <summary>The additional key the CDS connection is crypted with in the registry.</summary>
        private const string AdditionalKey = "Ippbx ConfigDataStore Configuration";

        /// <summary>The connection of the production CDS database, as stored in the registry.</summary>
        public SDBConnection ProductionCDSConnection => SDBConnection.FromRegistry(AdditionalKey, SDBConnection.ConnectionType.Sql);

        /// <summary>Writes a full backup of the database into fileName (a path on the SQL Server's machine).</summary>
        public void backupDatabase(string dbName, string fileName)
        {
            using (var connection = new SqlConnection(ProductionCDSConnection.ConnectionString(false)))
            using (var command = new SqlCommand("BACKUP DATABASE @dbName TO DISK = @fileName WITH INIT", connection))
            {
                command.CommandTimeout = 0;
                command.Parameters.AddWithValue("@dbName", dbName);
                command.Parameters.AddWithValue("@fileName", fileName);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
