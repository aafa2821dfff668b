/*
 * Copies the PBXPhonebook rows of a DataSetIppbxServer into serializable TPBXPhonebookEntry
 * objects collected in PBXPhonebookEntries. The constructors chain to the (DataRow[], bool)
 * constructor. It wraps each row in an entry, adds the entry to the inherited objectList and
 * copies that list, in row order, into the typed array. Each entry carries the owner, name,
 * number, hide flag, site and comment of one row, and each value has its own null flag because a
 * null column leaves the value at its default.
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
    /// Transfer list of the PBXPhonebook rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TPBXPhonebookEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array gives an empty
        /// array.
        /// </summary>
        [DataMember] public TPBXPhonebookEntry[] PBXPhonebookEntries;

        public TPBXPhonebookEnum() : base() { }

        public TPBXPhonebookEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TPBXPhonebookEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.PBXPhonebook.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPBXPhonebookEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPBXPhonebookEnum(DataRow[] rows, bool forUpdate)
        {
            // Passing a null rows array throws NullReferenceException here.
            foreach (DataRow row in rows)
            {
                // The cast requires PBXPhonebookRow instances, and rows of any other table throw
                // InvalidCastException.
                objectList.Add(new TPBXPhonebookEntry((DataSetIppbxServer.PBXPhonebookRow)row));
            }
            PBXPhonebookEntries = objectList.Cast<TPBXPhonebookEntry>().ToArray();
        }

        [DataContract]
        public class TPBXPhonebookEntry
        {
            /// <summary>
            /// Unboxing in Init demands the exact stored type, so this short field fits a column
            /// that holds a short. A boxed int there would throw InvalidCastException.
            /// </summary>
            [DataMember] public short m_OwnerType;
            [DataMember] public bool m_OwnerType_Is_Null;
            [DataMember] public int m_OwnerID;
            [DataMember] public bool m_OwnerID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            [DataMember] public int m_SiteID;
            [DataMember] public bool m_SiteID_Is_Null;
            [DataMember] public string m_Comment;
            [DataMember] public bool m_Comment_Is_Null;

            public TPBXPhonebookEntry() : base() { }

            public TPBXPhonebookEntry(DataSetIppbxServer.PBXPhonebookRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. A repeated call leaves a stale value in the field of any column
            /// that has since become null, and only the flag is updated.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.PBXPhonebookRow dataRow)
            {
                m_OwnerType_Is_Null = dataRow.IsNull("OwnerType");
                if (!m_OwnerType_Is_Null) { m_OwnerType = (short)dataRow["OwnerType"]; }
                m_OwnerID_Is_Null = dataRow.IsNull("OwnerID");
                if (!m_OwnerID_Is_Null) { m_OwnerID = (int)dataRow["OwnerID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                // Example: a DBNull Hide sets m_Hide_Is_Null to true and keeps m_Hide false, so
                // readers must consult the flag.
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_SiteID_Is_Null = dataRow.IsNull("SiteID");
                if (!m_SiteID_Is_Null) { m_SiteID = (int)dataRow["SiteID"]; }
                m_Comment_Is_Null = dataRow.IsNull("Comment");
                // A null Comment leaves m_Comment as null, and the flag marks that case
                // explicitly.
                if (!m_Comment_Is_Null) { m_Comment = (string)dataRow["Comment"]; }
            }
        }
    }
}
