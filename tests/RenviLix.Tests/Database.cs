using System;
using System.IO;
using System.Threading;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model;
using RenviLix.Security;
using SqlServerOnSqlite;
using SWConfigDataLib.Config;
using Xunit;

namespace RenviLix.Tests
{
    /// <summary>
    /// One new database file of the SQLite stand-in for the test run, set as the database of the configuration
    /// controller and of the data managers, and the users the tests sign in with.
    /// </summary>
    internal static class Database
    {
        internal static readonly string ConnectionString;

        static Database()
        {
            string file = Path.Combine(Path.GetTempPath(), "renvilix-" + Guid.NewGuid().ToString("N") + ".db");
            ConnectionString = "Data Source=" + file + ";Initial Catalog=IpPbx;Integrated Security=True;MultipleActiveResultSets=True";
            SqliteDatabase.Install(ConnectionString);
            ConnectionManager.SetConnectionString(ConnectionString);
            DBConfig.ProviderFactory = Factory.Instance;
            DBConfig.IdentitySql = SqliteDatabase.IdentitySql;
            DBConfig.setDBConnectionString(ConnectionString);
            RenviLix.ChangeManagement.ChangeManager.Start();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                File.Delete(file);
            };
        }

        /// <summary>A new user with a password; admin profile 3 grants the roles Administrators and ConfigRead.</summary>
        internal static int CreateUser(string login, string password, int adminProfileId = 3)
        {
            User user = new UserDataAdapter().CreateUser(new User { Name = login, Login = login, LocationID = 1, ProfileID = 1, FeatureProfileID = 1, AdminProfileID = adminProfileId });
            new LoginDataAdapter().SetUserCredentials(user.UserID, login, password, false, change => { });
            return user.UserID;
        }

        /// <summary>Runs SQL on the database (to set up configuration values); the arguments are @p0, @p1, ...</summary>
        internal static void Execute(string sql, params object[] args)
        {
            using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + ConnectionString.Split(';')[0].Substring("Data Source=".Length)))
            using (var command = new System.Data.SQLite.SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Signs in with user name and password, as the service's validator does, and makes the user the caller.</summary>
        internal static SPrincipal SignIn(string login, string password)
        {
            SPrincipal principal = SPrincipal.GetIpPbxPrincipal(login, password);
            Thread.CurrentPrincipal = principal;
            return principal;
        }
    }

    /// <summary>The tests share the database and the service's static state: one at a time.</summary>
    [CollectionDefinition("database", DisableParallelization = true)]
    public class DatabaseCollection
    {
    }
}
