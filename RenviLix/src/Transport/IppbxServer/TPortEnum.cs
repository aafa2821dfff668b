/*
 * Builds serializable TPortEntry copies of the Ports rows of a DataSetIppbxServer and holds them
 * in PortEntries. All constructors lead to the (DataRow[], bool) constructor, which creates one
 * entry per row in row order through the inherited objectList. Each entry's Init copies fifteen
 * columns with their null flags. It then follows the FK_Ports_PortParameters relation to the
 * port's child rows and wraps them in a nested TPortParameterEnum, so a port's parameters travel
 * with it. The rows must therefore belong to a dataset that defines that relation.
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
    /// Transfer list of the Ports rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TPortEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array yields an empty
        /// array.
        /// </summary>
        [DataMember] public TPortEntry[] PortEntries;

        public TPortEnum() : base() { }

        public TPortEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TPortEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.Ports.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPortEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException at the foreach.
            foreach (DataRow row in rows)
            {
                // Rows that are not PortsRow instances fail this cast with InvalidCastException.
                objectList.Add(new TPortEntry((DataSetIppbxServer.PortsRow)row));
            }
            PortEntries = objectList.Cast<TPortEntry>().ToArray();
        }

        [DataContract]
        public class TPortEntry
        {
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
            [DataMember] public int m_MaxCalls;
            [DataMember] public bool m_MaxCalls_Is_Null;
            [DataMember] public int m_MaxIncommingCalls;
            [DataMember] public bool m_MaxIncommingCalls_Is_Null;
            [DataMember] public int m_MaxOutgoingCalls;
            [DataMember] public bool m_MaxOutgoingCalls_Is_Null;
            [DataMember] public string m_PortBundleName;
            [DataMember] public bool m_PortBundleName_Is_Null;
            /// <summary>
            /// Declared short because Init unboxes PortBundleType as short, and an unbox must match
            /// the stored type exactly. TSyncPortsViewEntry reads a column of the same name as int,
            /// so the two entry types cannot share a cast.
            /// </summary>
            [DataMember] public short m_PortBundleType;
            [DataMember] public bool m_PortBundleType_Is_Null;
            [DataMember] public int m_LocationID;
            [DataMember] public bool m_LocationID_Is_Null;
            [DataMember] public int m_ProfileID;
            [DataMember] public bool m_ProfileID_Is_Null;
            [DataMember] public string m_AccessPrefix;
            [DataMember] public bool m_AccessPrefix_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;

            public TPortEntry() : base() { }

            public TPortEntry(DataSetIppbxServer.PortsRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. Calling it again replaces m_TPortParameterEnum with a new object
            /// but leaves stale values in fields whose columns are now null.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.PortsRow dataRow)
            {
                // Example: a PortID of 7 sets the flag to false and m_PortID to 7. A DBNull PortID
                // sets the flag to true and leaves m_PortID at 0.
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
                m_MaxCalls_Is_Null = dataRow.IsNull("MaxCalls");
                if (!m_MaxCalls_Is_Null) { m_MaxCalls = (int)dataRow["MaxCalls"]; }
                // The column name is used exactly as spelled here, so it must match the column
                // name in the dataset, or the lookup throws ArgumentException.
                m_MaxIncommingCalls_Is_Null = dataRow.IsNull("MaxIncommingCalls");
                if (!m_MaxIncommingCalls_Is_Null) { m_MaxIncommingCalls = (int)dataRow["MaxIncommingCalls"]; }
                m_MaxOutgoingCalls_Is_Null = dataRow.IsNull("MaxOutgoingCalls");
                if (!m_MaxOutgoingCalls_Is_Null) { m_MaxOutgoingCalls = (int)dataRow["MaxOutgoingCalls"]; }
                m_PortBundleName_Is_Null = dataRow.IsNull("PortBundleName");
                if (!m_PortBundleName_Is_Null) { m_PortBundleName = (string)dataRow["PortBundleName"]; }
                m_PortBundleType_Is_Null = dataRow.IsNull("PortBundleType");
                if (!m_PortBundleType_Is_Null) { m_PortBundleType = (short)dataRow["PortBundleType"]; }
                m_LocationID_Is_Null = dataRow.IsNull("LocationID");
                if (!m_LocationID_Is_Null) { m_LocationID = (int)dataRow["LocationID"]; }
                m_ProfileID_Is_Null = dataRow.IsNull("ProfileID");
                if (!m_ProfileID_Is_Null) { m_ProfileID = (int)dataRow["ProfileID"]; }
                m_AccessPrefix_Is_Null = dataRow.IsNull("AccessPrefix");
                if (!m_AccessPrefix_Is_Null) { m_AccessPrefix = (string)dataRow["AccessPrefix"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                // GetChildRows throws ArgumentException if the row's dataset has no relation of
                // this name. A port with no parameter rows gets an empty array, which still yields
                // a TPortParameterEnum rather than null.
                m_TPortParameterEnum = new RenviLix.Transport.PortBundle.TPortParameterEnum(dataRow.GetChildRows("FK_Ports_PortParameters"), false);
            }

            /// <summary>The port's parameters (copies, not bound to their rows).</summary>
            [DataMember] public RenviLix.Transport.PortBundle.TPortParameterEnum m_TPortParameterEnum;
        }
    }
}
