// Stand-in for SQL Server's built-in and the configuration database's scalar functions on SQLite: the canonical
// functions Entity Framework passes through by name (DbFunctions.AddDays, TruncateTime), dbo.swbpx_CanonicalizeNumber,
// and the reading of datetimeoffset columns (stored as text) as DateTimeOffset.
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace SqlServerOnSqlite
{
    internal static class Functions
    {
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        private static readonly SQLiteTypeCallbacks DateTimeOffsetColumns = SQLiteTypeCallbacks.Create(null, ReadDateTimeOffset, null, null);

        /// <summary>Sets up a connection that has just been opened.</summary>
        internal static void Bind(SQLiteConnection connection)
        {
            connection.Flags |= SQLiteConnectionFlags.UseConnectionReadValueCallbacks;
            connection.SetTypeCallbacks("datetimeoffset", DateTimeOffsetColumns);
            connection.BindFunction(new SQLiteFunctionAttribute("AddDays", 2, FunctionType.Scalar), new AddDays());
            connection.BindFunction(new SQLiteFunctionAttribute("TruncateTime", 1, FunctionType.Scalar), new TruncateTime());
            connection.BindFunction(new SQLiteFunctionAttribute("swbpx_CanonicalizeNumber", 3, FunctionType.Scalar), new CanonicalizeNumber(connection));
        }

        private static void ReadDateTimeOffset(SQLiteConvert convert, SQLiteDataReader reader, SQLiteConnectionFlags flags, SQLiteReadEventArgs args,
            string typeName, int index, object userData, out bool complete)
        {
            complete = false;
            if (!(args is SQLiteReadValueEventArgs read) || read.MethodName != "GetValue" || reader.IsDBNull(index))
                return;
            read.Value.Value = DateTimeOffset.ParseExact(reader.GetString(index), ProviderServices.DateTimeOffsetFormat, CultureInfo.InvariantCulture);
            complete = true;
        }

        private static DateTime? Date(object value) =>
            value == null || value is DBNull ? (DateTime?)null : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        private sealed class AddDays : SQLiteFunction
        {
            public override object Invoke(object[] args) =>
                args[1] is DBNull ? null : Date(args[0])?.AddDays(Convert.ToDouble(args[1], CultureInfo.InvariantCulture)).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        private sealed class TruncateTime : SQLiteFunction
        {
            public override object Invoke(object[] args) => Date(args[0])?.Date.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// dbo.swbpx_CanonicalizeNumber(number, locationId, withPublicAccessPrefix): the number in the form +CC AREA NUMBER
        /// by the dialing rules of the location. With the flag set, the number is one dialed at the PBX: a public access
        /// prefix of the location is taken off first, and a number without one is internal and stays as it is.
        /// </summary>
        private sealed class CanonicalizeNumber : SQLiteFunction
        {
            private readonly SQLiteConnection connection;

            internal CanonicalizeNumber(SQLiteConnection connection)
            {
                this.connection = connection;
            }

            public override object Invoke(object[] args)
            {
                if (args[0] == null || args[0] is DBNull)
                    return null;
                string number = new string(Convert.ToString(args[0], CultureInfo.InvariantCulture).Where(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());
                if (number.StartsWith("+"))
                    return number;
                string[] location = new string[4];
                using (var command = new SQLiteCommand("SELECT InternationalCallPrefix, LongDistCallPrefix, CountryCode, AreaCode FROM Locations WHERE LocationID = @id", connection))
                {
                    command.Parameters.AddWithValue("@id", args[1] is DBNull ? 0 : Convert.ToInt32(args[1], CultureInfo.InvariantCulture));
                    using (SQLiteDataReader reader = command.ExecuteReader())
                        if (reader.Read())
                            for (int i = 0; i < 4; i++)
                                location[i] = reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
                }
                if (args[2] != null && !(args[2] is DBNull) && Convert.ToBoolean(args[2], CultureInfo.InvariantCulture))
                {
                    string prefix = PublicAccessPrefix(number, Convert.ToInt32(args[1] is DBNull ? 0 : args[1], CultureInfo.InvariantCulture));
                    if (prefix == null)
                        return number;
                    number = number.Substring(prefix.Length);
                }
                if (location[0].Length > 0 && number.StartsWith(location[0]))
                    return "+" + number.Substring(location[0].Length);
                if (location[1].Length > 0 && number.StartsWith(location[1]))
                    return "+" + location[2] + number.Substring(location[1].Length);
                return "+" + location[2] + location[3] + number;
            }

            /// <summary>The longest public access prefix of the location (its default or one of its list) the number starts with.</summary>
            private string PublicAccessPrefix(string number, int locationId)
            {
                using (var command = new SQLiteCommand(
                    "SELECT DefaultPublicAccessPrefix FROM Locations WHERE LocationID = @id UNION SELECT Prefix FROM PublicAccessPrefix WHERE LocationID = @id", connection))
                {
                    command.Parameters.AddWithValue("@id", locationId);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                        return Enumerable.Range(0, int.MaxValue).TakeWhile(i => reader.Read()).Select(i => reader.IsDBNull(0) ? null : reader.GetString(0))
                            .Where(p => !string.IsNullOrEmpty(p) && number.StartsWith(p)).OrderByDescending(p => p.Length).FirstOrDefault();
                }
            }
        }
    }
}
