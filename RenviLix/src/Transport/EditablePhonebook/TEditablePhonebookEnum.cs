/*
 * Turns the EditablePhonebook rows of a DataSetEditablePhoneBook into serializable entries and
 * later writes returned entries back into a data set. Each nullable column travels as a value plus
 * an _Is_Null flag, so a database null survives the transfer. When an entry is built with
 * forUpdate, its row is registered in DataRowStore and the returned Guid is kept. UpdateDataSet
 * later uses that Guid to find the row again and write the entry into it (GetBoundDataRow, then
 * ExecuteChanges), or builds a new row through CreateDataRow and AddToDataSet when the Guid is
 * empty. A bound row that has become detached is reported as SDBConcurrencyException.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.EditablePhonebook
{
    /// <summary>
    /// Transfer list of the EditablePhonebook rows of a DataSetEditablePhoneBook.
    /// </summary>
    [DataContract]
    public class TEditablePhonebookEnum : TEnum
    {
        /// <summary>
        /// Filled from objectList by the row constructor, so it holds the same entries in the same
        /// order as the rows passed in.
        /// </summary>
        [DataMember] public TEditablePhonebookEntry[] EditablePhonebookEntries;
        /// <summary>
        /// UpdateDataSet and Delete treat a null array as empty, so a client may leave it out.
        /// </summary>
        [DataMember] public TEditablePhonebookEntry[] EditablePhonebookDeletedEntries;

        /// <summary>
        /// Both arrays stay null here. EditablePhonebookEntries must be set before UpdateDataSet or
        /// Delete are called, because their first loops have no null guard.
        /// </summary>
        public TEditablePhonebookEnum() : base() { }

        public TEditablePhonebookEnum(DataSetEditablePhoneBook dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the table whatever its RowState. No filter for deleted or added rows
        /// is applied.
        /// </summary>
        public TEditablePhonebookEnum(DataSetEditablePhoneBook dataSet, bool forUpdate) : this(dataSet.EditablePhonebook.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TEditablePhonebookEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TEditablePhonebookEnum(DataRow[] rows, bool forUpdate)
        {
            // Each row must be an EditablePhonebookRow; the cast below throws InvalidCastException
            // for any other DataRow.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TEditablePhonebookEntry((DataSetEditablePhoneBook.EditablePhonebookRow)row, forUpdate));
            }
            // Copies the list into the typed array that the data contract actually serializes.
            EditablePhonebookEntries = objectList.Cast<TEditablePhonebookEntry>().ToArray();
            EditablePhonebookDeletedEntries = new TEditablePhonebookEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetEditablePhoneBook ds)
        {
            foreach (TEditablePhonebookEntry entry in EditablePhonebookEntries)
            {
                // Guid.Empty marks an entry that has no bound row. Such an entry was either built
                // with forUpdate false or created on the client.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // The new row goes into the data set passed in, not into the data set of any
                    // bound row.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is discarded. The call is made because
                    // GetBoundDataRow(true) writes the entry's values into its bound row.
                    entry.GetBoundDataRow();
                }
            }
            foreach (TEditablePhonebookEntry entry in EditablePhonebookDeletedEntries ?? new TEditablePhonebookEntry[0])
            {
                // A deleted entry without a row id has nothing to delete and is skipped.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // Delete looks up the bound row through GetBoundDataRow, which applies the
                    // entry's values before the row is marked deleted.
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// No entry is skipped for an empty row id, so every entry in both arrays must be bound.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TEditablePhonebookEntry entry in EditablePhonebookEntries)
            {
                entry.Delete();
            }
            foreach (TEditablePhonebookEntry entry in EditablePhonebookDeletedEntries ?? new TEditablePhonebookEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TEditablePhonebookEntry
        {
            /// <summary>
            /// Key into DataRowStore that finds the source row again; it is Guid.Empty for an
            /// unbound entry.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Read from the row in Init and overwritten by AddToDataSet; ExecuteChanges and
            /// CreateDataRow never write it back.
            /// </summary>
            [DataMember] public int m_EntryID;
            /// <summary>
            /// Each _Is_Null flag is true when its column held DBNull; the paired value field then
            /// keeps its default.
            /// </summary>
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public string m_SearchNumber;
            [DataMember] public bool m_SearchNumber_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;

            public TEditablePhonebookEntry() : base() { }

            public TEditablePhonebookEntry(DataSetEditablePhoneBook.EditablePhonebookRow dataRow) : this(dataRow, true) { }

            public TEditablePhonebookEntry(DataSetEditablePhoneBook.EditablePhonebookRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetEditablePhoneBook.EditablePhonebookRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetEditablePhoneBook.EditablePhonebookRow dataRow, bool forUpdate)
            {
                // The row is registered before its columns are read, so the stored reference is
                // the live row and not a copy.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                // The direct casts require the columns to hold int, string and bool; any other
                // type throws InvalidCastException.
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_SearchNumber_Is_Null = dataRow.IsNull("SearchNumber");
                if (!m_SearchNumber_Is_Null) { m_SearchNumber = (string)dataRow["SearchNumber"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetEditablePhoneBook.EditablePhonebookRow CreateDataRow(DataSetEditablePhoneBook.EditablePhonebookDataTable dataTable)
            {
                DataSetEditablePhoneBook.EditablePhonebookRow newRow = (DataSetEditablePhoneBook.EditablePhonebookRow)dataTable.NewRow();
                // DBNull.Value, not null, is written, because DataRow columns mark a missing value
                // with DBNull.
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_SearchNumber_Is_Null) { newRow["SearchNumber"] = DBNull.Value; } else { newRow["SearchNumber"] = m_SearchNumber; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                if (m_Hide_Is_Null) { newRow["Hide"] = DBNull.Value; } else { newRow["Hide"] = m_Hide; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetEditablePhoneBook.EditablePhonebookRow dataRow)
            {
                // SetNull defaults to true, so a null flag in the entry clears the matching
                // column.
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetEditablePhoneBook.EditablePhonebookRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_Name_Is_Null)
                    {
                        // Example: with m_Name "Ann" and the row holding "Ann", SameValue is true
                        // and nothing is assigned, so the row stays Unchanged. If the row holds
                        // "Bob", "Ann" is assigned and the row becomes Modified. The IsNull test
                        // comes first so a DBNull column is always overwritten.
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
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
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
                    // RejectChanges rolls back every pending change of the row since its last
                    // AcceptChanges, including edits made before this call. The exception is then
                    // rethrown.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetEditablePhoneBook.EditablePhonebookRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetEditablePhoneBook.EditablePhonebookRow GetBoundDataRow(bool applyChanges)
            {
                // Looks up the row registered by Init through the DataRowStore entry's dataRow.
                DataSetEditablePhoneBook.EditablePhonebookRow boundDataRow = (DataSetEditablePhoneBook.EditablePhonebookRow)DataRowStore.Instance[m_DataRowId].dataRow;
                // Detached means the row is no longer in a table, for example an added row that
                // was later deleted.
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TEditablePhonebookEntry is no longer valid.", false);
                }
                // Reading the columns of a Deleted row throws DeletedRowInaccessibleException, so
                // ExecuteChanges is skipped for such a row.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetEditablePhoneBook GetBoundDataSet()
            {
                try
                {
                    // Any failure along the lookup chain is turned into SDBConcurrencyException,
                    // so callers see one error type for an entry whose row cannot be reached.
                    return (DataSetEditablePhoneBook)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TEditablePhonebookEntry is no longer valid.", false);
                }
            }

            /// <summary>The row is built in a data set of its own, so it is never added to a stored table.</summary>
            public virtual DataSetEditablePhoneBook.EditablePhonebookRow GetUnboundDataRow()
            {
                return CreateDataRow(new DataSetEditablePhoneBook().EditablePhonebook);
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetEditablePhoneBook.EditablePhonebookRow AddToDataSet(ref DataSetEditablePhoneBook dataSet)
            {
                DataSetEditablePhoneBook.EditablePhonebookRow newRow = CreateDataRow(dataSet.EditablePhonebook);
                // Rows.Add is where the table assigns the EntryID. If the column receives no value
                // here, the int cast on the next line fails on DBNull.
                dataSet.EditablePhonebook.Rows.Add(newRow);
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetEditablePhoneBook.EditablePhonebookRow boundDataRow = GetBoundDataRow();
                // DataRow.Delete marks an existing row Deleted. A row still in the Added state is
                // detached instead, so a later GetBoundDataRow on that entry throws
                // SDBConcurrencyException.
                boundDataRow.Delete();
            }
        }
    }
}
