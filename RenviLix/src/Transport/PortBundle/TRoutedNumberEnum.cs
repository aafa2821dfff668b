using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PortBundle
{
    /// <summary>
    /// Transfer list of the RoutedNumbers rows of a DataSetPortBundle.
    /// </summary>
    [DataContract]
    public class TRoutedNumberEnum : TEnum
    {
        [DataMember] public TRoutedNumberEntry[] RoutedNumbersEntries;
        [DataMember] public TRoutedNumberEntry[] RoutedNumbersDeletedEntries;

        public TRoutedNumberEnum() : base() { }

        public TRoutedNumberEnum(DataSetPortBundle dataSet) : this(dataSet, true) { }

        public TRoutedNumberEnum(DataSetPortBundle dataSet, bool forUpdate) : this(dataSet.RoutedNumbers.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TRoutedNumberEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TRoutedNumberEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TRoutedNumberEntry((DataSetPortBundle.RoutedNumbersRow)row, forUpdate));
            }
            RoutedNumbersEntries = objectList.Cast<TRoutedNumberEntry>().ToArray();
            RoutedNumbersDeletedEntries = new TRoutedNumberEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetPortBundle ds)
        {
            foreach (TRoutedNumberEntry entry in RoutedNumbersEntries)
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
            foreach (TRoutedNumberEntry entry in RoutedNumbersDeletedEntries ?? new TRoutedNumberEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TRoutedNumberEntry entry in RoutedNumbersEntries)
            {
                entry.Delete();
            }
            foreach (TRoutedNumberEntry entry in RoutedNumbersDeletedEntries ?? new TRoutedNumberEntry[0])
            {
                entry.Delete();
            }
        }

        public virtual void SetForeignKey(int valuePortBundleID)
        {
            foreach (TRoutedNumberEntry entry in RoutedNumbersEntries)
            {
                entry.SetForeignKey(valuePortBundleID);
            }
        }

        [DataContract]
        public class TRoutedNumberEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_RoutedNumberID;
            [DataMember] public bool m_RoutedNumberID_Is_Null;
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;

            public TRoutedNumberEntry() : base() { }

            public TRoutedNumberEntry(DataSetPortBundle.RoutedNumbersRow dataRow) : this(dataRow, true) { }

            public TRoutedNumberEntry(DataSetPortBundle.RoutedNumbersRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetPortBundle.RoutedNumbersRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetPortBundle.RoutedNumbersRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_RoutedNumberID_Is_Null = dataRow.IsNull("RoutedNumberID");
                if (!m_RoutedNumberID_Is_Null) { m_RoutedNumberID = (int)dataRow["RoutedNumberID"]; }
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
            }

            /// <summary>The new row gets no RoutedNumberID here: the table assigns it when the row is added.</summary>
            public virtual DataSetPortBundle.RoutedNumbersRow CreateDataRow(DataSetPortBundle.RoutedNumbersDataTable dataTable)
            {
                DataSetPortBundle.RoutedNumbersRow newRow = (DataSetPortBundle.RoutedNumbersRow)dataTable.NewRow();
                if (m_PortBundleID_Is_Null) { newRow["PortBundleID"] = DBNull.Value; } else { newRow["PortBundleID"] = m_PortBundleID; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetPortBundle.RoutedNumbersRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPortBundle.RoutedNumbersRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_PortBundleID_Is_Null)
                    {
                        if (dataRow.IsNull("PortBundleID") || !TEnum.SameValue(m_PortBundleID, dataRow["PortBundleID"])) { dataRow["PortBundleID"] = m_PortBundleID; }
                    }
                    else if (SetNull && !dataRow.IsNull("PortBundleID"))
                    {
                        dataRow["PortBundleID"] = DBNull.Value;
                    }
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetPortBundle.RoutedNumbersRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetPortBundle.RoutedNumbersRow GetBoundDataRow(bool applyChanges)
            {
                DataSetPortBundle.RoutedNumbersRow boundDataRow = (DataSetPortBundle.RoutedNumbersRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TRoutedNumberEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetPortBundle GetBoundDataSet()
            {
                try
                {
                    return (DataSetPortBundle)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TRoutedNumberEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetPortBundle.RoutedNumbersRow AddToDataSet(ref DataSetPortBundle dataSet)
            {
                DataSetPortBundle.RoutedNumbersRow newRow = CreateDataRow(dataSet.RoutedNumbers);
                dataSet.RoutedNumbers.Rows.Add(newRow);
                m_RoutedNumberID = (int)newRow["RoutedNumberID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetPortBundle.RoutedNumbersRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valuePortBundleID)
            {
                m_PortBundleID = valuePortBundleID;
                m_PortBundleID_Is_Null = false;
            }
        }
    }
}
