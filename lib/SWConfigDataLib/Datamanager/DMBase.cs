using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using SWConfigDataLib.Config;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// Base of the data managers: fills typed tables from the configuration database and writes their
    /// changes back, over ADO.NET with every value passed as a parameter (@p0, @p1, ... in statement order).
    /// The connection is the one given to the manager, else the one set in <see cref="DBConfig"/>.
    /// </summary>
    public abstract class DMBase : IDisposable
    {
        private readonly string connectionString;

        protected DMBase()
        {
        }

        protected DMBase(SDBConnection connection)
        {
            connectionString = connection?.ConnectionString(false);
        }

        protected DMBase(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>The connection string given to this manager, or null for the one in <see cref="DBConfig"/>.</summary>
        internal string OwnConnectionString => connectionString;

        protected int CommandTimeout { get; set; } = 30;

        public void SetCommandTimeout(int seconds) => CommandTimeout = seconds;

        public void Dispose()
        {
        }

        protected DbConnection Open()
        {
            DbConnection connection = DBConfig.ProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString ?? DBConfig.getDBConnectionString();
            connection.Open();
            return connection;
        }

        protected DbCommand Command(DbConnection connection, string sql, object[] args, DbTransaction transaction = null)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = CommandTimeout;
            command.Transaction = transaction;
            for (int i = 0; i < args.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = args[i] is Enum ? Convert.ChangeType(args[i], Enum.GetUnderlyingType(args[i].GetType())) : args[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>The database table of a typed table: its "DbTable" property, else its own name.</summary>
        protected static string DbTable(DataTable table) => table.ExtendedProperties["DbTable"] as string ?? table.TableName;

        /// <summary>The database column of a typed column: its "DbColumn" property, else its own name.</summary>
        protected static string DbColumn(DataColumn column) => column.ExtendedProperties["DbColumn"] as string ?? column.ColumnName;

        /// <summary>SELECT of the table's columns from its database table (or the given FROM clause).</summary>
        protected static string Select(DataTable table, string from = null) =>
            "SELECT " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => DbColumn(c) == c.ColumnName ? Quote.Name(c.ColumnName) : Quote.Name(DbColumn(c)) + " AS " + Quote.Name(c.ColumnName)))
            + " FROM " + (from ?? Quote.Name(DbTable(table)));

        /// <summary>ORDER BY of the sort keys that name columns of the table (others are left out).</summary>
        protected static string OrderClause(DataTable table, OrderBy[] orderBy)
        {
            string[] keys = (orderBy ?? new OrderBy[0]).Where(o => o.ColumnName != null && table.Columns.Contains(o.ColumnName))
                .Select(o => Quote.Name(DbColumn(table.Columns[o.ColumnName])) + (o.Descending ? " DESC" : "")).ToArray();
            return keys.Length == 0 ? string.Empty : " ORDER BY " + string.Join(", ", keys);
        }

        /// <summary>
        /// Fills the table from a query; result columns map to table columns by name and others are
        /// ignored, except that a table without columns takes the result's columns.
        /// </summary>
        protected int Fill(DataTable table, string sql, params object[] args) => Fill(IsolationLevel.Unspecified, table, sql, args);

        protected int Fill(IsolationLevel isolation, DataTable table, string sql, params object[] args)
        {
            using (DbConnection connection = Open())
            using (DbTransaction transaction = isolation == IsolationLevel.Unspecified ? null : connection.BeginTransaction(isolation))
            using (DbDataAdapter adapter = DBConfig.ProviderFactory.CreateDataAdapter())
            {
                adapter.SelectCommand = Command(connection, sql, args, transaction);
                adapter.MissingSchemaAction = table.Columns.Count == 0 ? MissingSchemaAction.Add : MissingSchemaAction.Ignore;
                int rows = adapter.Fill(table);
                transaction?.Commit();
                return rows;
            }
        }

        /// <summary>Fills the table from its database table, filtered by a WHERE condition (null: all rows).</summary>
        protected int FillWhere(DataTable table, string where, params object[] args) => FillWhere(table, null, where, args);

        protected int FillWhere(DataTable table, OrderBy[] orderBy, string where, params object[] args) =>
            Fill(table, Select(table) + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where) + OrderClause(table, orderBy), args);

        /// <summary>Fills a child table with the rows whose foreign key is one of the given parent keys.</summary>
        protected void FillChildren(DataTable child, string foreignKey, IEnumerable<object> keys)
        {
            object[] all = keys.Where(k => k != null && !(k is DBNull)).Distinct().ToArray();
            for (int i = 0; i < all.Length; i += 500)
            {
                object[] part = all.Skip(i).Take(500).ToArray();
                FillWhere(child, Quote.Name(foreignKey) + " IN (" + string.Join(", ", part.Select((k, j) => "@p" + j)) + ")", part);
            }
        }

        protected static IEnumerable<object> Keys(DataTable table, string column) =>
            table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Select(r => r[column]);

        /// <summary>
        /// The value lists of a manager: for every flag set in the request, a table of that name filled by
        /// the flag's query (an id column and a display column).
        /// </summary>
        protected DataSet ValueLists<TFlags>(TFlags requested, params KeyValuePair<TFlags, string>[] queries) where TFlags : struct
        {
            var result = new DataSet("ValueLists");
            long mask = Convert.ToInt64(requested);
            foreach (var query in queries)
            {
                if ((mask & Convert.ToInt64(query.Key)) == 0)
                    continue;
                var table = new DataTable(query.Key.ToString());
                result.Tables.Add(table);
                Fill(table, query.Value);
            }
            return result;
        }

        protected static KeyValuePair<TFlags, string> List<TFlags>(TFlags flag, string sql) => new KeyValuePair<TFlags, string>(flag, sql);

        protected int Exec(string sql, params object[] args)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection, sql, args))
                return command.ExecuteNonQuery();
        }

        /// <summary>The first column of the first row, converted; the default when there is none or it is NULL.</summary>
        protected T Scalar<T>(string sql, params object[] args)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection, sql, args))
                return To<T>(command.ExecuteScalar());
        }

        /// <summary>The first column of every row, converted.</summary>
        protected List<T> Column<T>(string sql, params object[] args)
        {
            var result = new List<T>();
            using (DbConnection connection = Open())
            using (DbCommand command = Command(connection, sql, args))
            using (DbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    result.Add(To<T>(reader.GetValue(0)));
            return result;
        }

        /// <summary>A query result as an untyped table.</summary>
        protected DataTable Query(string sql, params object[] args)
        {
            var table = new DataTable();
            Fill(table, sql, args);
            return table;
        }

        protected static T To<T>(object value)
        {
            if (value == null || value is DBNull)
                return default(T);
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
        }

        /// <summary>Writes the changes of one table to its database table.</summary>
        protected int Update(DataTable table) => Update(new[] { table });

        /// <summary>
        /// Writes the changes of the named tables of a data set in one transaction: deletions child first
        /// (the tables in reverse order), then inserts and updates parent first.
        /// </summary>
        protected int Update(DataSet dataSet, params string[] tables) => Update(tables.Select(t => dataSet.Tables[t]).ToArray());

        private int Update(DataTable[] tables)
        {
            int count = 0;
            var written = new List<DataRow>();
            using (DbConnection connection = Open())
            using (DbTransaction transaction = connection.BeginTransaction())
            {
                for (int i = tables.Length - 1; i >= 0; i--)
                    count += Write(connection, transaction, tables[i], true, written);
                foreach (DataTable table in tables)
                    count += Write(connection, transaction, table, false, written);
                transaction.Commit();
            }
            foreach (DataRow row in written)
                row.AcceptChanges();
            return count;
        }

        private int Write(DbConnection connection, DbTransaction transaction, DataTable table, bool deletions, List<DataRow> written)
        {
            string name = Quote.Name(DbTable(table));
            DataColumn[] key = table.PrimaryKey.Length > 0 ? table.PrimaryKey : table.Columns.Cast<DataColumn>().ToArray();
            DataColumn identity = table.Columns.Cast<DataColumn>().FirstOrDefault(c => c.AutoIncrement);
            DataColumn[] values = table.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).ToArray();
            string where = string.Join(" AND ", key.Select((c, i) => Quote.Name(DbColumn(c)) + " = @p" + i));
            int count = 0;
            foreach (DataRow row in table.Rows.Cast<DataRow>().ToArray())
            {
                if (deletions && row.RowState == DataRowState.Deleted)
                {
                    object[] keys = key.Select(c => row[c, DataRowVersion.Original]).ToArray();
                    count += (DeleteCommand(connection, transaction, table, keys) ?? Command(connection, "DELETE FROM " + name + " WHERE " + where, keys, transaction)).ExecuteNonQuery();
                }
                else if (!deletions && row.RowState == DataRowState.Added)
                {
                    string sql = "INSERT INTO " + name + " (" + string.Join(", ", values.Select(c => Quote.Name(DbColumn(c)))) + ") VALUES ("
                        + string.Join(", ", values.Select((c, i) => "@p" + i)) + ")";
                    DbCommand insert = Command(connection, sql, values.Select(c => row[c]).ToArray(), transaction);
                    if (identity == null)
                        count += insert.ExecuteNonQuery();
                    else
                    {
                        insert.CommandText += "; " + DBConfig.IdentitySql;
                        SetIdentity(row, identity, insert.ExecuteScalar());
                        count++;
                    }
                }
                else if (!deletions && row.RowState == DataRowState.Modified)
                {
                    DataColumn[] set = values.Where(c => !key.Contains(c)).ToArray();
                    if (set.Length == 0)
                        continue;
                    string sql = "UPDATE " + name + " SET " + string.Join(", ", set.Select((c, i) => Quote.Name(DbColumn(c)) + " = @p" + (key.Length + i)))
                        + " WHERE " + where;
                    count += Command(connection, sql, key.Select(c => row[c, DataRowVersion.Original]).Concat(set.Select(c => row[c])).ToArray(), transaction).ExecuteNonQuery();
                }
                else
                    continue;
                written.Add(row);
            }
            return count;
        }

        /// <summary>The command that deletes a row of the table by its key where the database has its own way; null: a DELETE.</summary>
        protected virtual DbCommand DeleteCommand(DbConnection connection, DbTransaction transaction, DataTable table, object[] key) => null;

        /// <summary>Sets the identity the database gave a new row, and the same key in its child rows.</summary>
        private static void SetIdentity(DataRow row, DataColumn identity, object value)
        {
            var children = row.Table.ChildRelations.Cast<DataRelation>()
                .Where(r => r.ParentColumns.Length == 1 && r.ParentColumns[0] == identity)
                .Select(r => new { Column = r.ChildColumns[0], Rows = row.GetChildRows(r) }).ToList();
            row[identity] = Convert.ChangeType(value, identity.DataType);
            foreach (var child in children)
                foreach (DataRow childRow in child.Rows)
                    childRow[child.Column] = row[identity];
        }
    }

    /// <summary>Quoting of the names the data managers put into their SQL statements.</summary>
    public static class Quote
    {
        /// <summary>A table or column name as a bracketed identifier (a ']' in it doubled).</summary>
        public static string Name(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
    }
}
