/*
 * Copies the FaxForwarding rows of a DataSetUser into serializable entries, one per row, each
 * column held as a value field plus an _Is_Null flag. Nothing here binds entries to DataRowStore
 * or writes them back, so the list is a read-only snapshot.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.FaxServer
{
    /// <summary>
    /// Transfer list of the FaxForwarding rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TFaxForwardingEnum : TEnum
    {
        [DataMember] public TFaxForwardingEntry[] FaxForwardingEntries;

        public TFaxForwardingEnum() : base() { }

        public TFaxForwardingEnum(DataSetUser dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row of the FaxForwarding table; a row in Deleted state would make Init throw
        /// when it reads the row's values.
        /// </summary>
        public TFaxForwardingEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.FaxForwarding.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxForwardingEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TFaxForwardingEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast requires FaxForwardingRow instances; rows of another table throw
                // InvalidCastException.
                objectList.Add(new TFaxForwardingEntry((DataSetUser.FaxForwardingRow)row));
            }
            FaxForwardingEntries = objectList.Cast<TFaxForwardingEntry>().ToArray();
        }

        /// <summary>
        /// A true flag means the column was null and the value field beside it holds only its
        /// default.
        /// </summary>
        [DataContract]
        public class TFaxForwardingEntry
        {
            [DataMember] public int m_FaxForwardingID;
            [DataMember] public bool m_FaxForwardingID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public short m_Type;
            [DataMember] public bool m_Type_Is_Null;
            [DataMember] public string m_Address;
            [DataMember] public bool m_Address_Is_Null;
            [DataMember] public string m_Data;
            [DataMember] public bool m_Data_Is_Null;

            /// <summary>
            /// Leaves every flag false, so all columns read as present with default values.
            /// </summary>
            public TFaxForwardingEntry() : base() { }

            public TFaxForwardingEntry(DataSetUser.FaxForwardingRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetUser.FaxForwardingRow dataRow)
            {
                m_FaxForwardingID_Is_Null = dataRow.IsNull("FaxForwardingID");
                if (!m_FaxForwardingID_Is_Null) { m_FaxForwardingID = (int)dataRow["FaxForwardingID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Type_Is_Null = dataRow.IsNull("Type");
                // Type is unboxed as short, so the column must store an Int16; a stored Int32
                // would throw InvalidCastException.
                if (!m_Type_Is_Null) { m_Type = (short)dataRow["Type"]; }
                m_Address_Is_Null = dataRow.IsNull("Address");
                if (!m_Address_Is_Null) { m_Address = (string)dataRow["Address"]; }
                m_Data_Is_Null = dataRow.IsNull("Data");
                if (!m_Data_Is_Null) { m_Data = (string)dataRow["Data"]; }
            }
        }
    }
}
