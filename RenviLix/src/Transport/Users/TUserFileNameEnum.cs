/*
 * Copies the UserFileNames rows of a DataSetUser, or any array of such rows, into plain
 * data-contract entries that can be serialized and sent without the DataSet. Every constructor
 * chains down to the row-array one. That constructor wraps each row in a TUserFileNameEntry, adds
 * it to the inherited objectList and then copies that list into UserFileNamesEntries. Each entry
 * keeps one value field and one _Is_Null flag per column, so a reader must check the flag before
 * trusting the value.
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
    /// Transfer list of the UserFileNames rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TUserFileNameEnum : TEnum
    {
        /// <summary>
        /// Left null by the parameterless constructor; it becomes an empty array when the row array
        /// is empty.
        /// </summary>
        [DataMember] public TUserFileNameEntry[] UserFileNamesEntries;

        public TUserFileNameEnum() : base() { }

        public TUserFileNameEnum(DataSetUser dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Takes every row in the table's Rows collection; a null dataSet throws
        /// NullReferenceException here before any entry is built.
        /// </summary>
        public TUserFileNameEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.UserFileNames.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserFileNameEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TUserFileNameEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for any row that is not a UserFileNamesRow,
                // so the constructor fails on a mixed array.
                objectList.Add(new TUserFileNameEntry((DataSetUser.UserFileNamesRow)row));
            }
            UserFileNamesEntries = objectList.Cast<TUserFileNameEntry>().ToArray();
        }

        [DataContract]
        public class TUserFileNameEntry
        {
            [DataMember] public int m_FileID;
            [DataMember] public bool m_FileID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_FileName;
            [DataMember] public bool m_FileName_Is_Null;

            public TUserFileNameEntry() : base() { }

            public TUserFileNameEntry(DataSetUser.UserFileNamesRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetUser.UserFileNamesRow dataRow)
            {
                // For a null column the value field is not written, so it keeps its default (0 or
                // null) or whatever an earlier Init call left there.
                m_FileID_Is_Null = dataRow.IsNull("FileID");
                if (!m_FileID_Is_Null) { m_FileID = (int)dataRow["FileID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_FileName_Is_Null = dataRow.IsNull("FileName");
                if (!m_FileName_Is_Null) { m_FileName = (string)dataRow["FileName"]; }
            }
        }
    }
}
