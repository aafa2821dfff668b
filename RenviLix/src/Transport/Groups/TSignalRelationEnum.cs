/*
 * Carries the SignalRelations rows of a DataSetGroups to a client and applies the returned list to
 * the data set. Construction copies each row into a TSignalRelationEntry and, unless told
 * otherwise, registers the row in DataRowStore so the entry's Guid leads back to that same row
 * object. UpdateDataSet sends each entry down one of two paths: a new row through AddToDataSet and
 * CreateDataRow, or an in-place update through GetBoundDataRow and ExecuteChanges. After that it
 * deletes the bound rows named in the deleted list. A bound row that has been detached by the time
 * the list returns raises SDBConcurrencyException.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Groups
{
    /// <summary>
    /// Transfer list of the SignalRelations rows of a DataSetGroups.
    /// </summary>
    [DataContract]
    public class TSignalRelationEnum : TEnum
    {
        /// <summary>
        /// Entries that UpdateDataSet adds or updates. This array has no null check, so a client
        /// must send it even when it is empty.
        /// </summary>
        [DataMember] public TSignalRelationEntry[] SignalRelationsEntries;
        /// <summary>
        /// Entries whose rows are to be removed; a null array is read as empty.
        /// </summary>
        [DataMember] public TSignalRelationEntry[] SignalRelationsDeletedEntries;

        public TSignalRelationEnum() : base() { }

        /// <summary>
        /// Binds by default, so building the list registers every row of the table in DataRowStore.
        /// </summary>
        public TSignalRelationEnum(DataSetGroups dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the SignalRelations table, in table order.
        /// </summary>
        public TSignalRelationEnum(DataSetGroups dataSet, bool forUpdate) : this(dataSet.SignalRelations.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TSignalRelationEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TSignalRelationEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // Each row is cast to SignalRelationsRow; a row from another table makes the cast
                // throw and ends construction.
                objectList.Add(new TSignalRelationEntry((DataSetGroups.SignalRelationsRow)row, forUpdate));
            }
            SignalRelationsEntries = objectList.Cast<TSignalRelationEntry>().ToArray();
            // Starts empty, not null, so a freshly built list always has both arrays.
            SignalRelationsDeletedEntries = new TSignalRelationEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetGroups ds)
        {
            foreach (TSignalRelationEntry entry in SignalRelationsEntries)
            {
                // Guid.Empty marks an entry with no row to update, either one built with forUpdate
                // false or one created by the client.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // The new row receives its SigRelID from the table. The entry's m_DataRowId
                    // stays Guid.Empty afterwards.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is not used; the call writes the entry into its row through
                    // ExecuteChanges. A detached row throws and stops the loop, and the changes
                    // already applied to earlier entries remain.
                    entry.GetBoundDataRow();
                }
            }
            // Deletion follows all updates, so an entry that is in both arrays ends up deleted,
            // with its values written first.
            foreach (TSignalRelationEntry entry in SignalRelationsDeletedEntries ?? new TSignalRelationEntry[0])
            {
                // Deleted entries without a row id were never added, so they are passed over.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Runs both lists through each entry's Delete without checking m_DataRowId. Each row is
        /// looked up in DataRowStore and receives the entry's values before it is deleted.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TSignalRelationEntry entry in SignalRelationsEntries)
            {
                entry.Delete();
            }
            foreach (TSignalRelationEntry entry in SignalRelationsDeletedEntries ?? new TSignalRelationEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// Sets GroupId on the current entries only, not SignalToGroupId and not the deleted list.
        /// Example: SetForeignKey(7) followed by UpdateDataSet gives new rows GroupId 7 and
        /// rewrites bound rows whose GroupId differs.
        /// </summary>
        public virtual void SetForeignKey(int valueGroupId)
        {
            foreach (TSignalRelationEntry entry in SignalRelationsEntries)
            {
                entry.SetForeignKey(valueGroupId);
            }
        }

        /// <summary>
        /// A SignalRelations row flattened into value fields, each with an _Is_Null flag because
        /// int and Guid fields cannot hold DBNull. When a flag is true, the value holds its type
        /// default, 0 or Guid.Empty, and is ignored.
        /// </summary>
        [DataContract]
        public class TSignalRelationEntry
        {
            /// <summary>
            /// Key of the bound row in DataRowStore, or Guid.Empty for an entry not tied to a row.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_SigRelID;
            [DataMember] public bool m_SigRelID_Is_Null;
            [DataMember] public int m_UserId;
            [DataMember] public bool m_UserId_Is_Null;
            [DataMember] public int m_GroupId;
            [DataMember] public bool m_GroupId_Is_Null;
            [DataMember] public int m_Type;
            [DataMember] public bool m_Type_Is_Null;
            [DataMember] public int m_SignalToUserId;
            [DataMember] public bool m_SignalToUserId_Is_Null;
            [DataMember] public int m_SignalToGroupId;
            [DataMember] public bool m_SignalToGroupId_Is_Null;
            [DataMember] public int m_SignalToSiteId;
            [DataMember] public bool m_SignalToSiteId_Is_Null;
            [DataMember] public int m_SiteId;
            [DataMember] public bool m_SiteId_Is_Null;
            /// <summary>
            /// Unlike SigRelID, GlobalID is copied into new rows by CreateDataRow and compared in
            /// ExecuteChanges, so a new row takes the entry's value rather than one from the table.
            /// </summary>
            [DataMember] public Guid m_GlobalID;
            [DataMember] public bool m_GlobalID_Is_Null;

            public TSignalRelationEntry() : base() { }

            public TSignalRelationEntry(DataSetGroups.SignalRelationsRow dataRow) : this(dataRow, true) { }

            public TSignalRelationEntry(DataSetGroups.SignalRelationsRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetGroups.SignalRelationsRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetGroups.SignalRelationsRow dataRow, bool forUpdate)
            {
                // forUpdate decides both whether the row is registered and whether UpdateDataSet
                // later updates this row or adds a new one.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Each column is tested with IsNull before the cast, since DBNull.Value cannot be
                // cast to int or Guid. Example: a null SignalToSiteId gives the flag true and
                // m_SignalToSiteId 0.
                m_SigRelID_Is_Null = dataRow.IsNull("SigRelID");
                if (!m_SigRelID_Is_Null) { m_SigRelID = (int)dataRow["SigRelID"]; }
                m_UserId_Is_Null = dataRow.IsNull("UserId");
                if (!m_UserId_Is_Null) { m_UserId = (int)dataRow["UserId"]; }
                m_GroupId_Is_Null = dataRow.IsNull("GroupId");
                if (!m_GroupId_Is_Null) { m_GroupId = (int)dataRow["GroupId"]; }
                m_Type_Is_Null = dataRow.IsNull("Type");
                if (!m_Type_Is_Null) { m_Type = (int)dataRow["Type"]; }
                m_SignalToUserId_Is_Null = dataRow.IsNull("SignalToUserId");
                if (!m_SignalToUserId_Is_Null) { m_SignalToUserId = (int)dataRow["SignalToUserId"]; }
                m_SignalToGroupId_Is_Null = dataRow.IsNull("SignalToGroupId");
                if (!m_SignalToGroupId_Is_Null) { m_SignalToGroupId = (int)dataRow["SignalToGroupId"]; }
                m_SignalToSiteId_Is_Null = dataRow.IsNull("SignalToSiteId");
                if (!m_SignalToSiteId_Is_Null) { m_SignalToSiteId = (int)dataRow["SignalToSiteId"]; }
                m_SiteId_Is_Null = dataRow.IsNull("SiteId");
                if (!m_SiteId_Is_Null) { m_SiteId = (int)dataRow["SiteId"]; }
                m_GlobalID_Is_Null = dataRow.IsNull("GlobalID");
                if (!m_GlobalID_Is_Null) { m_GlobalID = (Guid)dataRow["GlobalID"]; }
            }

            /// <summary>The new row gets no SigRelID here: the table assigns it when the row is added.</summary>
            public virtual DataSetGroups.SignalRelationsRow CreateDataRow(DataSetGroups.SignalRelationsDataTable dataTable)
            {
                // Every copied column is assigned, with DBNull.Value for a null, so defaults that
                // NewRow filled in are overwritten. The row stays outside the table until
                // AddToDataSet adds it.
                DataSetGroups.SignalRelationsRow newRow = (DataSetGroups.SignalRelationsRow)dataTable.NewRow();
                if (m_UserId_Is_Null) { newRow["UserId"] = DBNull.Value; } else { newRow["UserId"] = m_UserId; }
                if (m_GroupId_Is_Null) { newRow["GroupId"] = DBNull.Value; } else { newRow["GroupId"] = m_GroupId; }
                if (m_Type_Is_Null) { newRow["Type"] = DBNull.Value; } else { newRow["Type"] = m_Type; }
                if (m_SignalToUserId_Is_Null) { newRow["SignalToUserId"] = DBNull.Value; } else { newRow["SignalToUserId"] = m_SignalToUserId; }
                if (m_SignalToGroupId_Is_Null) { newRow["SignalToGroupId"] = DBNull.Value; } else { newRow["SignalToGroupId"] = m_SignalToGroupId; }
                if (m_SignalToSiteId_Is_Null) { newRow["SignalToSiteId"] = DBNull.Value; } else { newRow["SignalToSiteId"] = m_SignalToSiteId; }
                if (m_SiteId_Is_Null) { newRow["SiteId"] = DBNull.Value; } else { newRow["SiteId"] = m_SiteId; }
                if (m_GlobalID_Is_Null) { newRow["GlobalID"] = DBNull.Value; } else { newRow["GlobalID"] = m_GlobalID; }
                return newRow;
            }

            /// <summary>
            /// Default overload: a null in the entry clears the matching column of the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetGroups.SignalRelationsRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetGroups.SignalRelationsRow dataRow, bool SetNull)
            {
                try
                {
                    // Example: if m_Type is 2 and the row holds 2 that TEnum.SameValue reports
                    // equal, nothing is written and the RowState does not change. If the row holds
                    // 3 or null, 2 is written. If m_Type_Is_Null is true and SetNull is true, a
                    // stored 3 becomes DBNull.
                    if (!m_UserId_Is_Null)
                    {
                        if (dataRow.IsNull("UserId") || !TEnum.SameValue(m_UserId, dataRow["UserId"])) { dataRow["UserId"] = m_UserId; }
                    }
                    else if (SetNull && !dataRow.IsNull("UserId"))
                    {
                        dataRow["UserId"] = DBNull.Value;
                    }
                    if (!m_GroupId_Is_Null)
                    {
                        if (dataRow.IsNull("GroupId") || !TEnum.SameValue(m_GroupId, dataRow["GroupId"])) { dataRow["GroupId"] = m_GroupId; }
                    }
                    else if (SetNull && !dataRow.IsNull("GroupId"))
                    {
                        dataRow["GroupId"] = DBNull.Value;
                    }
                    if (!m_Type_Is_Null)
                    {
                        if (dataRow.IsNull("Type") || !TEnum.SameValue(m_Type, dataRow["Type"])) { dataRow["Type"] = m_Type; }
                    }
                    else if (SetNull && !dataRow.IsNull("Type"))
                    {
                        dataRow["Type"] = DBNull.Value;
                    }
                    if (!m_SignalToUserId_Is_Null)
                    {
                        if (dataRow.IsNull("SignalToUserId") || !TEnum.SameValue(m_SignalToUserId, dataRow["SignalToUserId"])) { dataRow["SignalToUserId"] = m_SignalToUserId; }
                    }
                    else if (SetNull && !dataRow.IsNull("SignalToUserId"))
                    {
                        dataRow["SignalToUserId"] = DBNull.Value;
                    }
                    if (!m_SignalToGroupId_Is_Null)
                    {
                        if (dataRow.IsNull("SignalToGroupId") || !TEnum.SameValue(m_SignalToGroupId, dataRow["SignalToGroupId"])) { dataRow["SignalToGroupId"] = m_SignalToGroupId; }
                    }
                    else if (SetNull && !dataRow.IsNull("SignalToGroupId"))
                    {
                        dataRow["SignalToGroupId"] = DBNull.Value;
                    }
                    if (!m_SignalToSiteId_Is_Null)
                    {
                        if (dataRow.IsNull("SignalToSiteId") || !TEnum.SameValue(m_SignalToSiteId, dataRow["SignalToSiteId"])) { dataRow["SignalToSiteId"] = m_SignalToSiteId; }
                    }
                    else if (SetNull && !dataRow.IsNull("SignalToSiteId"))
                    {
                        dataRow["SignalToSiteId"] = DBNull.Value;
                    }
                    if (!m_SiteId_Is_Null)
                    {
                        if (dataRow.IsNull("SiteId") || !TEnum.SameValue(m_SiteId, dataRow["SiteId"])) { dataRow["SiteId"] = m_SiteId; }
                    }
                    else if (SetNull && !dataRow.IsNull("SiteId"))
                    {
                        dataRow["SiteId"] = DBNull.Value;
                    }
                    if (!m_GlobalID_Is_Null)
                    {
                        if (dataRow.IsNull("GlobalID") || !TEnum.SameValue(m_GlobalID, dataRow["GlobalID"])) { dataRow["GlobalID"] = m_GlobalID; }
                    }
                    else if (SetNull && !dataRow.IsNull("GlobalID"))
                    {
                        dataRow["GlobalID"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges rolls back every pending change of the row since its last
                    // AcceptChanges, including values set earlier in this call. The original
                    // exception is then rethrown unchanged.
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetGroups.SignalRelationsRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetGroups.SignalRelationsRow GetBoundDataRow(bool applyChanges)
            {
                // Fetches the row object that Init stored under m_DataRowId.
                DataSetGroups.SignalRelationsRow boundDataRow = (DataSetGroups.SignalRelationsRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TSignalRelationEntry is no longer valid.", false);
                }
                // ADO.NET does not allow writing columns of a deleted row, so such a row is
                // returned without applying the entry.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetGroups GetBoundDataSet()
            {
                try
                {
                    // Any exception on the way to the DataSet is turned into the same concurrency
                    // error that GetBoundDataRow raises for a detached row.
                    return (DataSetGroups)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TSignalRelationEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetGroups.SignalRelationsRow AddToDataSet(ref DataSetGroups dataSet)
            {
                DataSetGroups.SignalRelationsRow newRow = CreateDataRow(dataSet.SignalRelations);
                dataSet.SignalRelations.Rows.Add(newRow);
                // Read only after Rows.Add, because the table supplies the key at that point. The
                // entry still has no DataRowStore id.
                m_SigRelID = (int)newRow["SigRelID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // GetBoundDataRow writes the entry's values and throws if the row is detached.
                DataSetGroups.SignalRelationsRow boundDataRow = GetBoundDataRow();
                // In ADO.NET, a row added since the last AcceptChanges is removed from the table
                // immediately, while other rows are only marked Deleted.
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valueGroupId)
            {
                m_GroupId = valueGroupId;
                // Clearing the null flag is needed, otherwise CreateDataRow and ExecuteChanges
                // would still treat GroupId as null and skip the value.
                m_GroupId_Is_Null = false;
            }
        }
    }
}
