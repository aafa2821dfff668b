using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

namespace RenviLix.Transport
{
    /// <summary>
    /// A value list of a data manager on the wire: the list's name (its ValueLists flag) and the ID/text pairs
    /// of its table, the first column being the ID and the second the text.
    /// </summary>
    [DataContract]
    public class TValueList
    {
        [DataMember] public string Name;
        [DataMember] public TValueListEntry[] Entries;

        [DataContract]
        public class TValueListEntry
        {
            [DataMember] public int Key;
            [DataMember] public string Text;
        }

        public TValueList()
        {
        }

        public TValueList(DataTable table)
        {
            Name = table.TableName;
            Entries = table.Rows.Cast<DataRow>()
                .Select(r => new TValueListEntry { Key = Convert.ToInt32(r[0]), Text = r.IsNull(1) ? string.Empty : Convert.ToString(r[1]) })
                .ToArray();
        }

        /// <summary>One list per table of the data set the data manager filled.</summary>
        public static TValueList[] GetTransport(DataSet valueLists)
        {
            return GetTransport(valueLists.Tables.Cast<DataTable>().ToArray());
        }

        public static TValueList[] GetTransport(params DataTable[] valueLists)
        {
            return (valueLists ?? new DataTable[0]).Select(t => new TValueList(t)).ToArray();
        }
    }
}
