// Stand-in for the stored procedures of the configuration database (dbo.ixtenex_*), which SQLite doesn't have:
// "EXEC [@result =] [dbo].[name] @a, @b OUTPUT" runs the procedure of that name written here in C#, from what its
// callers pass and read back. Its parameters are the caller's (SqlParameters included): inputs by name, OUTPUT
// parameters and the return value set on them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerOnSqlite
{
    internal static class Procedures
    {
        private static readonly Regex Exec = new Regex(@"^\s*exec(?:ute)?\s+(?:(@\w+)\s*=\s*)?(?:\[?dbo\]?\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, Func<Call, int>> All = new Dictionary<string, Func<Call, int>>(StringComparer.OrdinalIgnoreCase)
        {
            ["ixtenex_delUser"] = DeleteUser,
            ["ixtenex_addUserPhoneCallEx2"] = AddUserPhoneCall,
            ["ixtenex_WriteGlobalConfigItem"] = WriteGlobalConfigItem,
            ["ixtenex_SetLanPhonePin"] = c => c.Exec("UPDATE Users SET LanPhonePin = @p0 WHERE UserID = @p1", c["value"], c["UserID"]) == 1 ? 0 : 1,
            ["ixtenex_IncreaseVoicemail"] = c => SetVoicemail(c, "NewVoicemail + 1"),
            ["ixtenex_SetNewVoicemailNum"] = c => SetVoicemail(c, "@p1"),
            ["ixtenex_CreateSipCredentialsView"] = c => Returning(c, c.Query(null, "SELECT * FROM SipCredentials")),
            ["ixtenex_GetNumberList"] = c => Returning(c, c.Query("Number:String iSiteID:Int32 iUserID:Int32",
                "SELECT Number, @p0, MIN(UserID) FROM InternalNumbers WHERE UserID IS NOT NULL GROUP BY Number", c.Get<int>("iLocalSiteID"))),
            ["ixtenex_GetAllowedInternalNumberList"] = c => Returning(c, c.Query(null,
                "SELECT InternalNumberID, Number, UserID, GroupID FROM InternalNumbers WHERE UserID IS NOT NULL OR (@p0 <> 0 AND GroupID IS NOT NULL) ORDER BY Number",
                c.Get<int>("IncludeGroups"))),
            ["ixtenex_CreateNumberMappingAdminView"] = c => Returning(c, c.Query(
                "PublicNumberID:Int32 PublicNumber:String InternalNumber:String UserID:Int32 GroupID:Int32 InternalNumberID:Int32 Trunks:String UserOrGroupName:String",
                "SELECT p.PublicNumberID, p.Number, i.Number, i.UserID, i.GroupID, i.InternalNumberID, ifnull(t.Name, ''), coalesce(u.Name, g.Name) " +
                "FROM PublicNumbers p JOIN InternalNumbers i ON i.InternalNumberID = p.InternalNumberID " +
                "LEFT JOIN Users u ON u.UserID = i.UserID LEFT JOIN [Groups] g ON g.GroupID = i.GroupID " +
                "LEFT JOIN (SELECT DISTINCT r.CountryCode || r.AreaCode || r.HeadNumber AS Head, o.Name FROM PortNumberRanges r JOIN Port o ON o.PortID = r.PortID) t " +
                "ON t.Head <> '' AND ltrim(p.Number, '+') LIKE ltrim(t.Head, '+') || '%' ORDER BY p.PublicNumberID, t.Name")),
            ["ixtenex_AppendChunkToFile"] = AppendChunkToFile,
            ["ixtenex_GetFileDownloadChunkByFileDataId"] = c => Returning(c, c.Query("ChunkData:Byte[]",
                "SELECT substr(FileData, @p1 + 1, @p2) FROM FileData WHERE FileDataID = @p0", c["FileDataId"], c.Get<long>("Offset"), c.Get<int>("ChunkSize"))),
            ["ixtenex_GetFileSizeByFileDataId"] = c => Returning(c, c.Query("FileSize:Int64", "SELECT length(FileData) FROM FileData WHERE FileDataID = @p0", c["FileDataId"])),
            ["ixtenex_SetFileDataValidFlag"] = c => c.Exec("UPDATE FileData SET Valid = @p1 WHERE FileDataID = @p0", c["FileDataID"], c.Get<bool>("Valid")) == 1 ? 0 : 1,
            ["ixtenex_DeleteFileData"] = c => c.Exec("DELETE FROM FileData WHERE FileDataID = @p0", c["FileDataId"]) == 1 ? 0 : 1,
        };

        /// <summary>Runs the procedure the command calls and returns its call, or null when the command calls none.</summary>
        internal static Call Run(Command command, string text)
        {
            Match match = Exec.Match(text);
            if (!match.Success)
                return null;
            string result = match.Groups[1].Value, name = match.Groups[2].Value;
            if (!All.TryGetValue(name, out Func<Call, int> procedure))
                throw new NotSupportedException("The SQLite stand-in has no stored procedure " + name + ".");
            var call = new Call(command);
            SQLiteTransaction own = command.SqliteTransaction == null ? command.SqliteConnection.BeginTransaction() : null;
            using (own)
            {
                call.Transaction = own ?? command.SqliteTransaction;
                int value = procedure(call);
                own?.Commit();
                if (result.Length > 0)
                    call.Set(result, value);
            }
            return call;
        }

        /// <summary>Returns the table as the procedure's result set, and 0 (success).</summary>
        private static int Returning(Call call, DataTable table)
        {
            call.Table = table;
            return 0;
        }

        /// <summary>Appends a piece to the file's data. Returns 0, or 1 for an unknown file.</summary>
        private static int AppendChunkToFile(Call call)
        {
            DataTable data = call.Query("FileData:Byte[]", "SELECT FileData FROM FileData WHERE FileDataID = @p0", call["FileDataID"]);
            if (data.Rows.Count == 0)
                return 1;
            byte[] old = data.Rows[0][0] as byte[] ?? new byte[0];
            call.Exec("UPDATE FileData SET FileData = @p1, LastUploadTime = @p2 WHERE FileDataID = @p0",
                call["FileDataID"], old.Concat((byte[])call["ChunkData"] ?? new byte[0]).ToArray(), DateTime.Now);
            return 0;
        }

        /// <summary>
        /// Deletes the user with the rows of every table that refers to it by UserID (its internal numbers and login among
        /// them) or to one of its internal numbers by InternalNumberID (public numbers among them); returns the rows deleted.
        /// </summary>
        private static int DeleteUser(Call call)
        {
            object userId = call["Original_UserID"];
            DataRowCollection Tables(string column, string owner) => call.Query("Name:String",
                "SELECT m.name FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table' AND m.name <> @p1 AND c.name = @p0 COLLATE NOCASE", column, owner).Rows;
            foreach (DataRow table in Tables("InternalNumberID", "InternalNumbers"))
                call.Exec("DELETE FROM [" + table[0] + "] WHERE InternalNumberID IN (SELECT InternalNumberID FROM InternalNumbers WHERE UserID = @p0)", userId);
            foreach (DataRow table in Tables("UserID", "Users"))
                call.Exec("DELETE FROM [" + table[0] + "] WHERE UserID = @p0", userId);
            call.Exec("DELETE FROM Users WHERE UserID = @p0", userId);
            return 0;
        }

        /// <summary>
        /// Adds a call to the user's journal, then takes out the oldest calls over the list length: outputs the number
        /// of calls, of calls not yet viewed, and the id of a call taken out. Returns 1, or 0 for an unknown user.
        /// </summary>
        private static int AddUserPhoneCall(Call call)
        {
            object userId = call["UserID"];
            if (call.Scalar<int>("SELECT COUNT(*) FROM Users WHERE UserID = @p0", userId) == 0)
                return 0;
            call.Exec("INSERT OR REPLACE INTO UserPhoneCalls (IpPbxPhoneCallID, UserID, CallingNumber, CallingNumberCanonical, DateTime, State, CallingName, " +
                "CalledName, CalledNumber, CalledNumberCanonical, ConnectedName, ConnectedNumber, ConnectedNumberCanonical, StartTime, EndTime, Viewed) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, 0)",
                call["IppbxPhoneCallID"], userId, call["CallingNumber"], call["CallingNumberCanonical"], call["DateTime"], call["State"], call["CallingName"],
                call["CalledName"], call["CalledNumber"], call["CalledNumberCanonical"], call["ConnectedName"], call["ConnectedNumber"], call["ConnectedNumberCanonical"],
                call["StartTime"], call["EndTime"]);
            int? deleted = null;
            int max = call.Get<int?>("MaxPhoneCallListLen") ?? 20;
            while (call.Scalar<int>("SELECT COUNT(*) FROM UserPhoneCalls WHERE UserID = @p0", userId) > max)
            {
                deleted = call.Scalar<int>("SELECT IpPbxPhoneCallID FROM UserPhoneCalls WHERE UserID = @p0 ORDER BY DateTime, IpPbxPhoneCallID LIMIT 1", userId);
                call.Exec("DELETE FROM UserPhoneCalls WHERE UserID = @p0 AND IpPbxPhoneCallID = @p1", userId, deleted);
            }
            call.Set("NumPhoneCalls", call.Scalar<int>("SELECT COUNT(*) FROM UserPhoneCalls WHERE UserID = @p0", userId));
            call.Set("NumNewPhoneCalls", call.Scalar<int>("SELECT COUNT(*) FROM UserPhoneCalls WHERE UserID = @p0 AND Viewed = 0", userId));
            call.Set("DeletedCallId", deleted);
            return 1;
        }

        /// <summary>Inserts or replaces the item of section, subsection and key. Returns 0.</summary>
        private static int WriteGlobalConfigItem(Call call)
        {
            string[] names = { "Section", "SubSection", "KeyName", "ValueType", "ValueString", "ValueBinary", "ValueInt", "ValueLong", "ValueDecimal", "ValueGuid", "ValueText", "ValueDateTime" };
            call.Exec("INSERT OR REPLACE INTO GlobalConfigItems (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")",
                names.Select(n => call[n]).ToArray());
            return 0;
        }

        /// <summary>Sets the user's count of new voicemails (an expression of the count and @p1) and returns it as NewVoicemail.</summary>
        private static int SetVoicemail(Call call, string value)
        {
            call.Exec("UPDATE Users SET NewVoicemail = " + value + " WHERE UserID = @p0", call["UserID"], call["Num"]);
            return Returning(call, call.Query("NewVoicemail:Int32", "SELECT NewVoicemail FROM Users WHERE UserID = @p0", call["UserID"]));
        }

        internal sealed class Call
        {
            private readonly Command command;

            internal Call(Command command)
            {
                this.command = command;
            }

            internal SQLiteTransaction Transaction { get; set; }

            /// <summary>The result set the procedure returns (null: none).</summary>
            internal DataTable Table { get; set; }

            /// <summary>Rows its statements changed.</summary>
            internal int Rows { get; private set; }

            internal DbParameter Find(string name) =>
                command.ParameterList.FirstOrDefault(p => string.Equals(p.ParameterName?.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

            /// <summary>The value of an input parameter; null for NULL or a parameter not passed.</summary>
            internal object this[string name]
            {
                get
                {
                    object value = Find(name)?.Value;
                    return value is DBNull ? null : value;
                }
            }

            internal T Get<T>(string name)
            {
                object value = this[name];
                return value == null ? default(T) : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }

            /// <summary>Sets an OUTPUT parameter, where the caller passed it.</summary>
            internal void Set(string name, object value)
            {
                DbParameter parameter = Find(name);
                if (parameter != null)
                    parameter.Value = value ?? DBNull.Value;
            }

            /// <summary>Runs a statement with the arguments as @p0, @p1, ...; returns the rows it changed.</summary>
            internal int Exec(string sql, params object[] args)
            {
                using (SQLiteCommand sqlite = Sqlite(sql, args))
                {
                    int rows = sqlite.ExecuteNonQuery();
                    Rows += rows;
                    return rows;
                }
            }

            internal T Scalar<T>(string sql, params object[] args)
            {
                using (SQLiteCommand sqlite = Sqlite(sql, args))
                {
                    object value = sqlite.ExecuteScalar();
                    return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
                }
            }

            /// <summary>The rows of a query, in a table whose columns have the given names and types ("Name:Int32 ..."; null: the query's own).</summary>
            internal DataTable Query(string columns, string sql, params object[] args)
            {
                var table = new DataTable();
                using (SQLiteCommand sqlite = Sqlite(sql, args))
                using (SQLiteDataReader reader = sqlite.ExecuteReader())
                {
                    if (columns == null)
                    {
                        table.Load(reader);
                        return table;
                    }
                    foreach (string column in columns.Split(' '))
                    {
                        string[] part = column.Split(':');
                        table.Columns.Add(part[0], Type.GetType("System." + part[1]));
                    }
                    while (reader.Read())
                        table.Rows.Add(table.Columns.Cast<DataColumn>()
                            .Select(c => reader.IsDBNull(c.Ordinal) ? DBNull.Value : Convert.ChangeType(reader.GetValue(c.Ordinal), c.DataType)).ToArray());
                }
                return table;
            }

            private SQLiteCommand Sqlite(string sql, object[] args)
            {
                var sqlite = new SQLiteCommand(sql, command.SqliteConnection, Transaction);
                for (int i = 0; i < args.Length; i++)
                    sqlite.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                return sqlite;
            }
        }
    }
}
