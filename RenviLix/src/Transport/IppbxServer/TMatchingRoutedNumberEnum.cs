/*
 * Copies the RoutedNumbers rows of a DataSetIppbxServer into serializable
 * TMatchingRoutedNumberEntry objects, one per row. Each column is paired with an _Is_Null flag.
 * The entries keep no link to their rows and nothing writes them back, so they serve only as a
 * list of results read from the dataset.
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
    /// Transfer list of the RoutedNumbers rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TMatchingRoutedNumberEnum : TEnum
    {
        [DataMember] public TMatchingRoutedNumberEntry[] RoutedNumbersEntries;

        public TMatchingRoutedNumberEnum() : base() { }

        /// <summary>
        /// forUpdate defaults to false and is ignored by the row constructor.
        /// </summary>
        public TMatchingRoutedNumberEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TMatchingRoutedNumberEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.RoutedNumbers.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TMatchingRoutedNumberEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TMatchingRoutedNumberEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for rows not from the RoutedNumbers table.
                objectList.Add(new TMatchingRoutedNumberEntry((DataSetIppbxServer.RoutedNumbersRow)row));
            }
            // Snapshot of the inherited objectList at construction.
            RoutedNumbersEntries = objectList.Cast<TMatchingRoutedNumberEntry>().ToArray();
        }

        [DataContract]
        public class TMatchingRoutedNumberEntry
        {
            /// <summary>
            /// OwnerType is a short, so the column must hold an Int16: unboxing an int stored there
            /// throws InvalidCastException.
            /// </summary>
            [DataMember] public short m_OwnerType;
            [DataMember] public bool m_OwnerType_Is_Null;
            [DataMember] public int m_OwnerID;
            [DataMember] public bool m_OwnerID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_IsInternal;
            [DataMember] public bool m_IsInternal_Is_Null;
            [DataMember] public bool m_IsFaxNumber;
            [DataMember] public bool m_IsFaxNumber_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            [DataMember] public int m_SiteID;
            [DataMember] public bool m_SiteID_Is_Null;
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public int m_MatchLength;
            [DataMember] public bool m_MatchLength_Is_Null;

            public TMatchingRoutedNumberEntry() : base() { }

            public TMatchingRoutedNumberEntry(DataSetIppbxServer.RoutedNumbersRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetIppbxServer.RoutedNumbersRow dataRow)
            {
                // Example: OwnerID DBNull sets m_OwnerID_Is_Null true and leaves m_OwnerID at 0
                // for a new entry, so only the flag tells a null apart from a real 0.
                m_OwnerType_Is_Null = dataRow.IsNull("OwnerType");
                if (!m_OwnerType_Is_Null) { m_OwnerType = (short)dataRow["OwnerType"]; }
                m_OwnerID_Is_Null = dataRow.IsNull("OwnerID");
                if (!m_OwnerID_Is_Null) { m_OwnerID = (int)dataRow["OwnerID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_IsInternal_Is_Null = dataRow.IsNull("IsInternal");
                if (!m_IsInternal_Is_Null) { m_IsInternal = (bool)dataRow["IsInternal"]; }
                m_IsFaxNumber_Is_Null = dataRow.IsNull("IsFaxNumber");
                if (!m_IsFaxNumber_Is_Null) { m_IsFaxNumber = (bool)dataRow["IsFaxNumber"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_SiteID_Is_Null = dataRow.IsNull("SiteID");
                if (!m_SiteID_Is_Null) { m_SiteID = (int)dataRow["SiteID"]; }
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_MatchLength_Is_Null = dataRow.IsNull("MatchLength");
                // Every column named in this method must exist in the table, since DataRow.IsNull
                // throws for an unknown column name.
                if (!m_MatchLength_Is_Null) { m_MatchLength = (int)dataRow["MatchLength"]; }
            }
        }
    }
}
