/*
 * Turns the UserNTAccounts rows of a DataSetIppbxServer into serializable TUserNTAccountEntry
 * objects stored in UserNTAccountsEntries. Every constructor chains to the (DataRow[], bool)
 * constructor. It creates one entry per row through the inherited objectList and copies the
 * entries, in row order, into the typed array. Each entry holds an entry ID, a user ID, an account
 * string and a user name, each with a flag that tells whether the column was null.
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
    /// Transfer list of the UserNTAccounts rows of a DataSetIppbxServer.
    /// </summary>
    [DataContract]
    public class TUserNTAccountEnum : TEnum
    {
        /// <summary>
        /// The parameterless constructor leaves this null, and an empty row array gives an empty
        /// array.
        /// </summary>
        [DataMember] public TUserNTAccountEntry[] UserNTAccountsEntries;

        public TUserNTAccountEnum() : base() { }

        public TUserNTAccountEnum(DataSetIppbxServer dataSet) : this(dataSet, false) { }

        public TUserNTAccountEnum(DataSetIppbxServer dataSet, bool forUpdate) : this(dataSet.UserNTAccounts.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserNTAccountEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TUserNTAccountEnum(DataRow[] rows, bool forUpdate)
        {
            // A null rows array throws NullReferenceException at the foreach.
            foreach (DataRow row in rows)
            {
                // The cast accepts only UserNTAccountsRow instances and throws
                // InvalidCastException for rows of other tables.
                objectList.Add(new TUserNTAccountEntry((DataSetIppbxServer.UserNTAccountsRow)row));
            }
            UserNTAccountsEntries = objectList.Cast<TUserNTAccountEntry>().ToArray();
        }

        [DataContract]
        public class TUserNTAccountEntry
        {
            /// <summary>
            /// When EntryID is null this stays 0, and only m_EntryID_Is_Null separates that case
            /// from a stored 0.
            /// </summary>
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_NTAccount;
            [DataMember] public bool m_NTAccount_Is_Null;
            [DataMember] public string m_UserName;
            [DataMember] public bool m_UserName_Is_Null;

            public TUserNTAccountEntry() : base() { }

            public TUserNTAccountEntry(DataSetIppbxServer.UserNTAccountsRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Virtual and called from the constructor, so an override runs before a derived
            /// constructor's body. A repeated call sets the flags anew but leaves old values in the
            /// fields of columns that have become null.
            /// </summary>
            public virtual void Init(DataSetIppbxServer.UserNTAccountsRow dataRow)
            {
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                // Example: an NTAccount column holding a string sets the flag to false and copies
                // the string. A DBNull sets the flag to true and leaves m_NTAccount null.
                m_NTAccount_Is_Null = dataRow.IsNull("NTAccount");
                if (!m_NTAccount_Is_Null) { m_NTAccount = (string)dataRow["NTAccount"]; }
                m_UserName_Is_Null = dataRow.IsNull("UserName");
                if (!m_UserName_Is_Null) { m_UserName = (string)dataRow["UserName"]; }
            }
        }
    }
}
