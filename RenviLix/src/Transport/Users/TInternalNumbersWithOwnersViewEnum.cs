/*
 * Copies the InternalNumbersView rows of a DataSetUser into serializable entries for display only.
 * Unlike the InternalNumbers transfer list, the entries keep no row id and offer no way to update,
 * add or delete rows, so nothing sent back with them can change a DataSet. Each column is copied
 * together with a flag that marks a null.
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
    /// Transfer list of the InternalNumbersView rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TInternalNumbersWithOwnersViewEnum : TEnum
    {
        [DataMember] public TInternalNumbersWithOwnersViewEntry[] InternalNumbersViewEntries;

        public TInternalNumbersWithOwnersViewEnum() : base() { }

        /// <summary>
        /// The default for forUpdate is false here, unlike the list for the InternalNumbers table,
        /// although the flag has no effect.
        /// </summary>
        public TInternalNumbersWithOwnersViewEnum(DataSetUser dataSet) : this(dataSet, false) { }

        public TInternalNumbersWithOwnersViewEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.InternalNumbersView.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TInternalNumbersWithOwnersViewEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TInternalNumbersWithOwnersViewEnum(DataRow[] rows, bool forUpdate)
        {
            // Every row must be an InternalNumbersViewRow, because the cast throws for any other
            // row type.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TInternalNumbersWithOwnersViewEntry((DataSetUser.InternalNumbersViewRow)row));
            }
            InternalNumbersViewEntries = objectList.Cast<TInternalNumbersWithOwnersViewEntry>().ToArray();
        }

        [DataContract]
        public class TInternalNumbersWithOwnersViewEntry
        {
            /// <summary>
            /// As in the other transfer entries, every value field has a matching _Is_Null flag.
            /// When the flag is set, the value field keeps its default and is not meaningful.
            /// </summary>
            [DataMember] public int m_InternalNumberID;
            [DataMember] public bool m_InternalNumberID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            [DataMember] public bool m_IsFaxNumber;
            [DataMember] public bool m_IsFaxNumber_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            /// <summary>
            /// OwnerName exists only in the view, next to the columns that are also copied from the
            /// InternalNumbers table.
            /// </summary>
            [DataMember] public string m_OwnerName;
            [DataMember] public bool m_OwnerName_Is_Null;

            public TInternalNumbersWithOwnersViewEntry() : base() { }

            public TInternalNumbersWithOwnersViewEntry(DataSetUser.InternalNumbersViewRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetUser.InternalNumbersViewRow dataRow)
            {
                // Each column is tested for null before the cast, because casting DBNull.Value to
                // int, string or bool throws. Example: a null OwnerName leaves m_OwnerName null
                // and sets m_OwnerName_Is_Null to true.
                m_InternalNumberID_Is_Null = dataRow.IsNull("InternalNumberID");
                if (!m_InternalNumberID_Is_Null) { m_InternalNumberID = (int)dataRow["InternalNumberID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_IsFaxNumber_Is_Null = dataRow.IsNull("IsFaxNumber");
                if (!m_IsFaxNumber_Is_Null) { m_IsFaxNumber = (bool)dataRow["IsFaxNumber"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_GroupID_Is_Null = dataRow.IsNull("GroupID");
                if (!m_GroupID_Is_Null) { m_GroupID = (int)dataRow["GroupID"]; }
                m_OwnerName_Is_Null = dataRow.IsNull("OwnerName");
                if (!m_OwnerName_Is_Null) { m_OwnerName = (string)dataRow["OwnerName"]; }
            }
        }
    }
}
