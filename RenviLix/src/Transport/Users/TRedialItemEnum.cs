/*
 * Copies the RedialItems rows of a DataSetUser into a serializable array of entries, one per row,
 * each holding every column as a value plus an _Is_Null flag. Every constructor leads to the
 * DataRow[] constructor, which wraps each row in an entry, collects the entries in the inherited
 * objectList and then copies that list into RedialItemsEntries. The type has no way to write
 * entries back into a data set.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// Transfer list of the RedialItems rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TRedialItemEnum : TEnum
    {
        /// <summary>
        /// Set once by the row constructor. After deserialization it holds whatever was sent,
        /// because the serializer runs no constructor.
        /// </summary>
        [DataMember] public TRedialItemEntry[] RedialItemsEntries;

        public TRedialItemEnum() : base() { }

        /// <summary>
        /// Unlike the other user transfer lists, this one defaults forUpdate to false.
        /// </summary>
        public TRedialItemEnum(DataSetUser dataSet) : this(dataSet, false) { }

        public TRedialItemEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.RedialItems.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TRedialItemEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TRedialItemEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Each row must be a RedialItemsRow. A row of another table fails this cast with
                // InvalidCastException before any entry is made.
                objectList.Add(new TRedialItemEntry((DataSetUser.RedialItemsRow)row));
            }
            // objectList comes from TEnum. ToArray produces a new array, so later changes to
            // objectList do not reach RedialItemsEntries.
            RedialItemsEntries = objectList.Cast<TRedialItemEntry>().ToArray();
        }

        [DataContract]
        public class TRedialItemEntry
        {
            [DataMember] public int m_Id;
            /// <summary>
            /// Each _Is_Null flag records whether its column held DBNull. While it is true, the
            /// paired value field keeps its type's default (0, null or default DateTime) and
            /// carries no data.
            /// </summary>
            [DataMember] public bool m_Id_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public DateTime m_DateTime;
            [DataMember] public bool m_DateTime_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public DateTime m_StartTime;
            [DataMember] public bool m_StartTime_Is_Null;
            [DataMember] public DateTime m_EndTime;
            [DataMember] public bool m_EndTime_Is_Null;
            [DataMember] public string m_NumberCanonical;
            [DataMember] public bool m_NumberCanonical_Is_Null;

            public TRedialItemEntry() : base() { }

            public TRedialItemEntry(DataSetUser.RedialItemsRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetUser.RedialItemsRow dataRow)
            {
                // Every column named here must exist in the RedialItems table. Each cast is an
                // unboxing cast that needs the stored object to be exactly that type: an int
                // column read with (int) works, but a long column would throw.
                m_Id_Is_Null = dataRow.IsNull("Id");
                if (!m_Id_Is_Null) { m_Id = (int)dataRow["Id"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_DateTime_Is_Null = dataRow.IsNull("DateTime");
                if (!m_DateTime_Is_Null) { m_DateTime = (DateTime)dataRow["DateTime"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_StartTime_Is_Null = dataRow.IsNull("StartTime");
                if (!m_StartTime_Is_Null) { m_StartTime = (DateTime)dataRow["StartTime"]; }
                m_EndTime_Is_Null = dataRow.IsNull("EndTime");
                if (!m_EndTime_Is_Null) { m_EndTime = (DateTime)dataRow["EndTime"]; }
                m_NumberCanonical_Is_Null = dataRow.IsNull("NumberCanonical");
                if (!m_NumberCanonical_Is_Null) { m_NumberCanonical = (string)dataRow["NumberCanonical"]; }
            }
        }
    }
}
