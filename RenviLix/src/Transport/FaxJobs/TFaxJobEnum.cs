/*
 * Carries the rows of the FaxJobs table to a client and back, and writes the returned changes into
 * a DataSetFaxServer. The constructors build one TFaxJobEntry per row. By default each entry
 * registers its row in DataRowStore and keeps the returned Guid, which is how the row is found
 * again later. On the way back, UpdateDataSet sorts the entries: those with an empty Guid become
 * new rows through AddToDataSet and CreateDataRow, and bound ones are written into their rows
 * through GetBoundDataRow and ExecuteChanges. Bound entries in the deleted list are then removed
 * through Delete.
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
    /// Transfer list of the FaxJobs rows of a DataSetFaxServer.
    /// </summary>
    [DataContract]
    public class TFaxJobEnum : TEnum
    {
        /// <summary>
        /// UpdateDataSet and Delete iterate this array without a null guard, so it must be set
        /// before either is called.
        /// </summary>
        [DataMember] public TFaxJobEntry[] FaxJobsEntries;
        /// <summary>
        /// UpdateDataSet and Delete treat null as an empty list.
        /// </summary>
        [DataMember] public TFaxJobEntry[] FaxJobsDeletedEntries;

        public TFaxJobEnum() : base() { }

        /// <summary>
        /// Binding is the default here, unlike the outbox view list, so every row read this way is
        /// registered in DataRowStore.
        /// </summary>
        public TFaxJobEnum(DataSetFaxServer dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of FaxJobs in table order, deleted rows included; Init fails when it
        /// reads the values of a deleted row.
        /// </summary>
        public TFaxJobEnum(DataSetFaxServer dataSet, bool forUpdate) : this(dataSet.FaxJobs.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxJobEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFaxJobEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // A row of another table fails this cast with InvalidCastException; entries go
                // into the inherited objectList, which this constructor does not clear.
                objectList.Add(new TFaxJobEntry((DataSetFaxServer.FaxJobsRow)row, forUpdate));
            }
            FaxJobsEntries = objectList.Cast<TFaxJobEntry>().ToArray();
            // An empty array rather than null, so a client that sends the list back untouched
            // deletes nothing.
            FaxJobsDeletedEntries = new TFaxJobEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFaxServer ds)
        {
            foreach (TFaxJobEntry entry in FaxJobsEntries)
            {
                // Example: an entry built with forUpdate false, or created by the client, has
                // Guid.Empty and becomes a new row; an entry built with forUpdate true carries its
                // store id and updates that row.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // AddToDataSet does not register the new row, so the entry stays unbound;
                    // calling UpdateDataSet again on the same list adds the row a second time.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // Called only for its side effect. It applies the entry with SetNull true, so
                    // a null flag clears the column, and the returned row is dropped. A detached
                    // row throws SDBConcurrencyException and stops the loop, leaving the rows
                    // handled before it already changed.
                    entry.GetBoundDataRow();
                }
            }
            // Deletes run only after all adds and updates; entries without a row id have no row to
            // delete and are skipped.
            foreach (TFaxJobEntry entry in FaxJobsDeletedEntries ?? new TFaxJobEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Deletes the rows of both lists without checking their ids. Each entry's Delete first
        /// writes the entry into its row and only then marks the row deleted.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TFaxJobEntry entry in FaxJobsEntries)
            {
                entry.Delete();
            }
            foreach (TFaxJobEntry entry in FaxJobsDeletedEntries ?? new TFaxJobEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// One FaxJobs row as transfer fields. m_DataRowId links the entry to its row through
        /// DataRowStore, or is Guid.Empty for a row to be added. Every column has a value field and
        /// an _Is_Null flag, and a value field whose flag is true is not reset and must not be
        /// read.
        /// </summary>
        [DataContract]
        public class TFaxJobEntry
        {
            /// <summary>
            /// Any value other than Guid.Empty must be an id returned by DataRowStore.Instance.Add,
            /// because GetBoundDataRow and GetBoundDataSet look the row up by it.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_JobID;
            [DataMember] public bool m_JobID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_Direction;
            [DataMember] public bool m_Direction_Is_Null;
            [DataMember] public int m_Priority;
            [DataMember] public bool m_Priority_Is_Null;
            [DataMember] public int m_Status;
            [DataMember] public bool m_Status_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public string m_Subject;
            [DataMember] public bool m_Subject_Is_Null;
            [DataMember] public int m_Pages;
            [DataMember] public bool m_Pages_Is_Null;
            [DataMember] public string m_PrinterGateway;
            [DataMember] public bool m_PrinterGateway_Is_Null;
            [DataMember] public DateTime m_CreationTime;
            [DataMember] public bool m_CreationTime_Is_Null;
            [DataMember] public DateTime m_LastModification;
            [DataMember] public bool m_LastModification_Is_Null;

            public TFaxJobEntry() : base() { }

            /// <summary>
            /// Binds by default, like the list constructors.
            /// </summary>
            public TFaxJobEntry(DataSetFaxServer.FaxJobsRow dataRow) : this(dataRow, true) { }

            public TFaxJobEntry(DataSetFaxServer.FaxJobsRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            /// <summary>
            /// This overload always binds; call the two-argument overload to get an unbound copy.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxJobsRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxJobsRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Every column is read the same way: IsNull sets the flag, and only a non-null
                // value is unboxed. Unboxing needs the column's exact type, so an int cast on a
                // column that does not hold Int32 throws InvalidCastException.
                m_JobID_Is_Null = dataRow.IsNull("JobID");
                if (!m_JobID_Is_Null) { m_JobID = (int)dataRow["JobID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Direction_Is_Null = dataRow.IsNull("Direction");
                if (!m_Direction_Is_Null) { m_Direction = (int)dataRow["Direction"]; }
                m_Priority_Is_Null = dataRow.IsNull("Priority");
                if (!m_Priority_Is_Null) { m_Priority = (int)dataRow["Priority"]; }
                m_Status_Is_Null = dataRow.IsNull("Status");
                if (!m_Status_Is_Null) { m_Status = (int)dataRow["Status"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Subject_Is_Null = dataRow.IsNull("Subject");
                if (!m_Subject_Is_Null) { m_Subject = (string)dataRow["Subject"]; }
                m_Pages_Is_Null = dataRow.IsNull("Pages");
                if (!m_Pages_Is_Null) { m_Pages = (int)dataRow["Pages"]; }
                m_PrinterGateway_Is_Null = dataRow.IsNull("PrinterGateway");
                if (!m_PrinterGateway_Is_Null) { m_PrinterGateway = (string)dataRow["PrinterGateway"]; }
                m_CreationTime_Is_Null = dataRow.IsNull("CreationTime");
                if (!m_CreationTime_Is_Null) { m_CreationTime = (DateTime)dataRow["CreationTime"]; }
                m_LastModification_Is_Null = dataRow.IsNull("LastModification");
                if (!m_LastModification_Is_Null) { m_LastModification = (DateTime)dataRow["LastModification"]; }
            }

            /// <summary>The new row gets no JobID here: the table assigns it when the row is added.</summary>
            public virtual DataSetFaxServer.FaxJobsRow CreateDataRow(DataSetFaxServer.FaxJobsDataTable dataTable)
            {
                // NewRow returns a detached row carrying the table's defaults. Every column other
                // than the key is then set from the entry, and a true flag writes DBNull whatever
                // the value field holds. Example: m_Pages_Is_Null true writes DBNull even if
                // m_Pages is 5.
                DataSetFaxServer.FaxJobsRow newRow = (DataSetFaxServer.FaxJobsRow)dataTable.NewRow();
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_Direction_Is_Null) { newRow["Direction"] = DBNull.Value; } else { newRow["Direction"] = m_Direction; }
                if (m_Priority_Is_Null) { newRow["Priority"] = DBNull.Value; } else { newRow["Priority"] = m_Priority; }
                if (m_Status_Is_Null) { newRow["Status"] = DBNull.Value; } else { newRow["Status"] = m_Status; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_Subject_Is_Null) { newRow["Subject"] = DBNull.Value; } else { newRow["Subject"] = m_Subject; }
                if (m_Pages_Is_Null) { newRow["Pages"] = DBNull.Value; } else { newRow["Pages"] = m_Pages; }
                if (m_PrinterGateway_Is_Null) { newRow["PrinterGateway"] = DBNull.Value; } else { newRow["PrinterGateway"] = m_PrinterGateway; }
                if (m_CreationTime_Is_Null) { newRow["CreationTime"] = DBNull.Value; } else { newRow["CreationTime"] = m_CreationTime; }
                if (m_LastModification_Is_Null) { newRow["LastModification"] = DBNull.Value; } else { newRow["LastModification"] = m_LastModification; }
                return newRow;
            }

            /// <summary>
            /// The overload GetBoundDataRow uses; nulls in the entry are written to the row as
            /// DBNull.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJobsRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxJobsRow dataRow, bool SetNull)
            {
                try
                {
                    // The same pattern applies to every column. A non-null entry value is written
                    // when the row is null or SameValue reports a difference, and IsNull is tested
                    // first so SameValue never sees DBNull. A null entry writes DBNull only when
                    // SetNull is true and the row is not already null.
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
                    if (!m_Priority_Is_Null)
                    {
                        if (dataRow.IsNull("Priority") || !TEnum.SameValue(m_Priority, dataRow["Priority"])) { dataRow["Priority"] = m_Priority; }
                    }
                    else if (SetNull && !dataRow.IsNull("Priority"))
                    {
                        dataRow["Priority"] = DBNull.Value;
                    }
                    // Example: the row has Status 2 and the entry's Status is null. With SetNull
                    // true, Status becomes DBNull; with SetNull false, it stays 2. If the row's
                    // Status is DBNull and the entry holds 5, the code writes 5 without comparing.
                    if (!m_Status_Is_Null)
                    {
                        if (dataRow.IsNull("Status") || !TEnum.SameValue(m_Status, dataRow["Status"])) { dataRow["Status"] = m_Status; }
                    }
                    else if (SetNull && !dataRow.IsNull("Status"))
                    {
                        dataRow["Status"] = DBNull.Value;
                    }
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_Subject_Is_Null)
                    {
                        if (dataRow.IsNull("Subject") || !TEnum.SameValue(m_Subject, dataRow["Subject"])) { dataRow["Subject"] = m_Subject; }
                    }
                    else if (SetNull && !dataRow.IsNull("Subject"))
                    {
                        dataRow["Subject"] = DBNull.Value;
                    }
                    if (!m_Pages_Is_Null)
                    {
                        if (dataRow.IsNull("Pages") || !TEnum.SameValue(m_Pages, dataRow["Pages"])) { dataRow["Pages"] = m_Pages; }
                    }
                    else if (SetNull && !dataRow.IsNull("Pages"))
                    {
                        dataRow["Pages"] = DBNull.Value;
                    }
                    if (!m_PrinterGateway_Is_Null)
                    {
                        if (dataRow.IsNull("PrinterGateway") || !TEnum.SameValue(m_PrinterGateway, dataRow["PrinterGateway"])) { dataRow["PrinterGateway"] = m_PrinterGateway; }
                    }
                    else if (SetNull && !dataRow.IsNull("PrinterGateway"))
                    {
                        dataRow["PrinterGateway"] = DBNull.Value;
                    }
                    if (!m_CreationTime_Is_Null)
                    {
                        if (dataRow.IsNull("CreationTime") || !TEnum.SameValue(m_CreationTime, dataRow["CreationTime"])) { dataRow["CreationTime"] = m_CreationTime; }
                    }
                    else if (SetNull && !dataRow.IsNull("CreationTime"))
                    {
                        dataRow["CreationTime"] = DBNull.Value;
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
                    // RejectChanges undoes every change since the row was last accepted, not only
                    // this call's, and removes a row still in the Added state from its table; the
                    // exception then goes on to the caller.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetFaxServer.FaxJobsRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFaxServer.FaxJobsRow GetBoundDataRow(bool applyChanges)
            {
                // The store returns the row registered under m_DataRowId, and that row's RowState
                // decides what happens next.
                DataSetFaxServer.FaxJobsRow boundDataRow = (DataSetFaxServer.FaxJobsRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFaxJobEntry is no longer valid.", false);
                }
                // With applyChanges false, the row is only looked up, so a caller can read it
                // without writing the entry into it.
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
                    // Goes from the bound row to its table and then to that table's DataSet. Any
                    // failure along the way, from the lookup to the cast, becomes the same
                    // concurrency error as a detached row.
                    return (DataSetFaxServer)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFaxJobEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetFaxServer.FaxJobsRow AddToDataSet(ref DataSetFaxServer dataSet)
            {
                // The row gets all its values while still detached. If Rows.Add throws on a table
                // constraint, the entry is left unchanged.
                DataSetFaxServer.FaxJobsRow newRow = CreateDataRow(dataSet.FaxJobs);
                dataSet.FaxJobs.Rows.Add(newRow);
                // The key is read only after the add, and the unboxing needs a non-null Int32
                // value in JobID.
                m_JobID = (int)newRow["JobID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // GetBoundDataRow applies the entry first, so the row is changed before it is
                // marked deleted, and a detached row throws before anything is deleted. A row
                // still in the Added state is removed from its table by Delete instead of being
                // marked.
                DataSetFaxServer.FaxJobsRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
