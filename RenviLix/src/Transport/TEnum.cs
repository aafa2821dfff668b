using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace RenviLix.Transport
{
    /// <summary>
    /// Base of the transfer lists. objectList collects the entries while a list is built from rows; each
    /// list then hands them on in its own typed arrays, which are what goes over the wire.
    /// </summary>
    [DataContract]
    public class TEnum
    {
        protected ArrayList objectList = new ArrayList();

        public TEnum()
        {
        }

        /// <summary>The rows of the data set's first table; none when it has no table.</summary>
        protected static DataRow[] FirstTableRows(DataSet dataSet)
        {
            return dataSet.Tables.Count == 0 ? new DataRow[0] : dataSet.Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>The value of a column, converted to the entry's type; the default when the table lacks the column or it is null.</summary>
        protected static T ColumnValue<T>(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
            {
                return default(T);
            }
            object value = row[column];
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(DateTimeOffset) && value is DateTime dateTime)
            {
                return (T)(object)new DateTimeOffset(dateTime);
            }
            return (T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
        }

        /// <summary>Compares an entry value with a row value; binary values compare by content.</summary>
        internal static bool SameValue(object entryValue, object rowValue)
        {
            if (entryValue is byte[] a && rowValue is byte[] b)
            {
                return a.SequenceEqual(b);
            }
            return Equals(entryValue, rowValue);
        }
    }
}
