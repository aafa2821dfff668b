using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// Base of the typed DataSets: adds the typed tables and the relations between them.
    /// Relations carry no constraints, so a data manager may fill child tables before their parents.
    /// </summary>
    public abstract class TypedDataSet : DataSet
    {
        protected TypedDataSet(string name, params DataTable[] tables)
        {
            DataSetName = name;
            Tables.AddRange(tables);
        }

        protected T Table<T>(string name) where T : DataTable => (T)Tables[name];

        protected void Relate(string name, string parent, string parentColumns, string child, string childColumns)
        {
            Relations.Add(new DataRelation(name, Columns(Tables[parent], parentColumns), Columns(Tables[child], childColumns), false));
        }

        private static DataColumn[] Columns(DataTable table, string names) => names.Split(',').Select(n => table.Columns[n.Trim()]).ToArray();
    }

    /// <summary>
    /// Base of the typed tables. The columns come from a spec "Name:type" separated by blanks, where the
    /// type is one of int, long, short, byte, bool, string, DateTime, Guid, decimal, double, float, bytes;
    /// a trailing '+' marks an auto-increment (database identity) column, '!' a column that must not be null.
    /// </summary>
    public abstract class TypedTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            ["int"] = typeof(int), ["long"] = typeof(long), ["short"] = typeof(short), ["byte"] = typeof(byte),
            ["bool"] = typeof(bool), ["string"] = typeof(string), ["DateTime"] = typeof(DateTime), ["Guid"] = typeof(Guid),
            ["decimal"] = typeof(decimal), ["double"] = typeof(double), ["float"] = typeof(float), ["bytes"] = typeof(byte[]),
            ["TimeSpan"] = typeof(TimeSpan),
        };

        protected TypedTable(string name, string key, string columns)
        {
            TableName = name;
            Locale = CultureInfo.InvariantCulture;
            foreach (string spec in columns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = spec.Split(':');
                string type = parts[1].TrimEnd('+', '!');
                DataColumn column = Columns.Add(parts[0], Types[type]);
                if (parts[1].Contains("+"))
                {
                    column.AutoIncrement = true;
                    column.AutoIncrementSeed = -1;
                    column.AutoIncrementStep = -1;
                }
                column.AllowDBNull = !parts[1].Contains("!") && !parts[1].Contains("+");
            }
            if (key.Length > 0)
                PrimaryKey = key.Split(',').Select(k => Columns[k]).ToArray();
        }

        public int Count => Rows.Count;

        public TRow this[int index] => (TRow)Rows[index];

        protected TRow NewTypedRow() => (TRow)NewRow();

        protected TRow Find(params object[] key) => (TRow)Rows.Find(key);

        /// <summary>Adds a row from values in column order, skipping auto-increment columns; a parent row stands for its key.</summary>
        protected TRow AddValues(params object[] values)
        {
            TRow row = NewTypedRow();
            DataColumn[] columns = Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).ToArray();
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i];
                if (value is DataRow parent)
                    value = parent[FindRelationTo(parent.Table, columns[i]).ParentColumns[0]];
                row[columns[i]] = value ?? DBNull.Value;
            }
            Rows.Add(row);
            return row;
        }

        private DataRelation FindRelationTo(DataTable parent, DataColumn childColumn) =>
            ParentRelations.Cast<DataRelation>().First(r => r.ParentTable == parent && r.ChildColumns.Contains(childColumn));

        protected override Type GetRowType() => typeof(TRow);

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) =>
            (DataRow)Activator.CreateInstance(typeof(TRow), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { builder }, null);

        protected override DataTable CreateInstance() => (DataTable)Activator.CreateInstance(GetType());
    }

    /// <summary>Base of the typed rows: typed access to a column and to related rows.</summary>
    public abstract class TypedRow : DataRow
    {
        protected TypedRow(DataRowBuilder builder) : base(builder) { }

        protected T F<T>(string column)
        {
            object value = this[column];
            if (value is DBNull)
                throw new StrongTypingException("The value for column '" + column + "' in table '" + Table.TableName + "' is DBNull.");
            return (T)value;
        }

        protected T[] Children<T>(string relation) where T : DataRow => GetChildRows(relation).Cast<T>().ToArray();

        protected T Parent<T>(string relation) where T : DataRow => (T)GetParentRow(relation);

        protected void SetParent(string relation, DataRow parent) => SetParentRow(parent, Table.ParentRelations[relation]);
    }
}
