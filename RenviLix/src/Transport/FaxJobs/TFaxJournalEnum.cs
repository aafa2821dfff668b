/*
 * Turns the FaxJournal rows of a DataSetFaxServer into serializable entries and writes returned
 * entries back into a data set. Each entry copies every column as a value plus an _Is_Null flag.
 * When built for update, an entry also keeps the id under which DataRowStore holds its source row.
 * UpdateDataSet uses that id to tell bound entries, whose values ExecuteChanges writes into the
 * stored row, from unbound ones, which CreateDataRow and AddToDataSet append as new rows; entries
 * in the deleted list are then removed through the same lookup. Bound entries work only while
 * DataRowStore still holds their rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.FaxJobs
{
    /// <summary>
    /// Transfer list of the FaxJournal rows of a DataSetFaxServer.
    /// </summary>
    [DataContract]
    public class TFaxJournalEnum : TEnum
    {
        /// <summary>
        /// Holds the same entries as objectList, in row order; any entry whose m_DataRowId is empty
        /// is treated by UpdateDataSet as a new row.
        /// </summary>
        [DataMember] public TFaxJournalEntry[] FaxJournalEntries;
        /// <summary>
        /// Starts as an empty array rather than null, and UpdateDataSet and Delete also accept a
        /// null array here.
        /// </summary>
        [DataMember] public TFaxJournalEntry[] FaxJournalDeletedEntries;

        public TFaxJournalEnum() : base() { }

        /// <summary>
        /// Defaults forUpdate to true, so every row is registered in DataRowStore; the other
        /// transfer lists in this namespace default to false.
        /// </summary>
        public TFaxJournalEnum(DataSetFaxServer dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the FaxJournal table whatever its RowState; a row already in Deleted
        /// state would make Init throw when it reads the row's values.
        /// </summary>
        public TFaxJournalEnum(DataSetFaxServer dataSet, bool forUpdate) : this(dataSet.FaxJournal.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxJournalEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFaxJournalEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast requires FaxJournalRow instances, so a row from another table throws
                // InvalidCastException here.
                objectList.Add(new TFaxJournalEntry((DataSetFaxServer.FaxJournalRow)row, forUpdate));
            }
            // The entries are cast back out of objectList into the typed array that is serialized.
            FaxJournalEntries = objectList.Cast<TFaxJournalEntry>().ToArray();
            FaxJournalDeletedEntries = new TFaxJournalEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFaxServer ds)
        {
            // Entries are handled in array order; if one fails, for example on a detached row, the
            // loop stops and rows changed by earlier entries stay changed.
            foreach (TFaxJournalEntry entry in FaxJournalEntries)
            {
                // Guid.Empty marks an entry that was never registered in DataRowStore, because it
                // was built with forUpdate false or default-constructed.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // New rows go into ds in the order of the entries array.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // Called only for its side effect: it applies the entry to its stored row, or
                    // throws SDBConcurrencyException if that row is detached; the returned row is
                    // not needed.
                    entry.GetBoundDataRow();
                }
            }
            // A null deleted list counts as empty, and FaxJournalEntries gets no such fallback.
            // Deletes run after all updates, so an entry listed in both arrays is first written
            // and then deleted.
            foreach (TFaxJournalEntry entry in FaxJournalDeletedEntries ?? new TFaxJournalEntry[0])
            {
                // Entries without a row id are skipped, because no stored row exists for them to
                // remove.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Removes the stored row of every entry in both lists; each row is found only through its
        /// entry's DataRowStore id, so the entries must be bound.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TFaxJournalEntry entry in FaxJournalEntries)
            {
                entry.Delete();
            }
            foreach (TFaxJournalEntry entry in FaxJournalDeletedEntries ?? new TFaxJournalEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// One FaxJournal row in transfer form. Every column is split into a value field and an
        /// _Is_Null flag because the value fields cannot hold DBNull; while a flag is true, its
        /// value field keeps its type's default and carries no data.
        /// </summary>
        [DataContract]
        public class TFaxJournalEntry
        {
            /// <summary>
            /// Key under which DataRowStore holds the source row; it stays Guid.Empty while the
            /// entry is unbound.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Copied from the row but never written back, since ExecuteChanges and CreateDataRow
            /// leave EntryID alone and AddToDataSet overwrites this field with the new row's key.
            /// </summary>
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_JobID;
            [DataMember] public bool m_JobID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_Direction;
            [DataMember] public bool m_Direction_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public int m_Status;
            [DataMember] public bool m_Status_Is_Null;
            [DataMember] public int m_Pages;
            [DataMember] public bool m_Pages_Is_Null;
            [DataMember] public DateTime m_DateTime;
            [DataMember] public bool m_DateTime_Is_Null;

            /// <summary>
            /// All flags start false, so every column reads as present with its default value;
            /// m_DataRowId stays empty, so UpdateDataSet adds the entry as a new row.
            /// </summary>
            public TFaxJournalEntry() : base() { }

            public TFaxJournalEntry(DataSetFaxServer.FaxJournalRow dataRow) : this(dataRow, true) { }

            public TFaxJournalEntry(DataSetFaxServer.FaxJournalRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetFaxServer.FaxJournalRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxJournalRow dataRow, bool forUpdate)
            {
                // The id returned by DataRowStore.Add is the only link GetBoundDataRow and
                // GetBoundDataSet later have to this row.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                // Each value is unboxed only when its flag is false, and the unboxing cast
                // requires the column to hold exactly an Int32, otherwise InvalidCastException is
                // thrown.
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_JobID_Is_Null = dataRow.IsNull("JobID");
                if (!m_JobID_Is_Null) { m_JobID = (int)dataRow["JobID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Direction_Is_Null = dataRow.IsNull("Direction");
                if (!m_Direction_Is_Null) { m_Direction = (int)dataRow["Direction"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Status_Is_Null = dataRow.IsNull("Status");
                if (!m_Status_Is_Null) { m_Status = (int)dataRow["Status"]; }
                m_Pages_Is_Null = dataRow.IsNull("Pages");
                if (!m_Pages_Is_Null) { m_Pages = (int)dataRow["Pages"]; }
                m_DateTime_Is_Null = dataRow.IsNull("DateTime");
                if (!m_DateTime_Is_Null) { m_DateTime = (DateTime)dataRow["DateTime"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetFaxServer.FaxJournalRow CreateDataRow(DataSetFaxServer.FaxJournalDataTable dataTable)
            {
                // NewRow returns a detached row filled with the table's column defaults; the row
                // joins the table only when AddToDataSet adds it.
                DataSetFaxServer.FaxJournalRow newRow = (DataSetFaxServer.FaxJournalRow)dataTable.NewRow();
                // A true flag writes DBNull rather than the field's default, so a null column
                // stays null through the round trip.
                if (m_JobID_Is_Null) { newRow["JobID"] = DBNull.Value; } else { newRow["JobID"] = m_JobID; }
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_Direction_Is_Null) { newRow["Direction"] = DBNull.Value; } else { newRow["Direction"] = m_Direction; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_Status_Is_Null) { newRow["Status"] = DBNull.Value; } else { newRow["Status"] = m_Status; }
                if (m_Pages_Is_Null) { newRow["Pages"] = DBNull.Value; } else { newRow["Pages"] = m_Pages; }
                if (m_DateTime_Is_Null) { newRow["DateTime"] = DBNull.Value; } else { newRow["DateTime"] = m_DateTime; }
                return newRow;
            }

            /// <summary>
            /// This overload passes SetNull as true, so row columns are cleared wherever the
            /// entry's flag is set.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJournalRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJournalRow dataRow, bool SetNull)
            {
                try
                {
                    // Example: with m_JobID_Is_Null true and row JobID 12, SetNull true writes
                    // DBNull and SetNull false keeps 12. With m_JobID 12 and row JobID 12, nothing
                    // is assigned if SameValue reports the values equal.
                    if (!m_JobID_Is_Null)
                    {
                        if (dataRow.IsNull("JobID") || !TEnum.SameValue(m_JobID, dataRow["JobID"])) { dataRow["JobID"] = m_JobID; }
                    }
                    else if (SetNull && !dataRow.IsNull("JobID"))
                    {
                        dataRow["JobID"] = DBNull.Value;
                    }
                    if (!m_UserID_Is_Null)
                    {
                        if (dataRow.IsNull("UserID") || !TEnum.SameValue(m_UserID, dataRow["UserID"])) { dataRow["UserID"] = m_UserID; }
                    }
                    else if (SetNull && !dataRow.IsNull("UserID"))
                    {
                        dataRow["UserID"] = DBNull.Value;
                    }
                    if (!m_Direction_Is_Null)
                    {
                        if (dataRow.IsNull("Direction") || !TEnum.SameValue(m_Direction, dataRow["Direction"])) { dataRow["Direction"] = m_Direction; }
                    }
                    else if (SetNull && !dataRow.IsNull("Direction"))
                    {
                        dataRow["Direction"] = DBNull.Value;
                    }
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_Status_Is_Null)
                    {
                        if (dataRow.IsNull("Status") || !TEnum.SameValue(m_Status, dataRow["Status"])) { dataRow["Status"] = m_Status; }
                    }
                    else if (SetNull && !dataRow.IsNull("Status"))
                    {
                        dataRow["Status"] = DBNull.Value;
                    }
                    if (!m_Pages_Is_Null)
                    {
                        if (dataRow.IsNull("Pages") || !TEnum.SameValue(m_Pages, dataRow["Pages"])) { dataRow["Pages"] = m_Pages; }
                    }
                    else if (SetNull && !dataRow.IsNull("Pages"))
                    {
                        dataRow["Pages"] = DBNull.Value;
                    }
                    if (!m_DateTime_Is_Null)
                    {
                        if (dataRow.IsNull("DateTime") || !TEnum.SameValue(m_DateTime, dataRow["DateTime"])) { dataRow["DateTime"] = m_DateTime; }
                    }
                    else if (SetNull && !dataRow.IsNull("DateTime"))
                    {
                        dataRow["DateTime"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // DataRow.RejectChanges rolls the whole row back to its last accepted values,
                    // so changes made to it before this call are lost too, not only the columns
                    // set here.
                    dataRow.RejectChanges();
                    // The original exception is rethrown with its stack trace after the rollback.
                    throw;
                }
            }

            public virtual DataSetFaxServer.FaxJournalRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFaxServer.FaxJournalRow GetBoundDataRow(bool applyChanges)
            {
                DataSetFaxServer.FaxJournalRow boundDataRow = (DataSetFaxServer.FaxJournalRow)DataRowStore.Instance[m_DataRowId].dataRow;
                // A row becomes Detached when it leaves its table, for example after a deletion
                // has been accepted, so the entry has nothing left to update.
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFaxJournalEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            /// <summary>
            /// Returns the data set that owns the bound row. Any exception while resolving the id
            /// or the row's table is replaced by SDBConcurrencyException, and the original
            /// exception is dropped.
            /// </summary>
            public virtual DataSetFaxServer GetBoundDataSet()
            {
                try
                {
                    return (DataSetFaxServer)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFaxJournalEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetFaxServer.FaxJournalRow AddToDataSet(ref DataSetFaxServer dataSet)
            {
                // The row is built from this entry's values and added to the FaxJournal table of
                // the given set, which need not be the set the entry came from.
                DataSetFaxServer.FaxJournalRow newRow = CreateDataRow(dataSet.FaxJournal);
                dataSet.FaxJournal.Rows.Add(newRow);
                // The key is read only after Rows.Add, and m_DataRowId is not set, so the entry
                // stays unbound.
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            /// <summary>
            /// Fetching the row first applies the entry and throws for a detached row.
            /// DataRow.Delete then removes an Added row at once and only marks any other row as
            /// Deleted until its changes are accepted.
            /// </summary>
            public virtual void Delete()
            {
                DataSetFaxServer.FaxJournalRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
