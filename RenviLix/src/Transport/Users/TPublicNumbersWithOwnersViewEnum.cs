/*
 * Copies the PublicNumbersView rows of a DataSetUser into serializable entries meant only for
 * reading. The entries hold no DataRowStore id and no method that writes to a DataSet, so edits
 * made to them by a client are never applied. Besides the public number itself, each entry carries
 * the linked internal number's id and text and the owner columns, each with a null flag.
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
    /// Transfer list of the PublicNumbersView rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TPublicNumbersWithOwnersViewEnum : TEnum
    {
        [DataMember] public TPublicNumbersWithOwnersViewEntry[] PublicNumbersViewEntries;

        public TPublicNumbersWithOwnersViewEnum() : base() { }

        /// <summary>
        /// Defaults to forUpdate false, although the constructor ignores the flag either way.
        /// </summary>
        public TPublicNumbersWithOwnersViewEnum(DataSetUser dataSet) : this(dataSet, false) { }

        public TPublicNumbersWithOwnersViewEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.PublicNumbersView.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPublicNumbersWithOwnersViewEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TPublicNumbersWithOwnersViewEnum(DataRow[] rows, bool forUpdate)
        {
            // Each row must be a PublicNumbersViewRow, because the cast throws on any other row
            // type.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TPublicNumbersWithOwnersViewEntry((DataSetUser.PublicNumbersViewRow)row));
            }
            PublicNumbersViewEntries = objectList.Cast<TPublicNumbersWithOwnersViewEntry>().ToArray();
        }

        [DataContract]
        public class TPublicNumbersWithOwnersViewEntry
        {
            /// <summary>
            /// Each value field is paired with an _Is_Null flag. When the flag is set, the value is
            /// left at its default (0, null or false) and carries no meaning.
            /// </summary>
            [DataMember] public int m_PublicNumberID;
            [DataMember] public bool m_PublicNumberID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            /// <summary>
            /// InternalNumberID and InternalNumber describe the internal number the public number
            /// is linked to. Both can be null independently of the public number's own columns.
            /// </summary>
            [DataMember] public int m_InternalNumberID;
            [DataMember] public bool m_InternalNumberID_Is_Null;
            [DataMember] public string m_InternalNumber;
            [DataMember] public bool m_InternalNumber_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            [DataMember] public string m_OwnerName;
            [DataMember] public bool m_OwnerName_Is_Null;

            public TPublicNumbersWithOwnersViewEntry() : base() { }

            public TPublicNumbersWithOwnersViewEntry(DataSetUser.PublicNumbersViewRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetUser.PublicNumbersViewRow dataRow)
            {
                // Each column is checked for null before casting, because casting DBNull.Value to
                // int, string or bool throws. Example: a public number with no internal number
                // gets m_InternalNumberID_Is_Null true and m_InternalNumberID 0.
                m_PublicNumberID_Is_Null = dataRow.IsNull("PublicNumberID");
                if (!m_PublicNumberID_Is_Null) { m_PublicNumberID = (int)dataRow["PublicNumberID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_InternalNumberID_Is_Null = dataRow.IsNull("InternalNumberID");
                if (!m_InternalNumberID_Is_Null) { m_InternalNumberID = (int)dataRow["InternalNumberID"]; }
                m_InternalNumber_Is_Null = dataRow.IsNull("InternalNumber");
                if (!m_InternalNumber_Is_Null) { m_InternalNumber = (string)dataRow["InternalNumber"]; }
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
