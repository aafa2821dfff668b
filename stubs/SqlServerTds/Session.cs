// Stand-in for SQL Server's side of its wire protocol (TDS 7.4) for one client connection, the messages that
// System.Data.SqlClient sends for the VisualGroups pages: pre-login (no encryption), login (the SQL login of the
// settings), SQL batches, and RPCs of sp_executesql with int, nvarchar and varbinary parameters. Rows go back as int,
// nvarchar(max) and varbinary(max) columns; a statement that fails, as SQL Server's error.
// SQL Server's isnull() is SQLite's ifnull(). Stored procedures other than sp_executesql are unknown here.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SqlServerOnSqlite;

namespace SqlServerTds
{
    internal sealed class Session
    {
        private const byte Batch = 1, Rpc = 3, TabularResult = 4, Login7 = 16, PreLogin = 18;
        private const byte DoneToken = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, SelectCommand = 0xC1, OtherCommand = 0xC5;
        /// <summary>
        /// The packet size is fixed at 4096, whatever size the client's login asks for. SQL Server
        /// agrees on the size the client requests, within its limits, and reports that size back.
        /// </summary>
        private const int PacketSize = 4096, ExecuteSqlProcId = 10;
        // Column types: int, varbinary(max), nvarchar(max) in the collation SQL_Latin1_General_CP1_CI_AS.
        private static readonly byte[] IntType = { 0x26, 4 }, BinaryType = { 0xA5, 0xFF, 0xFF }, StringType = { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly TcpClient client;
        private readonly string database, userName, password;
        private Connection connection;

        internal Session(TcpClient client, string database, string userName, string password)
        {
            this.client = client;
            this.database = database;
            this.userName = userName;
            this.password = password;
        }

        internal void Run()
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] message;
                    while ((message = Read(stream, out byte type)) != null)
                    {
                        var answer = new Tokens();
                        bool open = true;
                        try
                        {
                            switch (type)
                            {
                                case PreLogin: PreLoginAnswer(answer); break;
                                case Login7: open = Login(message, answer); break;
                                case Batch: Execute(Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message)), null, answer, false); break;
                                case Rpc: Call(message, answer); break;
                                default: throw new NotSupportedException(string.Format("Messages of type {0} are not taken by this stand-in.", type));
                            }
                        }
                        catch (Exception e)
                        {
                            answer = new Tokens();
                            // Here, as in Execute, any failure goes back as error 50000 with the
                            // exception's text, not with the number SQL Server itself would raise
                            // for that fault.
                            answer.Error(50000, e.Message);
                            answer.Done(DoneToken, DoneError, 0, 0);
                        }
                        Send(stream, answer.ToArray());
                        if (!open)
                            break;
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
                finally
                {
                    connection?.Dispose();
                }
            }
        }

        /// <summary>The next message of the client (its packets' data), or null when the client has closed.</summary>
        private static byte[] Read(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - header.Length];
                if (!ReadFully(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>Sends the answer in packets of the size the login agreed on.</summary>
        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = id;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if ((offset += length) == data.Length)
                    return;
            }
        }

        /// <summary>The server's version, no encryption, the instance found, no MARS.</summary>
        private static void PreLoginAnswer(Tokens answer)
        {
            byte[] tokens = { 0, 1, 2, 4 };
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                answer.Write(tokens[i]);
                answer.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            answer.Write((byte)0xFF);
            foreach (byte[] option in options)
                answer.Write(option);
        }

        /// <summary>Takes the SQL login of the settings (any login where they name none) and opens the database file.</summary>
        private bool Login(byte[] message, Tokens answer)
        {
            string user = LoginField(message, 40, false), secret = LoginField(message, 44, true), catalog = LoginField(message, 68, false);
            if (!string.IsNullOrEmpty(userName) && (user != userName || secret != password))
            {
                answer.Error(18456, string.Format("Login failed for user '{0}'.", user));
                answer.Done(DoneToken, DoneError, 0, 0);
                return false;
            }
            connection = new Connection("Data Source=" + database);
            connection.Open();
            // The database named in the login is echoed back as the current one without any check.
            // SQL Server refuses a login to a database that does not exist.
            answer.Token(0xE3, t => { t.Write((byte)1); t.BVarChar(catalog); t.BVarChar("master"); });
            // SQL_Latin1_General_CP1_CI_AS, the collation of the client's string parameters
            answer.Token(0xE3, t => { t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
            answer.Token(0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); t.BVarChar("SqlServerTds"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
            answer.Token(0xE3, t => { t.Write((byte)4); t.BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)); t.BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)); });
            answer.Done(DoneToken, 0, 0, 0);
            return true;
        }

        /// <summary>A text field of the login message (its offset and length at the position); the password unscrambled.</summary>
        private static string LoginField(byte[] message, int position, bool scrambled)
        {
            int offset = BitConverter.ToUInt16(message, position), length = BitConverter.ToUInt16(message, position + 2) * 2;
            byte[] text = message.Skip(offset).Take(length).ToArray();
            if (scrambled)
                for (int i = 0; i < text.Length; i++)
                    text[i] = (byte)((text[i] ^ 0xA5) << 4 | (text[i] ^ 0xA5) >> 4);
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>Where the request follows the headers (transaction descriptor) that open a batch or RPC.</summary>
        private static int Headers(byte[] message) => (int)BitConverter.ToUInt32(message, 0);

        /// <summary>An RPC: sp_executesql runs its statement with the parameters after the statement and their declarations.</summary>
        private void Call(byte[] message, Tokens answer)
        {
            int at = Headers(message), length = BitConverter.ToUInt16(message, at);
            string name = length == 0xFFFF ? null : Encoding.Unicode.GetString(message, at + 2, length * 2);
            int procId = length == 0xFFFF ? BitConverter.ToUInt16(message, at + 2) : 0;
            at += 2 + (length == 0xFFFF ? 2 : length * 2) + 2;
            var parameters = new List<KeyValuePair<string, object>>();
            while (at < message.Length)
            {
                string parameter = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;
                parameters.Add(new KeyValuePair<string, object>(parameter, Value(message, ref at)));
            }
            if (procId != ExecuteSqlProcId && !string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                answer.Error(2812, string.Format("Could not find stored procedure '{0}'.", name ?? procId.ToString(CultureInfo.InvariantCulture)));
                answer.Done(DoneProc, DoneError, 0, 0);
                return;
            }
            // The second parameter, the declarations, is skipped, so the values keep the types
            // they arrived with. SQL Server converts each value to its declared type.
            bool done = Execute((string)parameters[0].Value, parameters.Skip(2), answer, true);
            answer.Write((byte)0x79);
            answer.Write(done ? 0 : 1);
            answer.Done(DoneProc, done ? (ushort)0 : DoneError, 0, 0);
        }

        /// <summary>A parameter value of an RPC, read from its type info on.</summary>
        private static object Value(byte[] message, ref int at)
        {
            byte type = message[at++];
            switch (type)
            {
                case 0x26: // INTN
                {
                    int length = message[++at];
                    at += 1 + length;
                    return length == 0 ? null : length == 4 ? BitConverter.ToInt32(message, at - length) : (object)BitConverter.ToInt64(message, at - length);
                }
                case 0xE7: // NVARCHAR
                case 0xA5: // VARBINARY
                {
                    bool max = BitConverter.ToUInt16(message, at) == 0xFFFF;
                    at += type == 0xE7 ? 7 : 2; // the collation of a string
                    byte[] data = max ? Chunks(message, ref at) : Short(message, ref at);
                    return type == 0xE7 && data != null ? Encoding.Unicode.GetString(data) : (object)data;
                }
                default:
                    throw new NotSupportedException(string.Format("Parameters of type 0x{0:X2} are not taken by this stand-in.", type));
            }
        }

        private static byte[] Short(byte[] message, ref int at)
        {
            int length = BitConverter.ToUInt16(message, at);
            at += 2;
            if (length == 0xFFFF)
                return null;
            at += length;
            return message.Skip(at - length).Take(length).ToArray();
        }

        /// <summary>A (max) value: its total length, then chunks each with its length, up to an empty one.</summary>
        private static byte[] Chunks(byte[] message, ref int at)
        {
            ulong total = BitConverter.ToUInt64(message, at);
            at += 8;
            if (total == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (int length; (length = BitConverter.ToInt32(message, at)) > 0; at += length)
            {
                at += 4;
                data.Write(message, at, length);
            }
            at += 4;
            return data.ToArray();
        }

        /// <summary>Runs the statements and writes their results (in a procedure: inside it); false where they failed.</summary>
        private bool Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, Tokens answer, bool inProcedure)
        {
            byte done = inProcedure ? DoneInProc : DoneToken;
            ushort more = inProcedure ? DoneMore : (ushort)0;
            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    // The rewrite also changes isnull( inside string literals and comments of the
                    // statement, which SQL Server would leave as plain text.
                    command.CommandText = IsNull.Replace(sql, "ifnull(");
                    foreach (KeyValuePair<string, object> parameter in parameters ?? new KeyValuePair<string, object>[0])
                    {
                        DbParameter value = command.CreateParameter();
                        value.ParameterName = parameter.Key;
                        value.Value = parameter.Value ?? DBNull.Value;
                        command.Parameters.Add(value);
                    }
                    bool rows = false;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                Result(reader, answer, done);
                                rows = true;
                            }
                        }
                        while (reader.NextResult());
                        // One DONE closes the whole batch, whereas SQL Server sends one per
                        // statement with that statement's own count. Here the count of affected
                        // rows is also dropped once any statement has returned rows.
                        if (rows)
                            answer.Done(done, more, SelectCommand, 0);
                        else
                            answer.Done(done, (ushort)(DoneCount | more), OtherCommand, Math.Max(0, reader.RecordsAffected));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                answer.Error(50000, e.Message);
                answer.Done(done, (ushort)(DoneError | more), 0, 0);
                return false;
            }
        }

        /// <summary>One result set: the columns as SQL Server's types (as their values or, without any, their declarations say), then the rows.</summary>
        private static void Result(DbDataReader reader, Tokens answer, byte done)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new byte[reader.FieldCount][];
            answer.Write((byte)0x81);
            answer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                Type type = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull))?.GetType() ?? reader.GetFieldType(i);
                // Only int, long and byte[] values keep a type of their own. Every other value, a
                // double 2.5 for example, goes as the nvarchar text "2.5", where SQL Server would
                // send a float, decimal or date column. Long values go as int, so one outside
                // int's range throws in Convert.ToInt32 instead of coming back as bigint.
                types[i] = type == typeof(byte[]) ? BinaryType : type == typeof(long) || type == typeof(int) ? IntType : StringType;
                answer.Write(0);          // user type
                answer.Write((ushort)1);  // nullable
                answer.Write(types[i]);
                answer.BVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                answer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    object value = row[i] is DBNull ? null : row[i];
                    if (types[i] == BinaryType || types[i] == StringType)
                        answer.Chunks(value == null ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)));
                    else if (value == null)
                        answer.Write((byte)0);
                    else
                    {
                        answer.Write((byte)4);
                        answer.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    }
                }
            }
            answer.Done(done, (ushort)(DoneCount | DoneMore), SelectCommand, rows.Count);
        }

        /// <summary>The tokens of an answer, as SQL Server writes them (little-endian).</summary>
        private sealed class Tokens : BinaryWriter
        {
            internal Tokens() : base(new MemoryStream())
            {
            }

            internal byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

            internal void BVarChar(string text)
            {
                Write((byte)(text ?? string.Empty).Length);
                Write(Encoding.Unicode.GetBytes(text ?? string.Empty));
            }

            /// <summary>A token with its length before its body.</summary>
            internal void Token(byte token, Action<Tokens> body)
            {
                var tokens = new Tokens();
                body(tokens);
                byte[] data = tokens.ToArray();
                Write(token);
                Write((ushort)data.Length);
                Write(data);
            }

            internal void Error(int number, string text) => Token(0xAA, t =>
            {
                t.Write(number);
                // State 1 and class 16 go with every error, also the failed login 18456, which SQL
                // Server raises with class 14.
                t.Write(new byte[] { 1, 16 }); // state, class
                t.Write((ushort)text.Length);
                t.Write(Encoding.Unicode.GetBytes(text));
                t.BVarChar("SqlServerTds");
                t.BVarChar(string.Empty);
                t.Write(1); // line
            });

            internal void Done(byte token, ushort status, ushort command, long count)
            {
                Write(token);
                Write(status);
                Write(command);
                Write(count);
            }

            /// <summary>A (max) value in one chunk, or its null.</summary>
            internal void Chunks(byte[] data)
            {
                if (data == null)
                {
                    Write(ulong.MaxValue);
                    return;
                }
                Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    Write(data.Length);
                    Write(data);
                }
                Write(0);
            }
        }
    }
}
