/*
 * Packs the rows of a port bundle's PortParameters table into a serializable list of entries and
 * later writes that list back into a DataSetPortBundle. Each TPortParameterEntry copies one row's
 * columns into a value field and an _Is_Null flag. When built for update, an entry also keeps a
 * DataRowStore id that links it to its source row. UpdateDataSet adds entries without a link as
 * new rows, applies changed values to linked rows, and deletes rows for linked entries in the
 * deleted list. Call SetForeignKey before UpdateDataSet, because values reach the rows only during
 * that pass.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PortBundle
{
    /// <summary>
    /// Transfer list of the PortParameters rows of a DataSetPortBundle.
    /// </summary>
    [DataContract]
    public class TPortParameterEnum : TEnum
    {
        /// <summary>
        /// Both the entries still wanted and the new ones travel in this array; which of the two an
        /// entry is depends only on whether its m_DataRowId is Guid.Empty.
        /// </summary>
        [DataMember] public TPortParameterEntry[] PortParametersEntries;
        /// <summary>
        /// Entries the caller wants removed; only entries still bound to a row have any effect in
        /// UpdateDataSet.
        /// </summary>
        [DataMember] public TPortParameterEntry[] PortParametersDeletedEntries;

        public TPortParameterEnum() : base() { }

        public TPortParameterEnum(DataSetPortBundle dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Every row of the table is taken in its current state, so the table must hold no Deleted
        /// rows, since reading a deleted row's current values throws in Init.
        /// </summary>
        public TPortParameterEnum(DataSetPortBundle dataSet, bool forUpdate) : this(dataSet.PortParameters.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortParameterEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TPortParameterEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Each row must be a PortParametersRow, otherwise the cast throws before any entry
                // is built.
                objectList.Add(new TPortParameterEntry((DataSetPortBundle.PortParametersRow)row, forUpdate));
            }
            PortParametersEntries = objectList.Cast<TPortParameterEntry>().ToArray();
            // An empty array rather than null, so a list that is sent and returned untouched
            // deletes nothing.
            PortParametersDeletedEntries = new TPortParameterEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetPortBundle ds)
        {
            // Adding runs before deleting, so a row is added even if the same entry object is also
            // in the deleted list.
            foreach (TPortParameterEntry entry in PortParametersEntries)
            {
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is not needed; the call is made because
                    // GetBoundDataRow(true) writes the entry's values into its row through
                    // ExecuteChanges with SetNull true, so nulls in the entry clear the row's
                    // columns.
                    entry.GetBoundDataRow();
                }
            }
            // A null deleted list is treated as empty.
            foreach (TPortParameterEntry entry in PortParametersDeletedEntries ?? new TPortParameterEntry[0])
            {
                // Unbound entries never had a row, so there is nothing to delete for them.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Removes the rows of both lists; each entry's values are first written into its row by
        /// GetBoundDataRow and the row is then deleted, and a Detached row stops the loop with a
        /// concurrency exception.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TPortParameterEntry entry in PortParametersEntries)
            {
                entry.Delete();
            }
            foreach (TPortParameterEntry entry in PortParametersDeletedEntries ?? new TPortParameterEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// Only current entries get the key; entries in the deleted list keep their old PortID.
        /// </summary>
        public virtual void SetForeignKey(int valuePortID)
        {
            foreach (TPortParameterEntry entry in PortParametersEntries)
            {
                entry.SetForeignKey(valuePortID);
            }
        }

        /// <summary>
        /// One PortParameters row as plain fields. Each column has a value field and an _Is_Null
        /// flag; when the flag is true the value field holds only its type's default and is never
        /// written to a row.
        /// </summary>
        [DataContract]
        public class TPortParameterEntry
        {
            /// <summary>
            /// Guid.Empty marks an entry not bound to any row; otherwise this is the key of the row
            /// in DataRowStore.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Copied from the row in Init and set by AddToDataSet, but never written into a row by
            /// CreateDataRow or ExecuteChanges.
            /// </summary>
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public short m_ValueType;
            [DataMember] public bool m_ValueType_Is_Null;
            [DataMember] public string m_ValueString;
            [DataMember] public bool m_ValueString_Is_Null;
            [DataMember] public string m_ValueText;
            [DataMember] public bool m_ValueText_Is_Null;
            [DataMember] public int m_ValueInt;
            [DataMember] public bool m_ValueInt_Is_Null;
            [DataMember] public decimal m_ValueDecimal;
            [DataMember] public bool m_ValueDecimal_Is_Null;
            [DataMember] public Guid m_ValueGuid;
            [DataMember] public bool m_ValueGuid_Is_Null;
            [DataMember] public byte[] m_ValueBinary;
            [DataMember] public bool m_ValueBinary_Is_Null;
            [DataMember] public bool m_ValueBit;
            [DataMember] public bool m_ValueBit_Is_Null;

            public TPortParameterEntry() : base() { }

            public TPortParameterEntry(DataSetPortBundle.PortParametersRow dataRow) : this(dataRow, true) { }

            public TPortParameterEntry(DataSetPortBundle.PortParametersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetPortBundle.PortParametersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetPortBundle.PortParametersRow dataRow, bool forUpdate)
            {
                // Init reads every column through a direct cast, so a column whose type does not
                // match its field, for example an int column read as short, throws
                // InvalidCastException.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_ValueType_Is_Null = dataRow.IsNull("ValueType");
                if (!m_ValueType_Is_Null) { m_ValueType = (short)dataRow["ValueType"]; }
                m_ValueString_Is_Null = dataRow.IsNull("ValueString");
                if (!m_ValueString_Is_Null) { m_ValueString = (string)dataRow["ValueString"]; }
                m_ValueText_Is_Null = dataRow.IsNull("ValueText");
                if (!m_ValueText_Is_Null) { m_ValueText = (string)dataRow["ValueText"]; }
                m_ValueInt_Is_Null = dataRow.IsNull("ValueInt");
                if (!m_ValueInt_Is_Null) { m_ValueInt = (int)dataRow["ValueInt"]; }
                m_ValueDecimal_Is_Null = dataRow.IsNull("ValueDecimal");
                if (!m_ValueDecimal_Is_Null) { m_ValueDecimal = (decimal)dataRow["ValueDecimal"]; }
                m_ValueGuid_Is_Null = dataRow.IsNull("ValueGuid");
                if (!m_ValueGuid_Is_Null) { m_ValueGuid = (Guid)dataRow["ValueGuid"]; }
                m_ValueBinary_Is_Null = dataRow.IsNull("ValueBinary");
                if (!m_ValueBinary_Is_Null) { m_ValueBinary = (byte[])dataRow["ValueBinary"]; }
                m_ValueBit_Is_Null = dataRow.IsNull("ValueBit");
                if (!m_ValueBit_Is_Null) { m_ValueBit = (bool)dataRow["ValueBit"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetPortBundle.PortParametersRow CreateDataRow(DataSetPortBundle.PortParametersDataTable dataTable)
            {
                // NewRow gives a row that is not yet in the table, so the values can be filled in
                // before Rows.Add checks constraints.
                DataSetPortBundle.PortParametersRow newRow = (DataSetPortBundle.PortParametersRow)dataTable.NewRow();
                // DBNull.Value is written explicitly, so a null in the entry overrides any default
                // value the column has.
                if (m_PortID_Is_Null) { newRow["PortID"] = DBNull.Value; } else { newRow["PortID"] = m_PortID; }
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_ValueType_Is_Null) { newRow["ValueType"] = DBNull.Value; } else { newRow["ValueType"] = m_ValueType; }
                if (m_ValueString_Is_Null) { newRow["ValueString"] = DBNull.Value; } else { newRow["ValueString"] = m_ValueString; }
                if (m_ValueText_Is_Null) { newRow["ValueText"] = DBNull.Value; } else { newRow["ValueText"] = m_ValueText; }
                if (m_ValueInt_Is_Null) { newRow["ValueInt"] = DBNull.Value; } else { newRow["ValueInt"] = m_ValueInt; }
                if (m_ValueDecimal_Is_Null) { newRow["ValueDecimal"] = DBNull.Value; } else { newRow["ValueDecimal"] = m_ValueDecimal; }
                if (m_ValueGuid_Is_Null) { newRow["ValueGuid"] = DBNull.Value; } else { newRow["ValueGuid"] = m_ValueGuid; }
                if (m_ValueBinary_Is_Null) { newRow["ValueBinary"] = DBNull.Value; } else { newRow["ValueBinary"] = m_ValueBinary; }
                if (m_ValueBit_Is_Null) { newRow["ValueBit"] = DBNull.Value; } else { newRow["ValueBit"] = m_ValueBit; }
                return newRow;
            }

            /// <summary>
            /// Uses SetNull true, so a null in the entry clears the column in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortParametersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortParametersRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_PortID_Is_Null)
                    {
                        // The IsNull check comes first because SameValue is never asked to compare
                        // with DBNull; for example, m_PortID 5 against a row value of 5 assigns
                        // nothing, and 5 against 7 assigns 5.
                        if (dataRow.IsNull("PortID") || !TEnum.SameValue(m_PortID, dataRow["PortID"])) { dataRow["PortID"] = m_PortID; }
                    }
                    else if (SetNull && !dataRow.IsNull("PortID"))
                    {
                        dataRow["PortID"] = DBNull.Value;
                    }
                    if (!m_Name_Is_Null)
                    {
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_ValueType_Is_Null)
                    {
                        if (dataRow.IsNull("ValueType") || !TEnum.SameValue(m_ValueType, dataRow["ValueType"])) { dataRow["ValueType"] = m_ValueType; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueType"))
                    {
                        dataRow["ValueType"] = DBNull.Value;
                    }
                    if (!m_ValueString_Is_Null)
                    {
                        if (dataRow.IsNull("ValueString") || !TEnum.SameValue(m_ValueString, dataRow["ValueString"])) { dataRow["ValueString"] = m_ValueString; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueString"))
                    {
                        dataRow["ValueString"] = DBNull.Value;
                    }
                    if (!m_ValueText_Is_Null)
                    {
                        if (dataRow.IsNull("ValueText") || !TEnum.SameValue(m_ValueText, dataRow["ValueText"])) { dataRow["ValueText"] = m_ValueText; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueText"))
                    {
                        dataRow["ValueText"] = DBNull.Value;
                    }
                    if (!m_ValueInt_Is_Null)
                    {
                        if (dataRow.IsNull("ValueInt") || !TEnum.SameValue(m_ValueInt, dataRow["ValueInt"])) { dataRow["ValueInt"] = m_ValueInt; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueInt"))
                    {
                        dataRow["ValueInt"] = DBNull.Value;
                    }
                    if (!m_ValueDecimal_Is_Null)
                    {
                        if (dataRow.IsNull("ValueDecimal") || !TEnum.SameValue(m_ValueDecimal, dataRow["ValueDecimal"])) { dataRow["ValueDecimal"] = m_ValueDecimal; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueDecimal"))
                    {
                        dataRow["ValueDecimal"] = DBNull.Value;
                    }
                    if (!m_ValueGuid_Is_Null)
                    {
                        if (dataRow.IsNull("ValueGuid") || !TEnum.SameValue(m_ValueGuid, dataRow["ValueGuid"])) { dataRow["ValueGuid"] = m_ValueGuid; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueGuid"))
                    {
                        dataRow["ValueGuid"] = DBNull.Value;
                    }
                    if (!m_ValueBinary_Is_Null)
                    {
                        // A byte array is passed to TEnum.SameValue like the other values, so
                        // whether two equal arrays count as the same depends on that method.
                        if (dataRow.IsNull("ValueBinary") || !TEnum.SameValue(m_ValueBinary, dataRow["ValueBinary"])) { dataRow["ValueBinary"] = m_ValueBinary; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueBinary"))
                    {
                        dataRow["ValueBinary"] = DBNull.Value;
                    }
                    if (!m_ValueBit_Is_Null)
                    {
                        if (dataRow.IsNull("ValueBit") || !TEnum.SameValue(m_ValueBit, dataRow["ValueBit"])) { dataRow["ValueBit"] = m_ValueBit; }
                    }
                    else if (SetNull && !dataRow.IsNull("ValueBit"))
                    {
                        dataRow["ValueBit"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges returns the row to its values as of its last AcceptChanges,
                    // which undoes the columns already set in this call and also any earlier
                    // unaccepted edits to the row; the exception is then rethrown unchanged.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetPortBundle.PortParametersRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetPortBundle.PortParametersRow GetBoundDataRow(bool applyChanges)
            {
                // DataRowStore holds the row that was registered in Init with forUpdate, so this
                // works only for bound entries.
                DataSetPortBundle.PortParametersRow boundDataRow = (DataSetPortBundle.PortParametersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TPortParameterEntry is no longer valid.", false);
                }
                // With applyChanges false, the row is returned without the entry's values written
                // into it.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            /// <summary>
            /// Gives the DataSetPortBundle that owns the bound row, found through the row's table.
            /// </summary>
            public virtual DataSetPortBundle GetBoundDataSet()
            {
                try
                {
                    // Any failure along this chain is reported as the same concurrency exception,
                    // and the original exception is not passed on.
                    return (DataSetPortBundle)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TPortParameterEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetPortBundle.PortParametersRow AddToDataSet(ref DataSetPortBundle dataSet)
            {
                // CreateDataRow sets no EntryID, so the key comes only from the table during
                // Rows.Add.
                DataSetPortBundle.PortParametersRow newRow = CreateDataRow(dataSet.PortParameters);
                // Rows.Add enforces the table's constraints and throws if any fails; the entry is
                // then left unchanged.
                dataSet.PortParameters.Rows.Add(newRow);
                // m_DataRowId stays Guid.Empty here, so the entry remains unbound, and a later
                // UpdateDataSet on the same entry adds another new row.
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // GetBoundDataRow first writes the entry's values into the row, so the deleted
                // row's original values stay as they were loaded and its current values are
                // changed before deletion.
                DataSetPortBundle.PortParametersRow boundDataRow = GetBoundDataRow();
                // DataRow.Delete removes a row that was added and never accepted at once, leaving
                // it Detached, and otherwise marks it Deleted until changes are accepted.
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valuePortID)
            {
                m_PortID = valuePortID;
                // Clearing the flag makes CreateDataRow and ExecuteChanges write the key; without
                // it a null PortID would stay null in the row.
                m_PortID_Is_Null = false;
            }
        }
    }
}
