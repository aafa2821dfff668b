/*
 * Converts the PortSelection rows of a DataSetIppbxServer into serializable TPortSelectionEntry
 * objects gathered in PortSelectionEntries. Each constructor chains to the (DataRow[], bool)
 * constructor. It builds one entry per row, in row order, through the inherited objectList and
 * then copies them into the typed array. Each entry holds the port and bundle IDs, name, host,
 * calling and called number and priority of one row, and every value has a null flag.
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
    /// Transfer list of the PortSelection rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TPortSelectionEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array produces an empty
        /// array.
        /// </summary>
        [DataMember] public TPortSelectionEntry[] PortSelectionEntries;

        public TPortSelectionEnum() : base() { }

        public TPortSelectionEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TPortSelectionEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.PortSelection.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortSelectionEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPortSelectionEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException here.
            foreach (DataRow row in rows)
            {
                // The cast accepts only PortSelectionRow instances and throws InvalidCastException
                // for rows of other tables.
                objectList.Add(new TPortSelectionEntry((DataSetIppbxServer.PortSelectionRow)row));
            }
            PortSelectionEntries = objectList.Cast<TPortSelectionEntry>().ToArray();
        }

        [DataContract]
        public class TPortSelectionEntry
        {
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Host;
            [DataMember] public bool m_Host_Is_Null;
            [DataMember] public string m_CallingNumber;
            [DataMember] public bool m_CallingNumber_Is_Null;
            [DataMember] public string m_CalledNumber;
            [DataMember] public bool m_CalledNumber_Is_Null;
            /// <summary>
            /// When Priority is null this stays 0, which cannot be told from a real priority of 0
            /// without m_Priority_Is_Null.
            /// </summary>
            [DataMember] public int m_Priority;
            [DataMember] public bool m_Priority_Is_Null;

            public TPortSelectionEntry() : base() { }

            public TPortSelectionEntry(DataSetIppbxServer.PortSelectionRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. A repeated call keeps old values in the fields of columns that
            /// have since turned null.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.PortSelectionRow dataRow)
            {
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Host_Is_Null = dataRow.IsNull("Host");
                if (!m_Host_Is_Null) { m_Host = (string)dataRow["Host"]; }
                // An unboxing cast to string throws InvalidCastException if the column holds any
                // other type, and DBNull is ruled out by the IsNull check before the cast.
                m_CallingNumber_Is_Null = dataRow.IsNull("CallingNumber");
                if (!m_CallingNumber_Is_Null) { m_CallingNumber = (string)dataRow["CallingNumber"]; }
                m_CalledNumber_Is_Null = dataRow.IsNull("CalledNumber");
                if (!m_CalledNumber_Is_Null) { m_CalledNumber = (string)dataRow["CalledNumber"]; }
                m_Priority_Is_Null = dataRow.IsNull("Priority");
                if (!m_Priority_Is_Null) { m_Priority = (int)dataRow["Priority"]; }
            }
        }
    }
}
