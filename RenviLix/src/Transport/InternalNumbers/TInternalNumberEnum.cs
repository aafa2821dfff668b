/*
 * Packs the InternalNumbers rows of a DataSetInternalNumbers into serializable entries and later
 * applies returned entries back to data rows. The enum constructor builds one TInternalNumberEntry
 * per row through Init, which copies every column with a null flag. For updates, Init also
 * registers the row in DataRowStore under a Guid. UpdateDataSet sends each entry either to
 * AddToDataSet (no Guid) or to GetBoundDataRow, which fetches the row from DataRowStore and writes
 * differing values through ExecuteChanges. Deletions take the same lookup before DataRow.Delete,
 * so a bound entry can reach its row only while DataRowStore still holds it under that Guid.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.InternalNumbers
{
    /// <summary>
    /// Transfer list of the InternalNumbers rows of a DataSetInternalNumbers.
    /// </summary>
    [DataContract]
    public class TInternalNumberEnum : TEnum
    {
        /// <summary>
        /// Entries to add or update; new entries with Guid.Empty may sit next to bound ones in the
        /// same array.
        /// </summary>
        [DataMember] public TInternalNumberEntry[] InternalNumbersEntries;
        /// <summary>
        /// Always an empty array after the row-based constructor; UpdateDataSet and Delete read it
        /// through a null check, so it may arrive null.
        /// </summary>
        [DataMember] public TInternalNumberEntry[] InternalNumbersDeletedEntries;

        public TInternalNumberEnum() : base() { }

        public TInternalNumberEnum(DataSetInternalNumbers dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Unlike the other transfer lists, forUpdate defaults to true in the shorter overloads, so
        /// entries are bound to their rows unless a caller asks otherwise.
        /// </summary>
        public TInternalNumberEnum(DataSetInternalNumbers dataSet, bool forUpdate) : this(dataSet.InternalNumbers.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TInternalNumberEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TInternalNumberEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for a row that is not an
                // InternalNumbersRow, so the rows must come from that table; each entry reads its
                // row now, and later edits to the row do not reach it.
                objectList.Add(new TInternalNumberEntry((DataSetInternalNumbers.InternalNumbersRow)row, forUpdate));
            }
            // objectList comes from TEnum; the array is a snapshot, so entries added to objectList
            // afterwards are not serialized.
            InternalNumbersEntries = objectList.Cast<TInternalNumberEntry>().ToArray();
            InternalNumbersDeletedEntries = new TInternalNumberEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetInternalNumbers ds)
        {
            foreach (TInternalNumberEntry entry in InternalNumbersEntries)
            {
                // Example: an entry built with forUpdate false, or created by the client, has
                // Guid.Empty and becomes a new row; one built with forUpdate true carries the id
                // DataRowStore returned and updates that row.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is discarded; the call runs ExecuteChanges on the row held
                    // by DataRowStore, which need not belong to ds.
                    entry.GetBoundDataRow();
                }
            }
            // Runs after all adds and updates, so an entry listed in both arrays first has its
            // values written and is then deleted.
            foreach (TInternalNumberEntry entry in InternalNumbersDeletedEntries ?? new TInternalNumberEntry[0])
            {
                // An entry without a row id was never bound to a row and is skipped.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            // Each entry of both lists is deleted through its bound row, and GetBoundDataRow first
            // writes the entry's values into that row.
            foreach (TInternalNumberEntry entry in InternalNumbersEntries)
            {
                entry.Delete();
            }
            foreach (TInternalNumberEntry entry in InternalNumbersDeletedEntries ?? new TInternalNumberEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TInternalNumberEntry
        {
            /// <summary>
            /// Key into DataRowStore for the bound row; Guid.Empty marks an unbound entry.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Copied from the row but never written back: CreateDataRow and ExecuteChanges leave
            /// the key alone, and AddToDataSet overwrites it with the key of the new row.
            /// </summary>
            [DataMember] public int m_InternalNumberID;
            /// <summary>
            /// Each value field has a matching _Is_Null flag; while the flag is true the value
            /// field holds its default (0, false or null) and is not data.
            /// </summary>
            [DataMember] public bool m_InternalNumberID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            [DataMember] public bool m_IsFaxNumber;
            [DataMember] public bool m_IsFaxNumber_Is_Null;

            public TInternalNumberEntry() : base() { }

            public TInternalNumberEntry(DataSetInternalNumbers.InternalNumbersRow dataRow) : this(dataRow, true) { }

            public TInternalNumberEntry(DataSetInternalNumbers.InternalNumbersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetInternalNumbers.InternalNumbersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetInternalNumbers.InternalNumbersRow dataRow, bool forUpdate)
            {
                // With forUpdate, the Guid returned by DataRowStore.Instance.Add replaces any
                // earlier id, so calling Init again rebinds the entry to the new row.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Example: a row with Number DBNull sets m_Number_Is_Null true and leaves m_Number
                // as it was (null for a new entry). The casts unbox, so each column must hold
                // exactly the stated type; an Int64 in InternalNumberID would throw
                // InvalidCastException.
                m_InternalNumberID_Is_Null = dataRow.IsNull("InternalNumberID");
                if (!m_InternalNumberID_Is_Null) { m_InternalNumberID = (int)dataRow["InternalNumberID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_GroupID_Is_Null = dataRow.IsNull("GroupID");
                if (!m_GroupID_Is_Null) { m_GroupID = (int)dataRow["GroupID"]; }
                m_IsFaxNumber_Is_Null = dataRow.IsNull("IsFaxNumber");
                if (!m_IsFaxNumber_Is_Null) { m_IsFaxNumber = (bool)dataRow["IsFaxNumber"]; }
            }

            /// <summary>The new row gets no InternalNumberID here: the table assigns it when the row is added.</summary>
            public virtual DataSetInternalNumbers.InternalNumbersRow CreateDataRow(DataSetInternalNumbers.InternalNumbersDataTable dataTable)
            {
                DataSetInternalNumbers.InternalNumbersRow newRow = (DataSetInternalNumbers.InternalNumbersRow)dataTable.NewRow();
                // A null flag becomes DBNull, so the new row holds a real null instead of the
                // value field's default.
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_Hide_Is_Null) { newRow["Hide"] = DBNull.Value; } else { newRow["Hide"] = m_Hide; }
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_GroupID_Is_Null) { newRow["GroupID"] = DBNull.Value; } else { newRow["GroupID"] = m_GroupID; }
                if (m_IsFaxNumber_Is_Null) { newRow["IsFaxNumber"] = DBNull.Value; } else { newRow["IsFaxNumber"] = m_IsFaxNumber; }
                return newRow;
            }

            /// <summary>
            /// Default path used by GetBoundDataRow: a null flag in the entry clears the row's
            /// value.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetInternalNumbers.InternalNumbersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetInternalNumbers.InternalNumbersRow dataRow, bool SetNull)
            {
                try
                {
                    // Example: entry Number "100" against row Number "100" assigns nothing and the
                    // row keeps its state, provided TEnum.SameValue reports them equal; entry
                    // "200" assigns and the row becomes Modified.
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        // Clearing happens only when the row still holds a value, so a null
                        // already in the row causes no change.
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_Hide_Is_Null)
                    {
                        if (dataRow.IsNull("Hide") || !TEnum.SameValue(m_Hide, dataRow["Hide"])) { dataRow["Hide"] = m_Hide; }
                    }
                    else if (SetNull && !dataRow.IsNull("Hide"))
                    {
                        // Example: m_Hide_Is_Null true and row Hide false; with SetNull true Hide
                        // becomes DBNull, with SetNull false it stays false.
                        dataRow["Hide"] = DBNull.Value;
                    }
                    if (!m_UserID_Is_Null)
                    {
                        if (dataRow.IsNull("UserID") || !TEnum.SameValue(m_UserID, dataRow["UserID"])) { dataRow["UserID"] = m_UserID; }
                    }
                    else if (SetNull && !dataRow.IsNull("UserID"))
                    {
                        dataRow["UserID"] = DBNull.Value;
                    }
                    if (!m_GroupID_Is_Null)
                    {
                        if (dataRow.IsNull("GroupID") || !TEnum.SameValue(m_GroupID, dataRow["GroupID"])) { dataRow["GroupID"] = m_GroupID; }
                    }
                    else if (SetNull && !dataRow.IsNull("GroupID"))
                    {
                        dataRow["GroupID"] = DBNull.Value;
                    }
                    if (!m_IsFaxNumber_Is_Null)
                    {
                        if (dataRow.IsNull("IsFaxNumber") || !TEnum.SameValue(m_IsFaxNumber, dataRow["IsFaxNumber"])) { dataRow["IsFaxNumber"] = m_IsFaxNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("IsFaxNumber"))
                    {
                        dataRow["IsFaxNumber"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges reverts every pending change of the row since its last
                    // AcceptChanges, not only the columns set in this call, before the exception
                    // is rethrown.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetInternalNumbers.InternalNumbersRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetInternalNumbers.InternalNumbersRow GetBoundDataRow(bool applyChanges)
            {
                // The row comes only from DataRowStore, never from a dataset the caller passes in.
                DataSetInternalNumbers.InternalNumbersRow boundDataRow = (DataSetInternalNumbers.InternalNumbersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                // A row becomes Detached when it is removed from its table, or when an Added row
                // is deleted, so the entry no longer points at table data.
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TInternalNumberEntry is no longer valid.", false);
                }
                // Reading values of a Deleted row throws in ADO.NET, so such a row is returned
                // without ExecuteChanges.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetInternalNumbers GetBoundDataSet()
            {
                try
                {
                    // Any failure along this chain is replaced by SDBConcurrencyException, and the
                    // original exception is not kept.
                    return (DataSetInternalNumbers)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TInternalNumberEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetInternalNumbers.InternalNumbersRow AddToDataSet(ref DataSetInternalNumbers dataSet)
            {
                DataSetInternalNumbers.InternalNumbersRow newRow = CreateDataRow(dataSet.InternalNumbers);
                dataSet.InternalNumbers.Rows.Add(newRow);
                // Read only after Rows.Add, so the entry gets the key value the row holds once it
                // is in the table; m_DataRowId is left unchanged.
                m_InternalNumberID = (int)newRow["InternalNumberID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // On an Added row, Delete detaches it, so a second Delete of the same entry ends
                // in the Detached concurrency error; other rows are marked Deleted until changes
                // are accepted.
                DataSetInternalNumbers.InternalNumbersRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
