/*
 * Copies the FaxClientLocalConfig rows of a DataSetFaxServer into serializable entries and writes
 * them back. Each column travels as a value field plus an _Is_Null flag, because an int, bool or
 * string field cannot carry DBNull. When built for update, each entry registers its row in
 * DataRowStore.Instance and keeps the returned Guid. UpdateDataSet later resolves that Guid to the
 * same row and writes only changed columns through ExecuteChanges. It turns unbound entries into
 * new rows and deletes the rows of bound entries in the deleted list. A row removed from its table
 * in the meantime surfaces as SDBConcurrencyException.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.FaxClient
{
    /// <summary>
    /// Transfer list of the FaxClientLocalConfig rows of a DataSetFaxServer.
    /// </summary>
    [DataContract]
    public class TFaxClientLocalConfigEnum : TEnum
    {
        /// <summary>
        /// Entries to keep or add; the constructor fills this from objectList, and on the way back
        /// the deserializer fills it.
        /// </summary>
        [DataMember] public TFaxClientLocalConfigEntry[] FaxClientLocalConfigEntries;
        /// <summary>
        /// Entries whose rows are to be deleted. UpdateDataSet and Delete treat a null array as
        /// empty, because deserialization does not run the constructor that sets it.
        /// </summary>
        [DataMember] public TFaxClientLocalConfigEntry[] FaxClientLocalConfigDeletedEntries;

        public TFaxClientLocalConfigEnum() : base() { }

        public TFaxClientLocalConfigEnum(DataSetFaxServer dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the FaxClientLocalConfig table, in table order, and binds each one
        /// unless forUpdate is false.
        /// </summary>
        public TFaxClientLocalConfigEnum(DataSetFaxServer dataSet, bool forUpdate) : this(dataSet.FaxClientLocalConfig.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFaxClientLocalConfigEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFaxClientLocalConfigEnum(DataRow[] rows, bool forUpdate)
        {
            // Entries are appended to the inherited objectList and the array is built from it
            // afterwards, so the array holds whatever objectList contains, in insertion order.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TFaxClientLocalConfigEntry((DataSetFaxServer.FaxClientLocalConfigRow)row, forUpdate));
            }
            FaxClientLocalConfigEntries = objectList.Cast<TFaxClientLocalConfigEntry>().ToArray();
            // Starts as an empty array rather than null, so a caller can fill it before the enum
            // is sent back.
            FaxClientLocalConfigDeletedEntries = new TFaxClientLocalConfigEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFaxServer ds)
        {
            foreach (TFaxClientLocalConfigEntry entry in FaxClientLocalConfigEntries)
            {
                // An empty Guid marks an entry built without forUpdate or created on the client.
                // It has no row to find, so it becomes a new row in ds.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // The new row goes into the ds passed in and is not registered in
                    // DataRowStore, so the entry stays unbound; running UpdateDataSet twice on the
                    // same enum adds the row twice.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // Called for its side effect. It resolves the row through DataRowStore and
                    // throws SDBConcurrencyException if the row is detached. Unless the row is
                    // already deleted, it then applies the entry's values. The row may belong to a
                    // different dataset than ds.
                    entry.GetBoundDataRow();
                }
            }
            foreach (TFaxClientLocalConfigEntry entry in FaxClientLocalConfigDeletedEntries ?? new TFaxClientLocalConfigEntry[0])
            {
                // Unbound entries in the deleted list are skipped because there is no stored row
                // to delete.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // The entry's values are applied first and the row is then marked deleted; for
                    // a row still in Added state, ADO.NET removes it from the table instead.
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Deletes the rows of all entries in both lists; unlike UpdateDataSet, no entry is
        /// filtered by its row id here.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TFaxClientLocalConfigEntry entry in FaxClientLocalConfigEntries)
            {
                entry.Delete();
            }
            foreach (TFaxClientLocalConfigEntry entry in FaxClientLocalConfigDeletedEntries ?? new TFaxClientLocalConfigEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TFaxClientLocalConfigEntry
        {
            /// <summary>
            /// Guid key into DataRowStore.Instance for the row this entry came from, or Guid.Empty
            /// when the entry is not bound.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// UserID is read in Init and written in CreateDataRow, but ExecuteChanges never writes
            /// it, so an update cannot move a bound row to another user.
            /// </summary>
            [DataMember] public int m_UserID;
            /// <summary>
            /// Each value field has a matching _Is_Null flag. When the flag is true, the value
            /// field keeps its default (0, false or null) and is ignored on the way back.
            /// </summary>
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_FaxHeader;
            [DataMember] public bool m_FaxHeader_Is_Null;
            [DataMember] public string m_CoverPageFile;
            [DataMember] public bool m_CoverPageFile_Is_Null;
            [DataMember] public bool m_SendConfirmation;
            [DataMember] public bool m_SendConfirmation_Is_Null;
            [DataMember] public int m_ConfirmationMode;
            [DataMember] public bool m_ConfirmationMode_Is_Null;
            [DataMember] public bool m_NotifyByEmail;
            [DataMember] public bool m_NotifyByEmail_Is_Null;
            [DataMember] public string m_EmailAddress;
            [DataMember] public bool m_EmailAddress_Is_Null;
            [DataMember] public string m_PrinterName;
            [DataMember] public bool m_PrinterName_Is_Null;

            /// <summary>
            /// All flags start false, so an entry built this way and filled field by field treats
            /// every column as set, including columns left at 0, false or null.
            /// </summary>
            public TFaxClientLocalConfigEntry() : base() { }

            /// <summary>
            /// Defaults to forUpdate true, so the row is registered in DataRowStore.
            /// </summary>
            public TFaxClientLocalConfigEntry(DataSetFaxServer.FaxClientLocalConfigRow dataRow) : this(dataRow, true) { }

            public TFaxClientLocalConfigEntry(DataSetFaxServer.FaxClientLocalConfigRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetFaxServer.FaxClientLocalConfigRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFaxServer.FaxClientLocalConfigRow dataRow, bool forUpdate)
            {
                // Add registers the row and returns the Guid that GetBoundDataRow later passes to
                // DataRowStore.Instance; with forUpdate false nothing is registered.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                // IsNull is checked first because casting DBNull.Value to int throws. A row with
                // UserID 42 gives m_UserID 42 and flag false; a null UserID gives m_UserID 0 and
                // flag true.
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_FaxHeader_Is_Null = dataRow.IsNull("FaxHeader");
                if (!m_FaxHeader_Is_Null) { m_FaxHeader = (string)dataRow["FaxHeader"]; }
                m_CoverPageFile_Is_Null = dataRow.IsNull("CoverPageFile");
                if (!m_CoverPageFile_Is_Null) { m_CoverPageFile = (string)dataRow["CoverPageFile"]; }
                m_SendConfirmation_Is_Null = dataRow.IsNull("SendConfirmation");
                if (!m_SendConfirmation_Is_Null) { m_SendConfirmation = (bool)dataRow["SendConfirmation"]; }
                m_ConfirmationMode_Is_Null = dataRow.IsNull("ConfirmationMode");
                if (!m_ConfirmationMode_Is_Null) { m_ConfirmationMode = (int)dataRow["ConfirmationMode"]; }
                m_NotifyByEmail_Is_Null = dataRow.IsNull("NotifyByEmail");
                if (!m_NotifyByEmail_Is_Null) { m_NotifyByEmail = (bool)dataRow["NotifyByEmail"]; }
                m_EmailAddress_Is_Null = dataRow.IsNull("EmailAddress");
                if (!m_EmailAddress_Is_Null) { m_EmailAddress = (string)dataRow["EmailAddress"]; }
                m_PrinterName_Is_Null = dataRow.IsNull("PrinterName");
                if (!m_PrinterName_Is_Null) { m_PrinterName = (string)dataRow["PrinterName"]; }
            }

            /// <summary>Builds a new row of the table from the entry; it is not added to the table.</summary>
            public virtual DataSetFaxServer.FaxClientLocalConfigRow CreateDataRow(DataSetFaxServer.FaxClientLocalConfigDataTable dataTable)
            {
                // NewRow returns a row that has the table's schema and defaults but is not yet in
                // the table; every listed column is then overwritten, either with the value or
                // with DBNull.Value.
                DataSetFaxServer.FaxClientLocalConfigRow newRow = (DataSetFaxServer.FaxClientLocalConfigRow)dataTable.NewRow();
                // DBNull.Value is how a DataRow stores a database null; the flag, not the value
                // field, decides which of the two is written.
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_FaxHeader_Is_Null) { newRow["FaxHeader"] = DBNull.Value; } else { newRow["FaxHeader"] = m_FaxHeader; }
                if (m_CoverPageFile_Is_Null) { newRow["CoverPageFile"] = DBNull.Value; } else { newRow["CoverPageFile"] = m_CoverPageFile; }
                if (m_SendConfirmation_Is_Null) { newRow["SendConfirmation"] = DBNull.Value; } else { newRow["SendConfirmation"] = m_SendConfirmation; }
                if (m_ConfirmationMode_Is_Null) { newRow["ConfirmationMode"] = DBNull.Value; } else { newRow["ConfirmationMode"] = m_ConfirmationMode; }
                if (m_NotifyByEmail_Is_Null) { newRow["NotifyByEmail"] = DBNull.Value; } else { newRow["NotifyByEmail"] = m_NotifyByEmail; }
                if (m_EmailAddress_Is_Null) { newRow["EmailAddress"] = DBNull.Value; } else { newRow["EmailAddress"] = m_EmailAddress; }
                if (m_PrinterName_Is_Null) { newRow["PrinterName"] = DBNull.Value; } else { newRow["PrinterName"] = m_PrinterName; }
                return newRow;
            }

            /// <summary>
            /// Defaults to SetNull true, so a null in the entry clears the column.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxClientLocalConfigRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFaxServer.FaxClientLocalConfigRow dataRow, bool SetNull)
            {
                try
                {
                    // For each column, a non-null entry value is assigned when the row is null or
                    // holds a different value. A null entry value clears the column only when
                    // SetNull is true and the row has a value. Example: entry FaxHeader "A" leaves
                    // a row holding "A" untouched and changes a row holding "B" to "A"; a null
                    // entry turns "B" into DBNull.
                    if (!m_FaxHeader_Is_Null)
                    {
                        // IsNull is tested first and the || short-circuits, so TEnum.SameValue
                        // never receives DBNull for this column.
                        if (dataRow.IsNull("FaxHeader") || !TEnum.SameValue(m_FaxHeader, dataRow["FaxHeader"])) { dataRow["FaxHeader"] = m_FaxHeader; }
                    }
                    else if (SetNull && !dataRow.IsNull("FaxHeader"))
                    {
                        dataRow["FaxHeader"] = DBNull.Value;
                    }
                    if (!m_CoverPageFile_Is_Null)
                    {
                        if (dataRow.IsNull("CoverPageFile") || !TEnum.SameValue(m_CoverPageFile, dataRow["CoverPageFile"])) { dataRow["CoverPageFile"] = m_CoverPageFile; }
                    }
                    else if (SetNull && !dataRow.IsNull("CoverPageFile"))
                    {
                        dataRow["CoverPageFile"] = DBNull.Value;
                    }
                    if (!m_SendConfirmation_Is_Null)
                    {
                        if (dataRow.IsNull("SendConfirmation") || !TEnum.SameValue(m_SendConfirmation, dataRow["SendConfirmation"])) { dataRow["SendConfirmation"] = m_SendConfirmation; }
                    }
                    else if (SetNull && !dataRow.IsNull("SendConfirmation"))
                    {
                        dataRow["SendConfirmation"] = DBNull.Value;
                    }
                    if (!m_ConfirmationMode_Is_Null)
                    {
                        if (dataRow.IsNull("ConfirmationMode") || !TEnum.SameValue(m_ConfirmationMode, dataRow["ConfirmationMode"])) { dataRow["ConfirmationMode"] = m_ConfirmationMode; }
                    }
                    else if (SetNull && !dataRow.IsNull("ConfirmationMode"))
                    {
                        dataRow["ConfirmationMode"] = DBNull.Value;
                    }
                    if (!m_NotifyByEmail_Is_Null)
                    {
                        if (dataRow.IsNull("NotifyByEmail") || !TEnum.SameValue(m_NotifyByEmail, dataRow["NotifyByEmail"])) { dataRow["NotifyByEmail"] = m_NotifyByEmail; }
                    }
                    else if (SetNull && !dataRow.IsNull("NotifyByEmail"))
                    {
                        dataRow["NotifyByEmail"] = DBNull.Value;
                    }
                    if (!m_EmailAddress_Is_Null)
                    {
                        if (dataRow.IsNull("EmailAddress") || !TEnum.SameValue(m_EmailAddress, dataRow["EmailAddress"])) { dataRow["EmailAddress"] = m_EmailAddress; }
                    }
                    else if (SetNull && !dataRow.IsNull("EmailAddress"))
                    {
                        dataRow["EmailAddress"] = DBNull.Value;
                    }
                    if (!m_PrinterName_Is_Null)
                    {
                        if (dataRow.IsNull("PrinterName") || !TEnum.SameValue(m_PrinterName, dataRow["PrinterName"])) { dataRow["PrinterName"] = m_PrinterName; }
                    }
                    else if (SetNull && !dataRow.IsNull("PrinterName"))
                    {
                        dataRow["PrinterName"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges returns the row to its last accepted values. This undoes the
                    // assignments made in this call and also any earlier unaccepted edits of the
                    // same row.
                    dataRow.RejectChanges();
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }

            public virtual DataSetFaxServer.FaxClientLocalConfigRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFaxServer.FaxClientLocalConfigRow GetBoundDataRow(bool applyChanges)
            {
                // Looks up the registered row by m_DataRowId; the cast assumes the stored row came
                // from the FaxClientLocalConfig table.
                DataSetFaxServer.FaxClientLocalConfigRow boundDataRow = (DataSetFaxServer.FaxClientLocalConfigRow)DataRowStore.Instance[m_DataRowId].dataRow;
                // Detached means the row was removed from its table or never added, so the entry
                // no longer matches stored data.
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFaxClientLocalConfigEntry is no longer valid.", false);
                }
                // The columns of a row in Deleted state cannot be written, so changes are skipped
                // for such a row.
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
                    // Any failure in the lookup, or in following the row to its table and dataset,
                    // is reported as the same concurrency error.
                    return (DataSetFaxServer)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFaxClientLocalConfigEntry is no longer valid.", false);
                }
            }

            public virtual DataSetFaxServer.FaxClientLocalConfigRow AddToDataSet(ref DataSetFaxServer dataSet)
            {
                // The row is built by CreateDataRow and added to the table here, so its state
                // becomes Added.
                DataSetFaxServer.FaxClientLocalConfigRow newRow = CreateDataRow(dataSet.FaxClientLocalConfig);
                dataSet.FaxClientLocalConfig.Rows.Add(newRow);
                return newRow;
            }

            public virtual void Delete()
            {
                // Uses GetBoundDataRow with changes applied, so the entry's values are written to
                // the row before it is marked deleted; a detached row throws
                // SDBConcurrencyException.
                DataSetFaxServer.FaxClientLocalConfigRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
