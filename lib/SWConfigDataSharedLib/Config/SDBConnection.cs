using System;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Win32;
using SWConfigDataSharedLib.Security;

namespace SWConfigDataSharedLib.Config
{
    /// <summary>
    /// Settings of the connection to the configuration database (server instance, database, login),
    /// stored crypted (<see cref="SCrypt"/> with an additional key) in the registry or in the database.
    /// </summary>
    public class SDBConnection
    {
        /// <summary>Which of the stored connections: the SQL connection, or the one for writing.</summary>
        public enum ConnectionType
        {
            Sql,
            Write,
        }

        private readonly SqlConnectionStringBuilder builder;

        /// <summary>The ADO.NET provider the connection is opened with (SqlClient, or the one the data managers select).</summary>
        public static DbProviderFactory ProviderFactory { get; set; } = SqlClientFactory.Instance;

        /// <summary>Takes a plain connection string, or one crypted without additional key.</summary>
        public SDBConnection(string connectionString)
        {
            builder = Parse(connectionString) ?? Parse(new SCrypt().DecryptString(connectionString))
                      ?? throw new ArgumentException("Not a database connection string", nameof(connectionString));
        }

        private SDBConnection(SqlConnectionStringBuilder builder)
        {
            this.builder = builder;
        }

        private static SqlConnectionStringBuilder Parse(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return null;
            try
            {
                var result = new SqlConnectionStringBuilder(connectionString);
                return string.IsNullOrEmpty(result.DataSource) ? null : result;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>Server (and instance) name.</summary>
        public string DBInstance => builder.DataSource;

        public string DBName => builder.InitialCatalog;

        public string UserID => builder.UserID;

        public bool IntegratedSecurity => builder.IntegratedSecurity;

        /// <summary>The connection string; with multipleActiveResultSets as Entity Framework contexts need it.</summary>
        public string ConnectionString(bool multipleActiveResultSets)
        {
            var result = new SqlConnectionStringBuilder(builder.ConnectionString)
            {
                MultipleActiveResultSets = multipleActiveResultSets,
            };
            return result.ConnectionString;
        }

        /// <summary>The settings crypted with the additional key, as stored.</summary>
        public string ToCryptedString(string additionalKey)
        {
            return new SCrypt(additionalKey).EncryptString(builder.ConnectionString);
        }

        public static SDBConnection FromCryptedString(string additionalKey, string cryptedString)
        {
            string plain = new SCrypt(additionalKey).DecryptString(cryptedString);
            return new SDBConnection(Parse(plain) ?? throw new ArgumentException("Not a crypted database connection", nameof(cryptedString)));
        }

        /// <summary>Reads the stored connection of the given type from the registry (<see cref="Config.RegistryKeyPath"/>).</summary>
        public static SDBConnection FromRegistry(string additionalKey, ConnectionType type)
        {
            if (type == ConnectionType.Write)
            {
                string write = ReadRegistry("DBConnectionWrite");
                if (!string.IsNullOrEmpty(write))
                    return FromCryptedString(additionalKey, write);
            }
            return FromRegistry(additionalKey, "DBConnection");
        }

        /// <summary>Reads a stored connection from the registry value of the given name.</summary>
        public static SDBConnection FromRegistry(string additionalKey, string valueName)
        {
            string crypted = ReadRegistry(valueName);
            if (string.IsNullOrEmpty(crypted))
                throw new InvalidOperationException(string.Format("No database connection in HKLM\\{0}\\{1}", Config.RegistryKeyPath, valueName));
            return FromCryptedString(additionalKey, crypted);
        }

        private static string ReadRegistry(string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.RegistryKeyPath))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        private DbConnection Open()
        {
            DbConnection connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionString(false);
            connection.Open();
            return connection;
        }

        private T Query<T>(string sql, Func<DbCommand, T> read, params object[] args)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < args.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = args[i];
                    command.Parameters.Add(parameter);
                }
                return read(command);
            }
        }

        /// <summary>Opens the connection once; false (with the error) where that fails, unless throwException.</summary>
        public bool TestConnection(bool throwException, out string error)
        {
            error = string.Empty;
            try
            {
                using (Open())
                    return true;
            }
            catch (Exception ex) when (!throwException)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Whether a DATABASEPROPERTYEX option (e.g. IsAutoShrink) is set on the database.</summary>
        public bool IsDatabaseOptionSet(string option)
        {
            return Query("SELECT CONVERT(int, DATABASEPROPERTYEX(DB_NAME(), @p0))", command =>
            {
                object value = command.ExecuteScalar();
                return value != null && value != DBNull.Value && Convert.ToInt32(value) == 1;
            }, option);
        }

        /// <summary>Server product, edition and versions, database file sizes, and whether the edition limits the size (Express).</summary>
        public void ReadServerInformations(out string productName, out string edition, out string productVersion, out string fileVersion,
            out long fileSizeKB, out long usedSizeKB, out bool isThrottled, out int majorVersion, out int maxFileSizeKB)
        {
            const string sql =
                "SELECT CONVERT(nvarchar(256), SERVERPROPERTY('ProductLevel')), CONVERT(nvarchar(256), SERVERPROPERTY('Edition')), " +
                "CONVERT(nvarchar(256), SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(256), @@VERSION), CONVERT(int, SERVERPROPERTY('EngineEdition')), " +
                "(SELECT SUM(CONVERT(bigint, size)) * 8 FROM sys.database_files WHERE type = 0), " +
                "(SELECT SUM(CONVERT(bigint, FILEPROPERTY(name, 'SpaceUsed'))) * 8 FROM sys.database_files WHERE type = 0)";
            string[] text = new string[4];
            long[] sizes = new long[2];
            int engineEdition = 0;
            Query(sql, command =>
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        for (int i = 0; i < 4; i++)
                            text[i] = reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
                        engineEdition = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                        sizes[0] = reader.IsDBNull(5) ? 0 : reader.GetInt64(5);
                        sizes[1] = reader.IsDBNull(6) ? 0 : reader.GetInt64(6);
                    }
                }
                return 0;
            });
            productName = text[3].Split('\n')[0].Trim();
            edition = text[1];
            productVersion = text[2];
            fileVersion = text[0];
            fileSizeKB = sizes[0];
            usedSizeKB = sizes[1];
            Version version;
            majorVersion = Version.TryParse(productVersion, out version) ? version.Major : 0;
            // Express (engine edition 4) limits a database to 10 GB since SQL Server 2008 R2, 4 GB before.
            isThrottled = engineEdition == 4;
            maxFileSizeKB = isThrottled ? (majorVersion >= 10 ? 10 * 1024 * 1024 : 4 * 1024 * 1024) : 0;
        }

        /// <summary>
        /// Version of the DAC package the database was deployed with, as its newest schema version records it (0.0 where
        /// none is recorded).
        /// </summary>
        public Version GetCurrentDacPackVersion()
        {
            return Query("SELECT [DacPackVersion] FROM [dbo].[SchemaVersion] ORDER BY [Version] DESC", command =>
            {
                Version version;
                return Version.TryParse(command.ExecuteScalar() as string, out version) ? version : new Version(0, 0);
            });
        }
    }
}
