/*
 * Copies the rows of the Port table of a DataSetPortManager into serializable TPortEntry objects,
 * each nesting its child PortParameters rows as a TPortParameterEnum. Every constructor that takes
 * data ends in the row-array constructor, which wraps each row, gathers the entries in the
 * inherited objectList and then copies them into PortEntries, the array that is serialized. Each
 * entry stores every column as a value field plus an _Is_Null flag, so a receiver can tell a
 * database null from a default such as 0 or false.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PortManager
{
    /// <summary>
    /// Transfer list of the Port rows of a DataSetPortManager.
    /// </summary>
    [DataContract]
    public class TPortEnum : TEnum
    {
        /// <summary>
        /// A snapshot taken by ToArray, so entries added to objectList later do not show up here.
        /// The parameterless constructor leaves it null.
        /// </summary>
        [DataMember] public TPortEntry[] PortEntries;

        public TPortEnum() : base() { }

        public TPortEnum(DataSetPortManager dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Keeps the order of the Port table's Rows collection, so PortEntries lists the ports in
        /// that same order.
        /// </summary>
        public TPortEnum(DataSetPortManager dataSet, bool forUpdate) : this(dataSet.Port.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPortEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for any row that is not a PortRow, so the
                // array may hold only rows of the Port table. A null array fails at the foreach.
                objectList.Add(new TPortEntry((DataSetPortManager.PortRow)row));
            }
            // Cast throws InvalidCastException if objectList holds anything other than a
            // TPortEntry.
            PortEntries = objectList.Cast<TPortEntry>().ToArray();
        }

        [DataContract]
        public class TPortEntry
        {
            [DataMember] public TPortParameterEnum m_TPortParameterEnum;
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Host;
            [DataMember] public bool m_Host_Is_Null;
            [DataMember] public bool m_Enabled;
            [DataMember] public bool m_Enabled_Is_Null;
            [DataMember] public short m_PortBundleType;
            [DataMember] public bool m_PortBundleType_Is_Null;
            [DataMember] public int m_SiteConnectionType;
            [DataMember] public bool m_SiteConnectionType_Is_Null;
            [DataMember] public int m_TransportDataType;
            [DataMember] public bool m_TransportDataType_Is_Null;
            [DataMember] public int m_SyncDataType;
            [DataMember] public bool m_SyncDataType_Is_Null;
            [DataMember] public int m_MaxCalls;
            [DataMember] public bool m_MaxCalls_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;

            public TPortEntry() : base() { }

            public TPortEntry(DataSetPortManager.PortRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Each column sets its flag first and copies the value only when the flag is false. A
            /// null column therefore leaves the value field as it was, which is the type default on
            /// a new entry, so readers must check the flag. Each unboxing cast needs the column's
            /// exact type, for example Int32 for PortID and Int16 for PortBundleType, or it throws
            /// InvalidCastException. Because the constructor calls this virtual method, an override
            /// runs before the derived constructor's body.
            /// </summary>
            public virtual void Init(DataSetPortManager.PortRow dataRow)
            {
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Host_Is_Null = dataRow.IsNull("Host");
                if (!m_Host_Is_Null) { m_Host = (string)dataRow["Host"]; }
                m_Enabled_Is_Null = dataRow.IsNull("Enabled");
                if (!m_Enabled_Is_Null) { m_Enabled = (bool)dataRow["Enabled"]; }
                m_PortBundleType_Is_Null = dataRow.IsNull("PortBundleType");
                if (!m_PortBundleType_Is_Null) { m_PortBundleType = (short)dataRow["PortBundleType"]; }
                m_SiteConnectionType_Is_Null = dataRow.IsNull("SiteConnectionType");
                if (!m_SiteConnectionType_Is_Null) { m_SiteConnectionType = (int)dataRow["SiteConnectionType"]; }
                m_TransportDataType_Is_Null = dataRow.IsNull("TransportDataType");
                if (!m_TransportDataType_Is_Null) { m_TransportDataType = (int)dataRow["TransportDataType"]; }
                m_SyncDataType_Is_Null = dataRow.IsNull("SyncDataType");
                if (!m_SyncDataType_Is_Null) { m_SyncDataType = (int)dataRow["SyncDataType"]; }
                m_MaxCalls_Is_Null = dataRow.IsNull("MaxCalls");
                if (!m_MaxCalls_Is_Null) { m_MaxCalls = (int)dataRow["MaxCalls"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                // Follows the FK_Port_PortParameters relation to this port's parameter rows and
                // wraps them with forUpdate false. A port with no child rows gets an enum whose
                // array is empty, not null.
                m_TPortParameterEnum = new TPortParameterEnum(dataRow.GetChildRows("FK_Port_PortParameters"));
            }
        }
    }
}
