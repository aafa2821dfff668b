// Stand-in for SQL Server's ADO.NET provider (SqlClientFactory, SqlConnection, SqlTransaction, SqlDataAdapter):
// a connection to the SQLite file that the connection setting names, through System.Data.SQLite. Its commands
// (Command.cs) take the SqlParameters callers pass and run the stored procedures in C# (Procedures.cs).
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace SqlServerOnSqlite
{
    /// <summary>The provider factory of the stand-in, for code that makes its connections through a DbProviderFactory.</summary>
    public sealed class Factory : DbProviderFactory
    {
        public static readonly Factory Instance = new Factory();

        public override DbConnection CreateConnection() => new Connection();

        public override DbCommand CreateCommand() => new Command(new SQLiteCommand());

        public override DbParameter CreateParameter() => new SQLiteParameter();

        public override DbDataAdapter CreateDataAdapter() => new DataAdapter();

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
    }

    public sealed class DataAdapter : DbDataAdapter
    {
    }

    /// <summary>
    /// Takes a SQL Server connection string whose Data Source is a .db file; SQLite gets only the file, with Guids
    /// stored as text (as Entity Framework binds them).
    /// </summary>
    public sealed class Connection : DbConnection
    {
        internal readonly SQLiteConnection Inner = new SQLiteConnection();
        private string connectionString = string.Empty;

        public Connection()
        {
            Inner.StateChange += (sender, e) => OnStateChange(e);
            // SQL Server's identity columns are int; SQLite's (the rowid) must be declared INTEGER, which it reads as long.
            Inner.AddTypeMapping("INTEGER", DbType.Int32, false);
        }

        public Connection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = SqliteDatabase.ToSqlite(connectionString);
            }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        protected override DbProviderFactory DbProviderFactory => Factory.Instance;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open()
        {
            Inner.Open();
            Functions.Bind(Inner);
        }

        public override void Close() => Inner.Close();

        public override void EnlistTransaction(System.Transactions.Transaction transaction) => Inner.EnlistTransaction(transaction);

        /// <summary>SQLite knows deferred (read committed) and immediate (serializable) transactions; other levels map to the nearer.</summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new Transaction(this, isolationLevel == IsolationLevel.Unspecified ? Inner.BeginTransaction()
                : Inner.BeginTransaction(isolationLevel < IsolationLevel.RepeatableRead ? IsolationLevel.ReadCommitted : IsolationLevel.Serializable));

        protected override DbCommand CreateDbCommand() => new Command(new SQLiteCommand()) { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class Transaction : DbTransaction
    {
        private readonly Connection connection;
        internal readonly SQLiteTransaction Inner;

        internal Transaction(Connection connection, SQLiteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() => Inner.Commit();

        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
