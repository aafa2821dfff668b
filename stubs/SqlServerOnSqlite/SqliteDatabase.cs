// Stand-in for the SQL Server that holds the configuration database: a connection setting whose Data Source is a
// .db file selects a SQLite file instead (e.g. "Data Source=/var/lib/ippbx/config.db"), for Entity Framework
// (Configuration.cs) and for ADO.NET code that takes its DbProviderFactory (Factory). A missing file is created
// from ConfigDatabase.sql: the tables and the rows the service needs to start.
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;

namespace SqlServerOnSqlite
{
    public static class SqliteDatabase
    {
        private static readonly object Lock = new object();
        private static bool installed;

        /// <summary>The statement that reads the identity a connection's last insert gave (SCOPE_IDENTITY() of SQL Server).</summary>
        public const string IdentitySql = "SELECT last_insert_rowid()";

        /// <summary>Whether the connection string names a SQLite file (a Data Source ending in .db) rather than a SQL Server.</summary>
        public static bool Selects(string connectionString) =>
            DataSource(connectionString)?.EndsWith(".db", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Makes Entity Framework use the stand-in (before its first use in the process) and creates the database
        /// file when it is absent.
        /// </summary>
        public static void Install(string connectionString)
        {
            lock (Lock)
            {
                if (!installed)
                {
                    DbConfiguration.SetConfiguration(new Configuration());
                    installed = true;
                }
                string file = DataSource(connectionString);
                if (!File.Exists(file))
                    Create(file);
            }
        }

        private static void Create(string file)
        {
            string script;
            using (Stream stream = typeof(SqliteDatabase).Assembly.GetManifestResourceStream("SqlServerOnSqlite.ConfigDatabase.sql"))
            using (var reader = new StreamReader(stream))
                script = reader.ReadToEnd();
            try
            {
                using (var connection = new SQLiteConnection(ToSqlite("Data Source=" + file)))
                {
                    connection.Open();
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    using (var command = new SQLiteCommand(script, connection, transaction))
                    {
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }
            catch
            {
                SQLiteConnection.ClearAllPools();
                File.Delete(file);
                throw;
            }
        }

        private static string DataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder();
            try
            {
                builder.ConnectionString = connectionString ?? string.Empty;
            }
            catch (ArgumentException)
            {
                return null;
            }
            return builder.TryGetValue("Data Source", out object value) || builder.TryGetValue("Server", out value) ? value as string : null;
        }

        /// <summary>
        /// SQLite's connection string for the file of a SQL Server connection string: Guids stored as text, waits on
        /// locks, foreign keys enforced (the schema's ON DELETE CASCADE, as SQL Server does), the connection's own
        /// type names (Connection), no enlisting in an ambient transaction: the code opens none, and those Mono's WCF
        /// leaves on pool threads are never completed (the writes would hold the database's lock until they time out).
        /// </summary>
        internal static string ToSqlite(string connectionString)
        {
            string file = DataSource(connectionString);
            return string.IsNullOrEmpty(file) ? string.Empty
                : new SQLiteConnectionStringBuilder { DataSource = file, BinaryGUID = false, JournalMode = SQLiteJournalModeEnum.Wal, DefaultTimeout = 30, ForeignKeys = true, Enlist = false,
                    Flags = SQLiteConnectionFlags.Default | SQLiteConnectionFlags.UseConnectionTypes }.ToString();
        }
    }
}
