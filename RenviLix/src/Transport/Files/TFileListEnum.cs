/*
 * Copies the FileList rows of a DataSetFiles into serializable entries that describe each file's
 * metadata, with one entry per row. Every column becomes a value field plus an _Is_Null flag,
 * filled by Init from the row. No entry is registered in DataRowStore and no method writes entries
 * back, so the list is a one-way snapshot.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Files
{
    /// <summary>
    /// Transfer list of the FileList rows of a DataSetFiles.
    /// </summary>
    [DataContract]
    public class TFileListEnum : TEnum
    {
        [DataMember] public TFileListEntry[] FileListEntries;

        public TFileListEnum() : base() { }

        public TFileListEnum(DataSetFiles dataSet) : this(dataSet, false) { }

        /// <summary>
        /// Includes every row of the FileList table; a row in Deleted state would make Init throw
        /// when it reads the row's values.
        /// </summary>
        public TFileListEnum(DataSetFiles dataSet, bool forUpdate) : this(dataSet.FileList.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFileListEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TFileListEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast requires FileListRow instances; a row of another table throws
                // InvalidCastException.
                objectList.Add(new TFileListEntry((DataSetFiles.FileListRow)row));
            }
            FileListEntries = objectList.Cast<TFileListEntry>().ToArray();
        }

        /// <summary>
        /// Metadata of one FileList row. While a flag is true, its value field keeps its type's
        /// default and carries no data.
        /// </summary>
        [DataContract]
        public class TFileListEntry
        {
            [DataMember] public Guid m_FileID;
            [DataMember] public bool m_FileID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public int m_Scope;
            [DataMember] public bool m_Scope_Is_Null;
            [DataMember] public string m_Category;
            [DataMember] public bool m_Category_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            /// <summary>
            /// For the bool columns, only the _Is_Null flag tells a null value from a false one,
            /// because both leave the field false.
            /// </summary>
            [DataMember] public bool m_Private;
            [DataMember] public bool m_Private_Is_Null;
            [DataMember] public bool m_Hidden;
            [DataMember] public bool m_Hidden_Is_Null;
            [DataMember] public DateTime m_LastModification;
            [DataMember] public bool m_LastModification_Is_Null;
            [DataMember] public bool m_SystemFile;
            [DataMember] public bool m_SystemFile_Is_Null;
            [DataMember] public string m_Culture;
            [DataMember] public bool m_Culture_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public bool m_ReadOnly;
            [DataMember] public bool m_ReadOnly_Is_Null;
            [DataMember] public bool m_Compressed;
            [DataMember] public bool m_Compressed_Is_Null;
            /// <summary>
            /// Both sizes are Int32 fields, so the columns must store Int32 values for Init to
            /// unbox them.
            /// </summary>
            [DataMember] public int m_OriginalFileSize;
            [DataMember] public bool m_OriginalFileSize_Is_Null;
            [DataMember] public int m_FileSize;
            [DataMember] public bool m_FileSize_Is_Null;
            /// <summary>
            /// Unboxed as byte, so the FileDataLocation column must store a Byte.
            /// </summary>
            [DataMember] public byte m_FileDataLocation;
            [DataMember] public bool m_FileDataLocation_Is_Null;
            [DataMember] public Guid m_FileDataID;
            [DataMember] public bool m_FileDataID_Is_Null;

            /// <summary>
            /// All flags start false, so a default-constructed entry reports every column as
            /// present with its default value.
            /// </summary>
            public TFileListEntry() : base() { }

            public TFileListEntry(DataSetFiles.FileListRow dataRow)
            {
                Init(dataRow);
            }

            /// <summary>
            /// Columns are read by name; a column the table lacks makes IsNull throw
            /// ArgumentException.
            /// </summary>
            public virtual void Init(DataSetFiles.FileListRow dataRow)
            {
                m_FileID_Is_Null = dataRow.IsNull("FileID");
                // Unboxing needs the exact stored type, here a Guid; any other stored type throws
                // InvalidCastException.
                if (!m_FileID_Is_Null) { m_FileID = (Guid)dataRow["FileID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Scope_Is_Null = dataRow.IsNull("Scope");
                if (!m_Scope_Is_Null) { m_Scope = (int)dataRow["Scope"]; }
                m_Category_Is_Null = dataRow.IsNull("Category");
                if (!m_Category_Is_Null) { m_Category = (string)dataRow["Category"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_GroupID_Is_Null = dataRow.IsNull("GroupID");
                if (!m_GroupID_Is_Null) { m_GroupID = (int)dataRow["GroupID"]; }
                m_Private_Is_Null = dataRow.IsNull("Private");
                // Private, Hidden, SystemFile, ReadOnly and Compressed must be stored as Boolean
                // values, not as numbers.
                if (!m_Private_Is_Null) { m_Private = (bool)dataRow["Private"]; }
                m_Hidden_Is_Null = dataRow.IsNull("Hidden");
                if (!m_Hidden_Is_Null) { m_Hidden = (bool)dataRow["Hidden"]; }
                m_LastModification_Is_Null = dataRow.IsNull("LastModification");
                if (!m_LastModification_Is_Null) { m_LastModification = (DateTime)dataRow["LastModification"]; }
                m_SystemFile_Is_Null = dataRow.IsNull("SystemFile");
                if (!m_SystemFile_Is_Null) { m_SystemFile = (bool)dataRow["SystemFile"]; }
                m_Culture_Is_Null = dataRow.IsNull("Culture");
                if (!m_Culture_Is_Null) { m_Culture = (string)dataRow["Culture"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_ReadOnly_Is_Null = dataRow.IsNull("ReadOnly");
                if (!m_ReadOnly_Is_Null) { m_ReadOnly = (bool)dataRow["ReadOnly"]; }
                m_Compressed_Is_Null = dataRow.IsNull("Compressed");
                if (!m_Compressed_Is_Null) { m_Compressed = (bool)dataRow["Compressed"]; }
                m_OriginalFileSize_Is_Null = dataRow.IsNull("OriginalFileSize");
                if (!m_OriginalFileSize_Is_Null) { m_OriginalFileSize = (int)dataRow["OriginalFileSize"]; }
                m_FileSize_Is_Null = dataRow.IsNull("FileSize");
                if (!m_FileSize_Is_Null) { m_FileSize = (int)dataRow["FileSize"]; }
                m_FileDataLocation_Is_Null = dataRow.IsNull("FileDataLocation");
                // The byte cast is an unboxing, not a conversion, so a numeric column of any other
                // width fails here.
                if (!m_FileDataLocation_Is_Null) { m_FileDataLocation = (byte)dataRow["FileDataLocation"]; }
                m_FileDataID_Is_Null = dataRow.IsNull("FileDataID");
                if (!m_FileDataID_Is_Null) { m_FileDataID = (Guid)dataRow["FileDataID"]; }
            }
        }
    }
}
