using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>
    /// Keeps the rows that transport entries handed to clients are bound to, by an ID the entry carries,
    /// so a later call with the entry finds its row (and data set) again. A data set leaves the store
    /// when the client clears it.
    /// </summary>
    public sealed class DataRowStore
    {
        public sealed class Entry
        {
            internal Entry(DataRow row)
            {
                dataRow = row;
            }

            public readonly DataRow dataRow;
        }

        private readonly Dictionary<Guid, Entry> entries = new Dictionary<Guid, Entry>();

        public static DataRowStore Instance { get; } = new DataRowStore();

        /// <summary>Registers the row and returns its new ID.</summary>
        public Guid Add(DataRow row)
        {
            Guid id = Guid.NewGuid();
            lock (entries)
                entries.Add(id, new Entry(row));
            return id;
        }

        /// <summary>The entry of a registered ID; an unknown ID throws KeyNotFoundException.</summary>
        public Entry this[Guid id]
        {
            get
            {
                lock (entries)
                    return entries[id];
            }
        }

        public bool Contains(Guid id)
        {
            lock (entries)
                return entries.ContainsKey(id);
        }

        /// <summary>Removes every row of the data set that the row with the ID belongs to.</summary>
        public void RemoveDataSet(Guid id)
        {
            lock (entries)
            {
                if (!entries.TryGetValue(id, out Entry entry))
                    return;
                DataSet dataSet = entry.dataRow.Table?.DataSet;
                foreach (Guid key in entries.Where(e => e.Key == id || (dataSet != null && e.Value.dataRow.Table?.DataSet == dataSet)).Select(e => e.Key).ToList())
                    entries.Remove(key);
            }
        }

        /// <summary>How many rows are registered, by the type name of their data set (or table).</summary>
        public Dictionary<string, int> GetTelemetryDataTypeCounts()
        {
            lock (entries)
                return entries.Values.GroupBy(e => (object)e.dataRow.Table?.DataSet ?? e.dataRow.Table)
                    .GroupBy(g => g.Key?.GetType().Name ?? "Detached").ToDictionary(g => g.Key, g => g.Sum(x => x.Count()));
        }

        public int GetTelemetryDataRowCount()
        {
            lock (entries)
                return entries.Count;
        }
    }
}
