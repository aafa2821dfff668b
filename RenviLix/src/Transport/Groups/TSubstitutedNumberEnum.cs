using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Groups
{
    /// <summary>
    /// Transfer list of the SubstitutedNumbers rows of a DataSetGroups.
    /// </summary>
    [DataContract]
    public class TSubstitutedNumberEnum : TEnum
    {
        [DataMember] public TSubstitutedNumberEntry[] SubstitutedNumbersEntries;
        [DataMember] public TSubstitutedNumberEntry[] SubstitutedNumbersDeletedEntries;

        public TSubstitutedNumberEnum() : base() { }

        public TSubstitutedNumberEnum(DataSetGroups dataSet) : this(dataSet, true) { }

        public TSubstitutedNumberEnum(DataSetGroups dataSet, bool forUpdate) : this(dataSet.SubstitutedNumbers.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TSubstitutedNumberEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TSubstitutedNumberEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TSubstitutedNumberEntry((DataSetGroups.SubstitutedNumbersRow)row, forUpdate));
            }
            SubstitutedNumbersEntries = objectList.Cast<TSubstitutedNumberEntry>().ToArray();
            SubstitutedNumbersDeletedEntries = new TSubstitutedNumberEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetGroups ds)
        {
            foreach (TSubstitutedNumberEntry entry in SubstitutedNumbersEntries)
            {
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    entry.GetBoundDataRow();
                }
            }
            foreach (TSubstitutedNumberEntry entry in SubstitutedNumbersDeletedEntries ?? new TSubstitutedNumberEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TSubstitutedNumberEntry entry in SubstitutedNumbersEntries)
            {
                entry.Delete();
            }
            foreach (TSubstitutedNumberEntry entry in SubstitutedNumbersDeletedEntries ?? new TSubstitutedNumberEntry[0])
            {
                entry.Delete();
            }
        }

        public virtual void SetForeignKey(int valueGroupID)
        {
            foreach (TSubstitutedNumberEntry entry in SubstitutedNumbersEntries)
            {
                entry.SetForeignKey(valueGroupID);
            }
        }

        [DataContract]
        public class TSubstitutedNumberEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_SubstitutedNumberID;
            [DataMember] public bool m_SubstitutedNumberID_Is_Null;
            [DataMember] public int m_InternalNumberID;
            [DataMember] public bool m_InternalNumberID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;

            public TSubstitutedNumberEntry() : base() { }

            public TSubstitutedNumberEntry(DataSetGroups.SubstitutedNumbersRow dataRow) : this(dataRow, true) { }

            public TSubstitutedNumberEntry(DataSetGroups.SubstitutedNumbersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetGroups.SubstitutedNumbersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetGroups.SubstitutedNumbersRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_SubstitutedNumberID_Is_Null = dataRow.IsNull("SubstitutedNumberID");
                if (!m_SubstitutedNumberID_Is_Null) { m_SubstitutedNumberID = (int)dataRow["SubstitutedNumberID"]; }
                m_InternalNumberID_Is_Null = dataRow.IsNull("InternalNumberID");
                if (!m_InternalNumberID_Is_Null) { m_InternalNumberID = (int)dataRow["InternalNumberID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_GroupID_Is_Null = dataRow.IsNull("GroupID");
                if (!m_GroupID_Is_Null) { m_GroupID = (int)dataRow["GroupID"]; }
            }

            /// <summary>The new row gets no SubstitutedNumberID here: the table assigns it when the row is added.</summary>
            public virtual DataSetGroups.SubstitutedNumbersRow CreateDataRow(DataSetGroups.SubstitutedNumbersDataTable dataTable)
            {
                DataSetGroups.SubstitutedNumbersRow newRow = (DataSetGroups.SubstitutedNumbersRow)dataTable.NewRow();
                if (m_InternalNumberID_Is_Null) { newRow["InternalNumberID"] = DBNull.Value; } else { newRow["InternalNumberID"] = m_InternalNumberID; }
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_GroupID_Is_Null) { newRow["GroupID"] = DBNull.Value; } else { newRow["GroupID"] = m_GroupID; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetGroups.SubstitutedNumbersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetGroups.SubstitutedNumbersRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_InternalNumberID_Is_Null)
                    {
                        if (dataRow.IsNull("InternalNumberID") || !TEnum.SameValue(m_InternalNumberID, dataRow["InternalNumberID"])) { dataRow["InternalNumberID"] = m_InternalNumberID; }
                    }
                    else if (SetNull && !dataRow.IsNull("InternalNumberID"))
                    {
                        dataRow["InternalNumberID"] = DBNull.Value;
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
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetGroups.SubstitutedNumbersRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetGroups.SubstitutedNumbersRow GetBoundDataRow(bool applyChanges)
            {
                DataSetGroups.SubstitutedNumbersRow boundDataRow = (DataSetGroups.SubstitutedNumbersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TSubstitutedNumberEntry is no longer valid.", false);
                }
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
                    return (DataSetGroups)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TSubstitutedNumberEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetGroups.SubstitutedNumbersRow AddToDataSet(ref DataSetGroups dataSet)
            {
                DataSetGroups.SubstitutedNumbersRow newRow = CreateDataRow(dataSet.SubstitutedNumbers);
                dataSet.SubstitutedNumbers.Rows.Add(newRow);
                m_SubstitutedNumberID = (int)newRow["SubstitutedNumberID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetGroups.SubstitutedNumbersRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valueGroupID)
            {
                m_GroupID = valueGroupID;
                m_GroupID_Is_Null = false;
            }
        }
    }
}
