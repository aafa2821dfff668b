// Stand-in for a SQL Server command (SqlCommand): runs the given SQL on SQLite with the schema prefix dbo taken
// out, converts the parameters callers make for SQL Server (SqlParameter, DateTimeOffset values) into SQLite's,
// and runs "EXEC [dbo].[name] ..." through the stored procedures written in C# (Procedures.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerOnSqlite
{
    public sealed class Command : DbCommand
    {
        private static readonly Regex Dbo = new Regex(@"(\[dbo\]|\bdbo)\.(?=[\[\w])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // SQLite's EF6 SQL for Skip without Take has OFFSET without LIMIT, which SQLite only takes after a LIMIT.
        private static readonly Regex BareOffset = new Regex(@"(?<!\bLIMIT\s+(-?\d+|@\w+)\s+)\bOFFSET\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // SQL Server writes a view of one table into its table (Entity Framework changes users through the views of Users);
        // SQLite can't: the update goes to the Users rows of the view's rows its WHERE selects.
        private static readonly Regex ViewUpdate = new Regex(@"^\s*UPDATE\s+\[(User(?:Legacy|Forwarding|Phone|Profile)View)\]\s+SET\s+(?<set>.*?)\s+WHERE\s+(?<where>[^;]*)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private readonly SQLiteCommand inner;
        private readonly Parameters parameters = new Parameters();
        private Connection connection;
        private Transaction transaction;

        /// <summary>Wraps a command SQLite made (Entity Framework's), with the parameters it holds.</summary>
        internal Command(SQLiteCommand inner)
        {
            this.inner = inner;
            CommandText = inner.CommandText;
            parameters.AddRange(inner.Parameters.Cast<SQLiteParameter>().ToArray());
            inner.Parameters.Clear();
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get => inner.CommandTimeout;
            set => inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => inner.CommandType;
            set => inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get => inner.UpdatedRowSource;
            set => inner.UpdatedRowSource = value;
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (Connection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (Transaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        internal SQLiteConnection SqliteConnection => inner.Connection;

        internal SQLiteTransaction SqliteTransaction => inner.Transaction;

        internal IList<DbParameter> ParameterList => parameters.Items;

        public override void Cancel() => inner.Cancel();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Prepare does nothing here, where SqlCommand prepares the statement on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new SQLiteParameter();

        public override int ExecuteNonQuery()
        {
            Procedures.Call call = Procedure();
            return call != null ? call.Rows : Prepared().ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            Procedures.Call call = Procedure();
            if (call == null)
                return Prepared().ExecuteScalar();
            return call.Table != null && call.Table.Rows.Count > 0 && call.Table.Columns.Count > 0 ? call.Table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Procedures.Call call = Procedure();
            return call != null ? (call.Table ?? new DataTable()).CreateDataReader() : Prepared().ExecuteReader(behavior);
        }

        /// <summary>Runs the stored procedure the text calls, or returns null when it calls none.</summary>
        private Procedures.Call Procedure()
        {
            if (connection != null && connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            return Procedures.Run(this, CommandText ?? string.Empty);
        }

        private SQLiteCommand Prepared()
        {
            string text = CommandText ?? string.Empty;
            // Unlike SqlCommand, which sends CommandText as it is, SQLite gets a rewritten copy
            // while CommandText keeps the caller's text.
            inner.CommandText = text.IndexOf("dbo", StringComparison.OrdinalIgnoreCase) >= 0 ? Dbo.Replace(text, string.Empty) : text;
            if (text.IndexOf("OFFSET", StringComparison.OrdinalIgnoreCase) >= 0)
                inner.CommandText = BareOffset.Replace(inner.CommandText, "LIMIT -1 OFFSET");
            inner.CommandText = ViewUpdate.Replace(inner.CommandText, "UPDATE [Users] SET ${set} WHERE [UserID] IN (SELECT [UserID] FROM [$1] WHERE ${where})");
            inner.Parameters.Clear();
            foreach (DbParameter parameter in parameters.Items)
                inner.Parameters.Add(ToSqlite(parameter));
            return inner;
        }

        /// <summary>SQLite's parameter for one the caller made: named with its @, DateTimeOffset stored as text.</summary>
        private static SQLiteParameter ToSqlite(DbParameter parameter)
        {
            object value = parameter.Value ?? DBNull.Value;
            if (value is DateTimeOffset offset)
                value = ProviderServices.Format(offset);
            if (parameter is SQLiteParameter sqlite)
            {
                sqlite.Value = value;
                return sqlite;
            }
            string name = parameter.ParameterName ?? string.Empty;
            DbType type = value is string ? DbType.String : value is DateTime ? DbType.DateTime : parameter.DbType;
            return new SQLiteParameter(name.StartsWith("@") || name.Length == 0 ? name : "@" + name, type) { Value = value };
        }

        private sealed class Parameters : DbParameterCollection
        {
            internal readonly List<DbParameter> Items = new List<DbParameter>();

            public override int Count => Items.Count;

            public override object SyncRoot => Items;

            /// <summary>
            /// Any DbParameter, and null, is added here, where SqlParameterCollection takes only
            /// SqlParameter objects and throws on null.
            /// </summary>
            public override int Add(object value)
            {
                Items.Add((DbParameter)value);
                return Items.Count - 1;
            }

            public override void AddRange(Array values)
            {
                foreach (object value in values)
                    Add(value);
            }

            public override void Clear() => Items.Clear();

            public override bool Contains(object value) => Items.Contains(value as DbParameter);

            public override bool Contains(string value) => IndexOf(value) >= 0;

            public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);

            public override IEnumerator GetEnumerator() => Items.GetEnumerator();

            public override int IndexOf(object value) => Items.IndexOf(value as DbParameter);

            public override int IndexOf(string parameterName) =>
                Items.FindIndex(p => string.Equals(p.ParameterName?.TrimStart('@'), parameterName?.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

            public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);

            public override void Remove(object value) => Items.Remove(value as DbParameter);

            public override void RemoveAt(int index) => Items.RemoveAt(index);

            /// <summary>
            /// A name not in the list reaches RemoveAt(-1) and throws ArgumentOutOfRangeException,
            /// where SqlParameterCollection throws IndexOutOfRangeException; GetParameter and
            /// SetParameter by name do the same.
            /// </summary>
            public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));

            protected override DbParameter GetParameter(int index) => Items[index];

            protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];

            protected override void SetParameter(int index, DbParameter value) => Items[index] = value;

            protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = value;
        }
    }
}
