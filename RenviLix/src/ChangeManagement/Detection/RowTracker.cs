namespace RenviLix.ChangeManagement.Detection
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using IpPbx.Configuration.Model.Info;
    using RenviLix.ChangeManagement.Logging;

    /// <summary>
    /// The column values of one row as they were when the snapshot was taken.
    /// </summary>
    internal sealed class RowValues : Dictionary<string, object>
    {
        public RowValues() : base(StringComparer.Ordinal)
        {
        }

        public string Key { get; set; }

        public int IntOf(string column)
        {
            return TryGetValue(column, out object value) && value != null && value != DBNull.Value ? Convert.ToInt32(value) : 0;
        }

        public int? NullableIntOf(string column)
        {
            return TryGetValue(column, out object value) && value != null && value != DBNull.Value ? Convert.ToInt32(value) : (int?)null;
        }

        public string StringOf(string column)
        {
            return TryGetValue(column, out object value) && value != null && value != DBNull.Value ? Convert.ToString(value) : null;
        }
    }

    /// <summary>One row whose watched columns changed since the snapshot.</summary>
    internal sealed class ModifiedRow
    {
        public RowValues Before { get; set; }
        public RowValues After { get; set; }
        public List<string> Columns { get; set; }
    }

    /// <summary>What changed in a set of rows since the snapshot.</summary>
    internal sealed class RowChanges
    {
        public List<RowValues> Added { get; } = new List<RowValues>();
        public List<RowValues> Removed { get; } = new List<RowValues>();
        public List<ModifiedRow> Modified { get; } = new List<ModifiedRow>();

        public bool Any => Added.Count > 0 || Removed.Count > 0 || Modified.Count > 0;
    }

    /// <summary>
    /// Snapshot and comparison engine of the change detectors built over the typed data sets: the
    /// constructor (or <see cref="Take(DataRow)"/>) records the rows of a table by primary key, a
    /// later <see cref="Compare"/> with the rows after the write reports the added rows (unknown
    /// key), the removed rows (deleted or detached rows, keys marked removed, and, when asked, keys
    /// no longer present) and the rows whose watched columns differ. After a comparison the
    /// snapshot is the compared state, so a second comparison reports only newer changes.
    /// </summary>
    internal sealed class RowTracker
    {
        private readonly Dictionary<string, RowValues> _originals = new Dictionary<string, RowValues>(StringComparer.Ordinal);
        private readonly Dictionary<string, RowValues> _markedRemoved = new Dictionary<string, RowValues>(StringComparer.Ordinal);
        private readonly Func<string, bool> _watch;

        /// <param name="watch">Which columns count (null: all but the key columns).</param>
        public RowTracker(Func<string, bool> watch = null)
        {
            _watch = watch;
        }

        public RowTracker(IEnumerable rows, Func<string, bool> watch = null)
            : this(watch)
        {
            Take(rows);
        }

        public void Take(IEnumerable rows)
        {
            if (rows == null)
            {
                return;
            }
            foreach (DataRow row in rows.OfType<DataRow>())
            {
                Take(row);
            }
        }

        public void Take(DataRow row)
        {
            if (row == null || row.RowState == DataRowState.Detached)
            {
                return;
            }
            var values = ValuesOf(row);
            _originals[values.Key] = values;
        }

        /// <summary>The row is going to be deleted; it is reported as removed by the next comparison.</summary>
        public void MarkRemoved(DataRow row)
        {
            if (row == null)
            {
                return;
            }
            var values = ValuesOf(row);
            _markedRemoved[values.Key] = _originals.TryGetValue(values.Key, out var original) ? original : values;
        }

        /// <summary>Marks a snapshot row removed by its single-column key value.</summary>
        public void MarkRemovedKey(object keyValue)
        {
            string key = Convert.ToString(keyValue, System.Globalization.CultureInfo.InvariantCulture);
            if (_originals.TryGetValue(key, out var original))
            {
                _markedRemoved[key] = original;
            }
        }

        public RowChanges Compare(IEnumerable rows, bool missingIsRemoved)
        {
            var changes = new RowChanges();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (DataRow row in (rows ?? new DataRow[0]).OfType<DataRow>())
            {
                if (row.RowState == DataRowState.Detached)
                {
                    continue;
                }
                var after = ValuesOf(row);
                seen.Add(after.Key);
                if (row.RowState == DataRowState.Deleted)
                {
                    if (_originals.TryGetValue(after.Key, out var removed))
                    {
                        changes.Removed.Add(removed);
                    }
                    continue;
                }
                if (!_originals.TryGetValue(after.Key, out var before))
                {
                    changes.Added.Add(after);
                    continue;
                }
                var columns = Differences(before, after);
                if (columns.Count > 0)
                {
                    changes.Modified.Add(new ModifiedRow { Before = before, After = after, Columns = columns });
                }
            }
            foreach (var removed in _markedRemoved.Values)
            {
                if (!changes.Removed.Any(r => r.Key == removed.Key) && !changes.Added.Any(a => a.Key == removed.Key) && !changes.Modified.Any(m => m.After.Key == removed.Key))
                {
                    changes.Removed.Add(removed);
                }
            }
            if (missingIsRemoved)
            {
                foreach (var original in _originals.Values)
                {
                    // a row never saved (temporary key 0 or below) cannot have been removed from the database
                    if (int.TryParse(original.Key, out int temporary) && temporary <= 0)
                    {
                        continue;
                    }
                    if (!seen.Contains(original.Key) && !changes.Removed.Any(r => r.Key == original.Key))
                    {
                        changes.Removed.Add(original);
                    }
                }
            }

            // The compared state becomes the new snapshot.
            foreach (var removed in changes.Removed)
            {
                _originals.Remove(removed.Key);
            }
            foreach (var added in changes.Added)
            {
                _originals[added.Key] = added;
            }
            foreach (var modified in changes.Modified)
            {
                _originals[modified.After.Key] = modified.After;
            }
            _markedRemoved.Clear();
            return changes;
        }

        public RowChanges Compare(DataRow row)
        {
            return Compare(new[] { row }, false);
        }

        private List<string> Differences(RowValues before, RowValues after)
        {
            var columns = new List<string>();
            foreach (var pair in after)
            {
                if (_watch != null ? !_watch(pair.Key) : IsKeyColumn(after, pair.Key))
                {
                    continue;
                }
                before.TryGetValue(pair.Key, out object old);
                if (!SameValue(old, pair.Value))
                {
                    columns.Add(pair.Key);
                }
            }
            return columns;
        }

        private static bool IsKeyColumn(RowValues values, string column)
        {
            return values.Key != null && values.TryGetValue("\u0001key:" + column, out _);
        }

        internal static bool SameValue(object a, object b)
        {
            if (a == DBNull.Value)
            {
                a = null;
            }
            if (b == DBNull.Value)
            {
                b = null;
            }
            if (a is byte[] x && b is byte[] y)
            {
                return x.SequenceEqual(y);
            }
            return Equals(a, b);
        }

        /// <summary>The row's values (a deleted row gives its original values) and its key.</summary>
        internal static RowValues ValuesOf(DataRow row)
        {
            var version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Default;
            var values = new RowValues();
            foreach (DataColumn column in row.Table.Columns)
            {
                values[column.ColumnName] = row.HasVersion(version) ? row[column, version] : null;
            }
            DataColumn[] keyColumns = row.Table.PrimaryKey;
            if (keyColumns == null || keyColumns.Length == 0)
            {
                keyColumns = new[] { row.Table.Columns[0] };
            }
            values.Key = string.Join("|", keyColumns.Select(c => Convert.ToString(values[c.ColumnName], System.Globalization.CultureInfo.InvariantCulture)));
            foreach (var c in keyColumns)
            {
                // marker entries, never compared (their value is never set in another snapshot)
                values["\u0001key:" + c.ColumnName] = null;
            }
            return values;
        }
    }

    /// <summary>
    /// Helpers shared by the detectors: building notification objects from snapshots, choosing the
    /// columns a notification object watches, and writing the changes into a change log.
    /// </summary>
    internal static class DetectionHelper
    {
        /// <summary>A notification object filled from the values by name (see Helper.ApplyPropertyValues).</summary>
        public static T Build<T>(RowValues values) where T : new()
        {
            var config = new T();
            if (values != null)
            {
                Helper.ApplyPropertyValues(config, new ValueBag(values));
            }
            return config;
        }

        public static T Build<T>(DataRow row) where T : new()
        {
            return Build<T>(RowTracker.ValuesOf(row));
        }

        /// <summary>
        /// The columns of a row that belong to a notification object: those named like one of its
        /// properties (a column "bName" also matches "Name"). A notification object without
        /// properties watches every column.
        /// </summary>
        public static Func<string, bool> ColumnsOf<T>(params string[] except)
        {
            var names = new HashSet<string>(typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var excluded = new HashSet<string>(except ?? new string[0], StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0)
            {
                return column => !excluded.Contains(column) && !column.StartsWith("\u0001", StringComparison.Ordinal);
            }
            return column => !excluded.Contains(column)
                && (names.Contains(column) || (column.Length > 1 && column[0] == 'b' && char.IsUpper(column[1]) && names.Contains(column.Substring(1))));
        }

        /// <summary>Writes additions, removals and changed columns into the log (when there is one).</summary>
        public static void Log(ChangeLog log, RowChanges changes, string idColumn, string nameColumn)
        {
            if (log == null || changes == null)
            {
                return;
            }
            foreach (var added in changes.Added)
            {
                Current(log, added, idColumn, nameColumn);
                log.Add(KindOfChange.Added, log.CurrentName);
            }
            foreach (var removed in changes.Removed)
            {
                Current(log, removed, idColumn, nameColumn);
                log.Add(KindOfChange.Removed, log.CurrentName);
            }
            foreach (var modified in changes.Modified)
            {
                Current(log, modified.After, idColumn, nameColumn);
                foreach (string column in modified.Columns)
                {
                    modified.Before.TryGetValue(column, out object oldValue);
                    modified.After.TryGetValue(column, out object newValue);
                    log.Add(KindOfChange.Changed, newValue == DBNull.Value ? null : newValue, column, oldValue == DBNull.Value ? null : oldValue);
                }
            }
        }

        private static void Current(ChangeLog log, RowValues values, string idColumn, string nameColumn)
        {
            log.CurrentID = values.IntOf(idColumn);
            string name = nameColumn == null ? null : values.StringOf(nameColumn);
            log.CurrentName = name ?? string.Empty;
        }

        /// <summary>The child rows of a parent (rows of <paramref name="table"/> whose column equals the id).</summary>
        public static IEnumerable<DataRow> ChildRows(DataSet ds, string table, string column, object id)
        {
            if (ds == null || !ds.Tables.Contains(table) || !ds.Tables[table].Columns.Contains(column))
            {
                return Enumerable.Empty<DataRow>();
            }
            return ds.Tables[table].Rows.Cast<DataRow>().Where(r =>
                r.RowState != DataRowState.Detached
                && RowTracker.SameValue(r.RowState == DataRowState.Deleted ? r[column, DataRowVersion.Original] : r[column], id));
        }

        public static IEnumerable<DataRow> Rows(DataSet ds, string table)
        {
            if (ds == null || !ds.Tables.Contains(table))
            {
                return Enumerable.Empty<DataRow>();
            }
            return ds.Tables[table].Rows.Cast<DataRow>();
        }

        /// <summary>Adapter that lets Helper.ApplyPropertyValues read a snapshot like an object.</summary>
        internal sealed class ValueBag
        {
            public ValueBag(RowValues values)
            {
                Values = values;
            }

            public RowValues Values { get; }
        }
    }
}
