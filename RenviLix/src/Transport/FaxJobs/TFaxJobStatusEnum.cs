/*
 * Carries the rows of the FaxJobStatus table of a DataSetFaxServer to a client and back, and
 * writes the returned changes into the data set. The constructors build one TFaxJobStatusEntry per
 * row, by default registering each row in DataRowStore and keeping its Guid. UpdateDataSet then
 * adds unbound entries as new rows, writes bound entries into their rows through GetBoundDataRow
 * and ExecuteChanges, and finally deletes the bound entries of the deleted list. JobID is taken
 * from the entry when a row is added, and ExecuteChanges never changes it.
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
    /// Transfer list of the FaxJobStatus rows of a DataSetFaxServer.
    /// </summary>
    [DataContract]
    public class TFaxJobStatusEnum : TEnum
    {
        /// <summary>
        /// UpdateDataSet and Delete iterate this array without a null guard, so it must be set
        /// before either is called.
        /// </summary>
        [DataMember] public TFaxJobStatusEntry[] FaxJobStatusEntries;
        /// <summary>
        /// UpdateDataSet and Delete treat null as an empty list.
        /// </summary>
        [DataMember] public TFaxJobStatusEntry[] FaxJobStatusDeletedEntries;

        public TFaxJobStatusEnum() : base() { }

        public TFaxJobStatusEnum(DataSetFaxServer dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of FaxJobStatus in table order, deleted ones included; Init fails when
        /// it reads a deleted row.
        /// </summary>
        public TFaxJobStatusEnum(DataSetFaxServer dataSet, bool forUpdate) : this(dataSet.FaxJobStatus.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxJobStatusEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFaxJobStatusEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // A row of another table fails this cast with InvalidCastException; the inherited
                // objectList is not cleared first.
                objectList.Add(new TFaxJobStatusEntry((DataSetFaxServer.FaxJobStatusRow)row, forUpdate));
            }
            FaxJobStatusEntries = objectList.Cast<TFaxJobStatusEntry>().ToArray();
            // Starts empty, so returning the list untouched deletes nothing.
            FaxJobStatusDeletedEntries = new TFaxJobStatusEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFaxServer ds)
        {
            foreach (TFaxJobStatusEntry entry in FaxJobStatusEntries)
            {
                // Guid.Empty marks an entry built unbound or created by the client, and such an
                // entry becomes a new row. AddToDataSet leaves the id empty, so repeating
                // UpdateDataSet adds the row again.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // Called only for its side effect, with SetNull true. A detached row throws
                    // SDBConcurrencyException and stops the loop, leaving the rows handled before
                    // it already changed.
                    entry.GetBoundDataRow();
                }
            }
            // Runs after every add and update; deleted entries without a row id are skipped.
            foreach (TFaxJobStatusEntry entry in FaxJobStatusDeletedEntries ?? new TFaxJobStatusEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Deletes the rows of both lists without checking their ids; each Delete first writes the
        /// entry into its row.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TFaxJobStatusEntry entry in FaxJobStatusEntries)
            {
                entry.Delete();
            }
            foreach (TFaxJobStatusEntry entry in FaxJobStatusDeletedEntries ?? new TFaxJobStatusEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// One FaxJobStatus row. m_DataRowId is the row's DataRowStore id, or Guid.Empty for a row
        /// to be added. Every column has a value field and a null flag, and a value field whose
        /// flag is true is stale or default and must not be read.
        /// </summary>
        [DataContract]
        public class TFaxJobStatusEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_JobID;
            [DataMember] public bool m_JobID_Is_Null;
            [DataMember] public int m_Status;
            [DataMember] public bool m_Status_Is_Null;
            [DataMember] public string m_StatusText;
            [DataMember] public bool m_StatusText_Is_Null;
            [DataMember] public int m_Pages;
            [DataMember] public bool m_Pages_Is_Null;
            [DataMember] public DateTime m_LastModification;
            [DataMember] public bool m_LastModification_Is_Null;

            public TFaxJobStatusEntry() : base() { }

            public TFaxJobStatusEntry(DataSetFaxServer.FaxJobStatusRow dataRow) : this(dataRow, true) { }

            public TFaxJobStatusEntry(DataSetFaxServer.FaxJobStatusRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetFaxServer.FaxJobStatusRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxJobStatusRow dataRow, bool forUpdate)
            {
                // An unbound entry keeps Guid.Empty and can only be added as a new row.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Every column is read alike: IsNull sets the flag, and only a non-null value is
                // unboxed, which needs the column's exact type.
                m_JobID_Is_Null = dataRow.IsNull("JobID");
                if (!m_JobID_Is_Null) { m_JobID = (int)dataRow["JobID"]; }
                m_Status_Is_Null = dataRow.IsNull("Status");
                if (!m_Status_Is_Null) { m_Status = (int)dataRow["Status"]; }
                m_StatusText_Is_Null = dataRow.IsNull("StatusText");
                if (!m_StatusText_Is_Null) { m_StatusText = (string)dataRow["StatusText"]; }
                m_Pages_Is_Null = dataRow.IsNull("Pages");
                if (!m_Pages_Is_Null) { m_Pages = (int)dataRow["Pages"]; }
                m_LastModification_Is_Null = dataRow.IsNull("LastModification");
                if (!m_LastModification_Is_Null) { m_LastModification = (DateTime)dataRow["LastModification"]; }
            }

            /// <summary>Builds a new row of the table from the entry; it is not added to the table.</summary>
            public virtual DataSetFaxServer.FaxJobStatusRow CreateDataRow(DataSetFaxServer.FaxJobStatusDataTable dataTable)
            {
                DataSetFaxServer.FaxJobStatusRow newRow = (DataSetFaxServer.FaxJobStatusRow)dataTable.NewRow();
                // Unlike in FaxJobs rows, JobID is written from the entry, and it is DBNull when
                // its flag is true. Every column is set, each from its flag and value.
                if (m_JobID_Is_Null) { newRow["JobID"] = DBNull.Value; } else { newRow["JobID"] = m_JobID; }
                if (m_Status_Is_Null) { newRow["Status"] = DBNull.Value; } else { newRow["Status"] = m_Status; }
                if (m_StatusText_Is_Null) { newRow["StatusText"] = DBNull.Value; } else { newRow["StatusText"] = m_StatusText; }
                if (m_Pages_Is_Null) { newRow["Pages"] = DBNull.Value; } else { newRow["Pages"] = m_Pages; }
                if (m_LastModification_Is_Null) { newRow["LastModification"] = DBNull.Value; } else { newRow["LastModification"] = m_LastModification; }
                return newRow;
            }

            /// <summary>
            /// The overload GetBoundDataRow uses; nulls in the entry are written to the row as
            /// DBNull.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJobStatusRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJobStatusRow dataRow, bool SetNull)
            {
                try
                {
                    // For each column, a non-null value is written when the row is null or
                    // SameValue reports a difference. A null entry writes DBNull only with SetNull
                    // true. Example: the row has Pages 4, the entry's flag is null and SetNull is
                    // true, so Pages is cleared; with SetNull false, Pages stays 4.
                    if (!m_Status_Is_Null)
                    {
                        if (dataRow.IsNull("Status") || !TEnum.SameValue(m_Status, dataRow["Status"])) { dataRow["Status"] = m_Status; }
                    }
                    else if (SetNull && !dataRow.IsNull("Status"))
                    {
                        dataRow["Status"] = DBNull.Value;
                    }
                    if (!m_StatusText_Is_Null)
                    {
                        if (dataRow.IsNull("StatusText") || !TEnum.SameValue(m_StatusText, dataRow["StatusText"])) { dataRow["StatusText"] = m_StatusText; }
                    }
                    else if (SetNull && !dataRow.IsNull("StatusText"))
                    {
                        dataRow["StatusText"] = DBNull.Value;
                    }
                    if (!m_Pages_Is_Null)
                    {
                        if (dataRow.IsNull("Pages") || !TEnum.SameValue(m_Pages, dataRow["Pages"])) { dataRow["Pages"] = m_Pages; }
                    }
                    else if (SetNull && !dataRow.IsNull("Pages"))
                    {
                        dataRow["Pages"] = DBNull.Value;
                    }
                    if (!m_LastModification_Is_Null)
                    {
                        if (dataRow.IsNull("LastModification") || !TEnum.SameValue(m_LastModification, dataRow["LastModification"])) { dataRow["LastModification"] = m_LastModification; }
                    }
                    else if (SetNull && !dataRow.IsNull("LastModification"))
                    {
                        dataRow["LastModification"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges undoes every change since the row was last accepted, not just
                    // this call's, and removes a row still in the Added state from its table; the
                    // exception is then rethrown.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetFaxServer.FaxJobStatusRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFaxServer.FaxJobStatusRow GetBoundDataRow(bool applyChanges)
            {
                // The store returns the row registered under m_DataRowId, and that row's RowState
                // decides what happens next.
                DataSetFaxServer.FaxJobStatusRow boundDataRow = (DataSetFaxServer.FaxJobStatusRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFaxJobStatusEntry is no longer valid.", false);
                }
                // A deleted row is returned untouched; with applyChanges false, the row is only
                // looked up.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetFaxServer GetBoundDataSet()
            {
                try
                {
                    // Any failure on the way from the store through the row's table to the DataSet
                    // cast becomes the same concurrency error as a detached row.
                    return (DataSetFaxServer)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFaxJobStatusEntry is no longer valid.", false);
                }
            }

            public virtual DataSetFaxServer.FaxJobStatusRow AddToDataSet(ref DataSetFaxServer dataSet)
            {
                // The row gets its values before Rows.Add, which may throw on a table constraint.
                // The entry stays unbound either way.
                DataSetFaxServer.FaxJobStatusRow newRow = CreateDataRow(dataSet.FaxJobStatus);
                dataSet.FaxJobStatus.Rows.Add(newRow);
                return newRow;
            }

            public virtual void Delete()
            {
                // GetBoundDataRow applies the entry first, so the row is changed before it is
                // deleted, and a detached row throws before any deletion. A row still in the Added
                // state is removed from its table instead of being marked.
                DataSetFaxServer.FaxJobStatusRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
