/*
 * Turns the NumberOwnerList rows of a DataSetIppbxServer into serializable TNumberOwnerListEntry
 * objects held in NumberOwnerListEntries. Every constructor ends in the (DataRow[], bool) one. It
 * builds one entry per row in row order, gathers the entries in the inherited objectList and
 * copies them into the typed array. Each entry's Init reads eight columns and records beside each
 * value whether the column was null, so a receiver must check the flag before trusting a default
 * such as 0, false or null.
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
    /// Transfer list of the NumberOwnerList rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TNumberOwnerListEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this array null, while an empty row array gives an
        /// empty array.
        /// </summary>
        [DataMember] public TNumberOwnerListEntry[] NumberOwnerListEntries;

        public TNumberOwnerListEnum() : base() { }

        public TNumberOwnerListEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TNumberOwnerListEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.NumberOwnerList.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TNumberOwnerListEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TNumberOwnerListEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException at the foreach.
            foreach (DataRow row in rows)
            {
                // A row of any other table type fails this cast with InvalidCastException.
                objectList.Add(new TNumberOwnerListEntry((DataSetIppbxServer.NumberOwnerListRow)row));
            }
            NumberOwnerListEntries = objectList.Cast<TNumberOwnerListEntry>().ToArray();
        }

        [DataContract]
        public class TNumberOwnerListEntry
        {
            /// <summary>
            /// Unboxing needs the exact stored type, so this field must stay short as long as the
            /// OwnerType column holds a short. A boxed int would throw InvalidCastException in
            /// Init.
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

            public TNumberOwnerListEntry() : base() { }

            public TNumberOwnerListEntry(DataSetIppbxServer.NumberOwnerListRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Init is virtual and runs from the constructor, so an override runs before the body
            /// of a derived constructor. Calling Init again on the same entry leaves old values in
            /// the fields of columns that are now null, and only their flags change.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.NumberOwnerListRow dataRow)
            {
                m_OwnerType_Is_Null = dataRow.IsNull("OwnerType");
                if (!m_OwnerType_Is_Null) { m_OwnerType = (short)dataRow["OwnerType"]; }
                m_OwnerID_Is_Null = dataRow.IsNull("OwnerID");
                // Example: an OwnerID of 42 sets the flag to false and m_OwnerID to 42. A DBNull
                // OwnerID sets the flag to true and leaves m_OwnerID at 0.
                if (!m_OwnerID_Is_Null) { m_OwnerID = (int)dataRow["OwnerID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_IsInternal_Is_Null = dataRow.IsNull("IsInternal");
                // When IsInternal is null, m_IsInternal stays false with its flag true, so a false
                // value alone does not show what the column held. The same holds for IsFaxNumber
                // and Hide.
                if (!m_IsInternal_Is_Null) { m_IsInternal = (bool)dataRow["IsInternal"]; }
                m_IsFaxNumber_Is_Null = dataRow.IsNull("IsFaxNumber");
                if (!m_IsFaxNumber_Is_Null) { m_IsFaxNumber = (bool)dataRow["IsFaxNumber"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_SiteID_Is_Null = dataRow.IsNull("SiteID");
                if (!m_SiteID_Is_Null) { m_SiteID = (int)dataRow["SiteID"]; }
            }
        }
    }
}
