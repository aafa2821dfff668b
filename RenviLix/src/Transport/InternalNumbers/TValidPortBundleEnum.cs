/*
 * Copies the ValidPortBundles rows of a DataSetInternalNumbers into serializable entries that hold
 * PortBundleID and Name, each with a null flag. The entries keep no link to their rows and no
 * method writes them back, so changing an entry has no effect on the dataset.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.InternalNumbers
{
    /// <summary>
    /// Transfer list of the ValidPortBundles rows of a DataSetInternalNumbers.
    /// </summary>
    [DataContract]
    public class TValidPortBundleEnum : TEnum
    {
        [DataMember] public TValidPortBundleEntry[] ValidPortBundlesEntries;

        public TValidPortBundleEnum() : base() { }

        /// <summary>
        /// forUpdate defaults to false here and is ignored by the row constructor in any case.
        /// </summary>
        public TValidPortBundleEnum(DataSetInternalNumbers dataSet) : this(dataSet, false) { }

        public TValidPortBundleEnum(DataSetInternalNumbers dataSet, bool forUpdate) : this(dataSet.ValidPortBundles.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TValidPortBundleEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TValidPortBundleEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for a row from any other table.
                objectList.Add(new TValidPortBundleEntry((DataSetInternalNumbers.ValidPortBundlesRow)row));
            }
            // Snapshot of the inherited objectList at construction.
            ValidPortBundlesEntries = objectList.Cast<TValidPortBundleEntry>().ToArray();
        }

        [DataContract]
        public class TValidPortBundleEntry
        {
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;

            public TValidPortBundleEntry() : base() { }

            public TValidPortBundleEntry(DataSetInternalNumbers.ValidPortBundlesRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetInternalNumbers.ValidPortBundlesRow dataRow)
            {
                // When a column is DBNull the flag is set and the value field keeps its default (0
                // or null); the casts unbox, so the columns must hold exactly int and string.
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
            }
        }
    }
}
