/*
 * Moves the PhoneBook rows of a DataSetUser between a DataSet and a client as serializable
 * entries, and applies the returned entries to a DataSet. An entry built for update registers its
 * source row in DataRowStore and keeps the returned Guid; an entry without one stands for a new
 * row. UpdateDataSet adds rows for new entries, copies changed values into bound rows, and then
 * deletes the rows of bound entries in the deleted list. SetForeignKey changes only the entries,
 * so UpdateDataSet has to follow it for the rows to receive the new UserID.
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
    /// Transfer list of the PhoneBook rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TPhoneBookEnum : TEnum
    {
        /// <summary>
        /// Entries with a row id edit their bound PhoneBook rows, and entries with Guid.Empty
        /// become new rows.
        /// </summary>
        [DataMember] public TPhoneBookEntry[] PhoneBookEntries;
        /// <summary>
        /// Entries to remove. The array may arrive null from a client, which is why every loop over
        /// it falls back to an empty array.
        /// </summary>
        [DataMember] public TPhoneBookEntry[] PhoneBookDeletedEntries;

        public TPhoneBookEnum() : base() { }

        public TPhoneBookEnum(DataSetUser dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Every row of PhoneBook is copied regardless of RowState, including rows already marked
        /// Deleted.
        /// </summary>
        public TPhoneBookEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.PhoneBook.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPhoneBookEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TPhoneBookEnum(DataRow[] rows, bool forUpdate)
        {
            // Each row is cast to PhoneBookRow, so rows from another table make the constructor
            // throw.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TPhoneBookEntry((DataSetUser.PhoneBookRow)row, forUpdate));
            }
            PhoneBookEntries = objectList.Cast<TPhoneBookEntry>().ToArray();
            PhoneBookDeletedEntries = new TPhoneBookEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetUser ds)
        {
            // New rows and edits are done before any row from the deleted list is removed.
            foreach (TPhoneBookEntry entry in PhoneBookEntries)
            {
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is discarded; the call is made because looking up a bound
                    // row writes the entry's values into it.
                    entry.GetBoundDataRow();
                }
            }
            foreach (TPhoneBookEntry entry in PhoneBookDeletedEntries ?? new TPhoneBookEntry[0])
            {
                // An entry never bound to a row has nothing to delete, so it is skipped instead of
                // being looked up by Guid.Empty.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            // Both lists are deleted. Each entry first writes its values into its row through
            // GetBoundDataRow before the row is marked Deleted.
            foreach (TPhoneBookEntry entry in PhoneBookEntries)
            {
                entry.Delete();
            }
            foreach (TPhoneBookEntry entry in PhoneBookDeletedEntries ?? new TPhoneBookEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// Entries in PhoneBookDeletedEntries keep their UserID. Example: SetForeignKey(7) followed
        /// by UpdateDataSet gives new rows UserID 7 and changes bound rows whose UserID is not 7.
        /// </summary>
        public virtual void SetForeignKey(int valueUserID)
        {
            foreach (TPhoneBookEntry entry in PhoneBookEntries)
            {
                entry.SetForeignKey(valueUserID);
            }
        }

        [DataContract]
        public class TPhoneBookEntry
        {
            /// <summary>
            /// Key into DataRowStore for the source row. Guid.Empty means the entry is unbound.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_EntryID;
            /// <summary>
            /// Every value field is paired with an _Is_Null flag. The flag, not the value, tells
            /// whether the column is null, and a null leaves the value at its default.
            /// </summary>
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public string m_SearchNumber;
            [DataMember] public bool m_SearchNumber_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;

            public TPhoneBookEntry() : base() { }

            public TPhoneBookEntry(DataSetUser.PhoneBookRow dataRow) : this(dataRow, true) { }

            public TPhoneBookEntry(DataSetUser.PhoneBookRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetUser.PhoneBookRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetUser.PhoneBookRow dataRow, bool forUpdate)
            {
                // Each bound call registers the row again, so two entries built from one row carry
                // different ids.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Checking for null before each cast avoids the exception that casting
                // DBNull.Value to int, string or bool throws. Example: a null SearchNumber leaves
                // m_SearchNumber null and sets its flag.
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_SearchNumber_Is_Null = dataRow.IsNull("SearchNumber");
                if (!m_SearchNumber_Is_Null) { m_SearchNumber = (string)dataRow["SearchNumber"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetUser.PhoneBookRow CreateDataRow(DataSetUser.PhoneBookDataTable dataTable)
            {
                DataSetUser.PhoneBookRow newRow = (DataSetUser.PhoneBookRow)dataTable.NewRow();
                // A set null flag writes DBNull.Value, so default values kept for null columns
                // never reach the row.
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_SearchNumber_Is_Null) { newRow["SearchNumber"] = DBNull.Value; } else { newRow["SearchNumber"] = m_SearchNumber; }
                if (m_Hide_Is_Null) { newRow["Hide"] = DBNull.Value; } else { newRow["Hide"] = m_Hide; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetUser.PhoneBookRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.PhoneBookRow dataRow, bool SetNull)
            {
                try
                {
                    // Every column follows this rule: a non-null value is assigned only when the
                    // row is null or differs by TEnum.SameValue, and a null is written only with
                    // SetNull and only over a non-null cell. Example: Name "Office" against
                    // "Office" is left alone, and Name null with SetNull false keeps "Office".
                    if (!m_UserID_Is_Null)
                    {
                        if (dataRow.IsNull("UserID") || !TEnum.SameValue(m_UserID, dataRow["UserID"])) { dataRow["UserID"] = m_UserID; }
                    }
                    else if (SetNull && !dataRow.IsNull("UserID"))
                    {
                        dataRow["UserID"] = DBNull.Value;
                    }
                    if (!m_Name_Is_Null)
                    {
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_SearchNumber_Is_Null)
                    {
                        if (dataRow.IsNull("SearchNumber") || !TEnum.SameValue(m_SearchNumber, dataRow["SearchNumber"])) { dataRow["SearchNumber"] = m_SearchNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("SearchNumber"))
                    {
                        dataRow["SearchNumber"] = DBNull.Value;
                    }
                    if (!m_Hide_Is_Null)
                    {
                        if (dataRow.IsNull("Hide") || !TEnum.SameValue(m_Hide, dataRow["Hide"])) { dataRow["Hide"] = m_Hide; }
                    }
                    else if (SetNull && !dataRow.IsNull("Hide"))
                    {
                        dataRow["Hide"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // On any failure the row is rolled back to its original values, losing all of
                    // its uncommitted edits, not only those of this call. The exception is then
                    // rethrown unchanged.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetUser.PhoneBookRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetUser.PhoneBookRow GetBoundDataRow(bool applyChanges)
            {
                // The bound row is found only through DataRowStore by m_DataRowId.
                DataSetUser.PhoneBookRow boundDataRow = (DataSetUser.PhoneBookRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TPhoneBookEntry is no longer valid.", false);
                }
                // Rows already marked Deleted are handed back as they are, so the entry's values
                // are not applied to them.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetUser GetBoundDataSet()
            {
                try
                {
                    return (DataSetUser)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    // Every lookup failure, such as an unknown id, is turned into the same
                    // concurrency exception.
                    throw new SDBConcurrencyException("TPhoneBookEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetUser.PhoneBookRow AddToDataSet(ref DataSetUser dataSet)
            {
                DataSetUser.PhoneBookRow newRow = CreateDataRow(dataSet.PhoneBook);
                dataSet.PhoneBook.Rows.Add(newRow);
                // The entry is not registered in DataRowStore here, so it stays unbound and a
                // second UpdateDataSet would add it again.
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // Deleting an added row that was never accepted detaches it in ADO.NET, and any
                // later lookup of this entry then raises the concurrency exception.
                DataSetUser.PhoneBookRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valueUserID)
            {
                m_UserID = valueUserID;
                // The flag must be cleared, or CreateDataRow and ExecuteChanges would treat UserID
                // as null and drop the key.
                m_UserID_Is_Null = false;
            }
        }
    }
}
