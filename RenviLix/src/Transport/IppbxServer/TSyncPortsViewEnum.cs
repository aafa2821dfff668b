/*
 * Copies the SyncPortsView rows of a DataSetSyncManager, not a DataSetIppbxServer, into
 * serializable TSyncPortsViewEntry objects kept in SyncPortsViewEntries. The constructors chain to
 * the (DataRow[], bool) constructor. It creates one entry per row through the inherited objectList
 * and copies the entries, in row order, into the typed array. Each entry records port, connected
 * and routing IpPbx IDs, hop count, timestamp, callback address, type codes and an enabled flag,
 * each beside a flag that tells whether the column was null.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.IppbxServer
{
    /// <summary>
    /// Transfer list of the SyncPortsView rows of a DataSetSyncManager.
    /// </summary>
    [DataContract]
    public class TSyncPortsViewEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array gives an empty
        /// array.
        /// </summary>
        [DataMember] public TSyncPortsViewEntry[] SyncPortsViewEntries;

        public TSyncPortsViewEnum() : base() { }

        public TSyncPortsViewEnum(DataSetSyncManager dataSet) : this(dataSet, false) { }

        /// <summary>
        /// This overload reads SyncPortsView from a DataSetSyncManager, so it cannot take the
        /// DataSetIppbxServer that the sibling enums use.
        /// </summary>
        public TSyncPortsViewEnum(DataSetSyncManager dataSet, bool forUpdate) : this(dataSet.SyncPortsView.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TSyncPortsViewEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TSyncPortsViewEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException at the foreach.
            foreach (DataRow row in rows)
            {
                // Rows must be SyncPortsViewRow instances, and any other row type throws
                // InvalidCastException here.
                objectList.Add(new TSyncPortsViewEntry((DataSetSyncManager.SyncPortsViewRow)row));
            }
            SyncPortsViewEntries = objectList.Cast<TSyncPortsViewEntry>().ToArray();
        }

        [DataContract]
        public class TSyncPortsViewEntry
        {
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public int m_ConnectedIpPbxID;
            [DataMember] public bool m_ConnectedIpPbxID_Is_Null;
            [DataMember] public int m_Hops;
            [DataMember] public bool m_Hops_Is_Null;
            /// <summary>
            /// Declared long to match the unbox in Init, and an unbox to long throws
            /// InvalidCastException if the column stores an int.
            /// </summary>
            [DataMember] public long m_Timestamp;
            [DataMember] public bool m_Timestamp_Is_Null;
            [DataMember] public int m_RoutingIpPbxID;
            [DataMember] public bool m_RoutingIpPbxID_Is_Null;
            [DataMember] public string m_CallbackIpAddress;
            [DataMember] public bool m_CallbackIpAddress_Is_Null;
            [DataMember] public int m_SiteConnectionType;
            [DataMember] public bool m_SiteConnectionType_Is_Null;
            /// <summary>
            /// Declared int here, while TPortEntry holds a PortBundleType as short. Each field type
            /// must match the unbox of its own column, and an int cannot be unboxed as short.
            /// </summary>
            [DataMember] public int m_PortBundleType;
            [DataMember] public bool m_PortBundleType_Is_Null;
            [DataMember] public int m_SyncDataType;
            [DataMember] public bool m_SyncDataType_Is_Null;
            [DataMember] public bool m_Enabled;
            [DataMember] public bool m_Enabled_Is_Null;

            public TSyncPortsViewEntry() : base() { }

            public TSyncPortsViewEntry(DataSetSyncManager.SyncPortsViewRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. A repeated call leaves stale values in the fields of columns
            /// that have since become null.
            /// </summary>
            public virtual void Init(DataSetSyncManager.SyncPortsViewRow dataRow)
            {
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_ConnectedIpPbxID_Is_Null = dataRow.IsNull("ConnectedIpPbxID");
                if (!m_ConnectedIpPbxID_Is_Null) { m_ConnectedIpPbxID = (int)dataRow["ConnectedIpPbxID"]; }
                m_Hops_Is_Null = dataRow.IsNull("Hops");
                // Example: a Hops of 2 sets the flag to false and m_Hops to 2. A DBNull Hops sets
                // the flag to true and m_Hops stays 0, so 0 hops and an unknown count differ only
                // in the flag.
                if (!m_Hops_Is_Null) { m_Hops = (int)dataRow["Hops"]; }
                m_Timestamp_Is_Null = dataRow.IsNull("Timestamp");
                if (!m_Timestamp_Is_Null) { m_Timestamp = (long)dataRow["Timestamp"]; }
                m_RoutingIpPbxID_Is_Null = dataRow.IsNull("RoutingIpPbxID");
                if (!m_RoutingIpPbxID_Is_Null) { m_RoutingIpPbxID = (int)dataRow["RoutingIpPbxID"]; }
                m_CallbackIpAddress_Is_Null = dataRow.IsNull("CallbackIpAddress");
                if (!m_CallbackIpAddress_Is_Null) { m_CallbackIpAddress = (string)dataRow["CallbackIpAddress"]; }
                m_SiteConnectionType_Is_Null = dataRow.IsNull("SiteConnectionType");
                if (!m_SiteConnectionType_Is_Null) { m_SiteConnectionType = (int)dataRow["SiteConnectionType"]; }
                m_PortBundleType_Is_Null = dataRow.IsNull("PortBundleType");
                if (!m_PortBundleType_Is_Null) { m_PortBundleType = (int)dataRow["PortBundleType"]; }
                m_SyncDataType_Is_Null = dataRow.IsNull("SyncDataType");
                if (!m_SyncDataType_Is_Null) { m_SyncDataType = (int)dataRow["SyncDataType"]; }
                m_Enabled_Is_Null = dataRow.IsNull("Enabled");
                // A null Enabled leaves m_Enabled false, so readers need m_Enabled_Is_Null to
                // distinguish that case from a disabled port.
                if (!m_Enabled_Is_Null) { m_Enabled = (bool)dataRow["Enabled"]; }
            }
        }
    }
}
