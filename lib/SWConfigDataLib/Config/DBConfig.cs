using System;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Config
{
    /// <summary>
    /// Where the data managers find the configuration database, and the service's own settings that
    /// the setup stores in the registry key of the configuration data store.
    /// </summary>
    public static class DBConfig
    {
        /// <summary>Registry key (HKLM) of the PBX server application, which holds its standby configuration.</summary>
        public const string IpPbxSrvAppRegKey = @"SOFTWARE\IpPbx\IpPbxSrv";

        private static string dbConnectionString = string.Empty;

        /// <summary>The ADO.NET provider of the data managers and of the connection settings' own queries (<see cref="SDBConnection"/>).</summary>
        public static DbProviderFactory ProviderFactory
        {
            get => SDBConnection.ProviderFactory;
            set => SDBConnection.ProviderFactory = value;
        }

        /// <summary>The statement that reads the identity value of the last insert on the same connection.</summary>
        public static string IdentitySql { get; set; } = "SELECT CAST(SCOPE_IDENTITY() AS int)";

        /// <summary>The query that reads the database server's current UTC time.</summary>
        public static string UtcNowSql { get; set; } = "SELECT GETUTCDATE()";

        public static ProviderProfileManager ProviderProfileManager { get; } = new ProviderProfileManager();

        /// <summary>Sets the connection string every data manager without its own connection uses.</summary>
        public static void setDBConnectionString(string connectionString) => dbConnectionString = connectionString ?? string.Empty;

        public static string getDBConnectionString() => dbConnectionString;

        public static SDBConnection GetDbConnection() => new SDBConnection(dbConnectionString);

        public static string getCryptedDBConnectionString() => Read("DBConnection") as string;

        public static void setCryptedDBConnectionString(string crypted) => Write("DBConnection", crypted);

        public static string getCryptedReportDBConnectionString() => Read("ReportDBConnection") as string;

        public static void setCryptedReportDBConnectionString(string crypted) => Write("ReportDBConnection", crypted);

        public static string FaxSrvName
        {
            get => Read("FaxServer") as string ?? string.Empty;
            set => Write("FaxServer", value ?? string.Empty);
        }

        public static ushort getTCPPort() => Read("TCPPort") is int port ? (ushort)port : (ushort)0;

        public static void setTCPPort(ushort port) => Write("TCPPort", (int)port);

        public static int getHTTPPort() => Read("HTTPPort") is int port ? port : 0;

        public static void setHTTPPort(int port) => Write("HTTPPort", port);

        /// <summary>The address the setup chose for this server, or null.</summary>
        public static IPAddress getIPAddress() => IPAddress.TryParse(Read("IPAddress") as string, out IPAddress address) ? address : null;

        public static void setIPAddress(IPAddress address) => Write("IPAddress", address?.ToString() ?? string.Empty);

        /// <summary>The configured address of this server, else its first IPv4 address that is up, else loopback.</summary>
        public static IPAddress GetLocalIpAddress() =>
            getIPAddress() ?? NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;

        private static object Read(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SWConfigDataSharedLib.Config.Config.RegistryKeyPath))
                return key?.GetValue(name);
        }

        private static void Write(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SWConfigDataSharedLib.Config.Config.RegistryKeyPath))
                key.SetValue(name, value);
        }
    }
}
