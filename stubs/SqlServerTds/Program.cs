// Stand-in for the SQL Server of the VisualGroups queue database, which the pages (010, 016) reach through
// System.Data.SqlClient: on 127.0.0.1 at the setting "Port" it speaks SQL Server's wire protocol (Session.cs) and runs
// the statements it is sent on a SQLite file through stubs/SqlServerOnSqlite (which takes out the [dbo]. prefix and
// converts the parameters). The file is the setting "Database" (or the first argument); a missing one is made from the
// setting "Schema" (010's svg_ta_schema.sql), with SQL Server's identity column and (max) types in SQLite's words.
using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using SqlServerOnSqlite;

namespace SqlServerTds
{
    public static class Program
    {
        private static readonly Regex Identity = new Regex(@"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+NOT\s+NULL\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);

        public static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string database = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(folder, ConfigurationManager.AppSettings["Database"]));
            if (!File.Exists(database))
                Create(database, File.ReadAllText(Path.Combine(folder, ConfigurationManager.AppSettings["Schema"])));
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serving {0} on 127.0.0.1:{1}", database, port);
            for (;;)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, database, ConfigurationManager.AppSettings["UserName"], ConfigurationManager.AppSettings["Password"]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        private static void Create(string database, string schema)
        {
            using (var connection = new Connection("Data Source=" + database))
            {
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = Identity.Replace(schema, "INTEGER PRIMARY KEY AUTOINCREMENT").Replace("(max)", string.Empty);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
