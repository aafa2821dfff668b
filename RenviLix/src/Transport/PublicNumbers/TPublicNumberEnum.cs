using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PublicNumbers
{
    /// <summary>
    /// Transfer list of the PublicNumbers rows of a DataSetPublicNumbers.
    /// </summary>
    [DataContract]
    public class TPublicNumberEnum : TEnum
    {
        [DataMember] public TPublicNumberEntry[] PublicNumbersEntries;
        [DataMember] public TPublicNumberEntry[] PublicNumbersDeletedEntries;

        public TPublicNumberEnum() : base() { }

        public TPublicNumberEnum(DataSetPublicNumbers dataSet) : this(dataSet, true) { }

        public TPublicNumberEnum(DataSetPublicNumbers dataSet, bool forUpdate) : this(dataSet.PublicNumbers.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPublicNumberEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TPublicNumberEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TPublicNumberEntry((DataSetPublicNumbers.PublicNumbersRow)row, forUpdate));
            }
            PublicNumbersEntries = objectList.Cast<TPublicNumberEntry>().ToArray();
            PublicNumbersDeletedEntries = new TPublicNumberEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetPublicNumbers ds)
        {
            foreach (TPublicNumberEntry entry in PublicNumbersEntries)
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
            foreach (TPublicNumberEntry entry in PublicNumbersDeletedEntries ?? new TPublicNumberEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TPublicNumberEntry entry in PublicNumbersEntries)
            {
                entry.Delete();
            }
            foreach (TPublicNumberEntry entry in PublicNumbersDeletedEntries ?? new TPublicNumberEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TPublicNumberEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_PublicNumberID;
            [DataMember] public bool m_PublicNumberID_Is_Null;
            [DataMember] public int m_InternalNumberID;
            [DataMember] public bool m_InternalNumberID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public bool m_Hide;
            [DataMember] public bool m_Hide_Is_Null;
            [DataMember] public bool m_IsTeamsNumber;
            [DataMember] public bool m_IsTeamsNumber_Is_Null;

            public TPublicNumberEntry() : base() { }

            public TPublicNumberEntry(DataSetPublicNumbers.PublicNumbersRow dataRow) : this(dataRow, true) { }

            public TPublicNumberEntry(DataSetPublicNumbers.PublicNumbersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetPublicNumbers.PublicNumbersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetPublicNumbers.PublicNumbersRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_PublicNumberID_Is_Null = dataRow.IsNull("PublicNumberID");
                if (!m_PublicNumberID_Is_Null) { m_PublicNumberID = (int)dataRow["PublicNumberID"]; }
                m_InternalNumberID_Is_Null = dataRow.IsNull("InternalNumberID");
                if (!m_InternalNumberID_Is_Null) { m_InternalNumberID = (int)dataRow["InternalNumberID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Hide_Is_Null = dataRow.IsNull("Hide");
                if (!m_Hide_Is_Null) { m_Hide = (bool)dataRow["Hide"]; }
                m_IsTeamsNumber_Is_Null = dataRow.IsNull("IsTeamsNumber");
                if (!m_IsTeamsNumber_Is_Null) { m_IsTeamsNumber = (bool)dataRow["IsTeamsNumber"]; }
            }

            /// <summary>The new row gets no PublicNumberID here: the table assigns it when the row is added.</summary>
            public virtual DataSetPublicNumbers.PublicNumbersRow CreateDataRow(DataSetPublicNumbers.PublicNumbersDataTable dataTable)
            {
                DataSetPublicNumbers.PublicNumbersRow newRow = (DataSetPublicNumbers.PublicNumbersRow)dataTable.NewRow();
                if (m_InternalNumberID_Is_Null) { newRow["InternalNumberID"] = DBNull.Value; } else { newRow["InternalNumberID"] = m_InternalNumberID; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_Hide_Is_Null) { newRow["Hide"] = DBNull.Value; } else { newRow["Hide"] = m_Hide; }
                if (m_IsTeamsNumber_Is_Null) { newRow["IsTeamsNumber"] = DBNull.Value; } else { newRow["IsTeamsNumber"] = m_IsTeamsNumber; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetPublicNumbers.PublicNumbersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPublicNumbers.PublicNumbersRow dataRow, bool SetNull)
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
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_Hide_Is_Null)
                    {
                        if (dataRow.IsNull("Hide") || !TEnum.SameValue(m_Hide, dataRow["Hide"])) { dataRow["Hide"] = m_Hide; }
                    }
                    else if (SetNull && !dataRow.IsNull("Hide"))
                    {
                        dataRow["Hide"] = DBNull.Value;
                    }
                    if (!m_IsTeamsNumber_Is_Null)
                    {
                        if (dataRow.IsNull("IsTeamsNumber") || !TEnum.SameValue(m_IsTeamsNumber, dataRow["IsTeamsNumber"])) { dataRow["IsTeamsNumber"] = m_IsTeamsNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("IsTeamsNumber"))
                    {
                        dataRow["IsTeamsNumber"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetPublicNumbers.PublicNumbersRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetPublicNumbers.PublicNumbersRow GetBoundDataRow(bool applyChanges)
            {
                DataSetPublicNumbers.PublicNumbersRow boundDataRow = (DataSetPublicNumbers.PublicNumbersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TPublicNumberEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetPublicNumbers GetBoundDataSet()
            {
                try
                {
                    return (DataSetPublicNumbers)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TPublicNumberEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetPublicNumbers.PublicNumbersRow AddToDataSet(ref DataSetPublicNumbers dataSet)
            {
                DataSetPublicNumbers.PublicNumbersRow newRow = CreateDataRow(dataSet.PublicNumbers);
                dataSet.PublicNumbers.Rows.Add(newRow);
                m_PublicNumberID = (int)newRow["PublicNumberID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetPublicNumbers.PublicNumbersRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
