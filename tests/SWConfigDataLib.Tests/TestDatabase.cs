/*
 * Builds a throwaway SQLite database file for one test and points the static DBConfig of the data
 * managers at it, replacing whatever an earlier instance set. Each typed table passed in becomes a
 * table whose columns follow the typed columns. The file is removed on dispose.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SWConfigDataLib.Config;

namespace SWConfigDataLib.Tests
{
    /// <summary>A fresh SQLite database file with tables made from typed tables, set as the data managers' database.</summary>
    internal sealed class TestDatabase : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "swconfigdatalib-" + Guid.NewGuid().ToString("N") + ".db");

        public TestDatabase(params DataTable[] tables)
        {
            // last_insert_rowid gives the key SQLite assigned to the last insert on the
            // connection, which serves as the new row's identity.
            DBConfig.ProviderFactory = SQLiteFactory.Instance;
            DBConfig.IdentitySql = "SELECT last_insert_rowid()";
            DBConfig.setDBConnectionString("Data Source=" + file);
            // A table or column can carry its database name in the DbTable or DbColumn extended
            // property; otherwise the typed name is used. Non-null numeric and bool columns get
            // NOT NULL DEFAULT 0, so a non-null bool flag becomes a BIT NOT NULL DEFAULT 0 column.
            foreach (DataTable table in tables)
                Execute("CREATE TABLE [" + (table.ExtendedProperties["DbTable"] ?? table.TableName) + "] ("
                    + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => "[" + (c.ExtendedProperties["DbColumn"] ?? c.ColumnName) + "] " + Type(c) + (c.AllowDBNull || c.AutoIncrement || !Numeric(c) ? "" : " NOT NULL DEFAULT 0"))) + ")");
        }

        /// <summary>
        /// INTEGER PRIMARY KEY makes the column SQLite's rowid, the only form AUTOINCREMENT is
        /// allowed on; any type without a case falls back to NVARCHAR.
        /// </summary>
        private static string Type(DataColumn c) =>
            c.AutoIncrement ? "INTEGER PRIMARY KEY AUTOINCREMENT"
            : c.DataType == typeof(int) ? "INT" : c.DataType == typeof(short) ? "SMALLINT" : c.DataType == typeof(byte) ? "TINYINT" : c.DataType == typeof(long) ? "BIGINT"
            : c.DataType == typeof(bool) ? "BIT" : c.DataType == typeof(DateTime) ? "DATETIME" : c.DataType == typeof(Guid) ? "UNIQUEIDENTIFIER"
            : c.DataType == typeof(decimal) ? "DECIMAL" : c.DataType == typeof(byte[]) ? "BLOB" : "NVARCHAR";

        /// <summary>Columns that the database fills with 0 when an insert leaves them out, as its defaults do.</summary>
        private static bool Numeric(DataColumn c) => c.DataType == typeof(bool) || (c.DataType.IsPrimitive && c.DataType != typeof(char));

        public void Execute(string sql)
        {
            using (var connection = new SQLiteConnection(DBConfig.getDBConnectionString()))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Pooled connections keep the file open; clearing the pools first lets the delete
            // succeed.
            SQLiteConnection.ClearAllPools();
            System.IO.File.Delete(file);
        }
    }
}

namespace SWConfigDataLib.Tests
{
    internal static class Rows
    {
        /// <summary>A new group row with the required columns set.</summary>
        public static Datamanager.DataSetGroups.GroupsRow NewGroup(Datamanager.DataSetGroups ds, string name = "group")
        {
            Datamanager.DataSetGroups.GroupsRow row = ds.Groups.NewGroupsRow();
            row.Name = name;
            // The chained assignments give each of these columns a value, 0 or false, before the
            // row is added and written.
            row.ProfileID = row.LocationID = row.CallingType = row.CallingTimeout = row.LastCalledPosition = 0;
            row.AllowMemCalls = row.PlayAnnouncement = row.RecordVoiceMessage = row.RemoteInquiryEnabled = row.VoiceTranscriptionEnabled = false;
            return row;
        }
    }
}
