using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.FeatureProfiles
{
    /// <summary>
    /// Transfer list of the FeatureProfile rows of a DataSetFeatureProfile.
    /// </summary>
    [DataContract]
    public class TFeatureProfileEnum : TEnum
    {
        [DataMember] public TFeatureProfileEntry[] FeatureProfileEntries;
        [DataMember] public TFeatureProfileEntry[] FeatureProfileDeletedEntries;

        public TFeatureProfileEnum() : base() { }

        public TFeatureProfileEnum(DataSetFeatureProfile dataSet) : this(dataSet, true) { }

        public TFeatureProfileEnum(DataSetFeatureProfile dataSet, bool forUpdate) : this(dataSet.FeatureProfile.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFeatureProfileEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFeatureProfileEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TFeatureProfileEntry((DataSetFeatureProfile.FeatureProfileRow)row, forUpdate));
            }
            FeatureProfileEntries = objectList.Cast<TFeatureProfileEntry>().ToArray();
            FeatureProfileDeletedEntries = new TFeatureProfileEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFeatureProfile ds)
        {
            foreach (TFeatureProfileEntry entry in FeatureProfileEntries)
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
            foreach (TFeatureProfileEntry entry in FeatureProfileDeletedEntries ?? new TFeatureProfileEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TFeatureProfileEntry entry in FeatureProfileEntries)
            {
                entry.Delete();
            }
            foreach (TFeatureProfileEntry entry in FeatureProfileDeletedEntries ?? new TFeatureProfileEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TFeatureProfileEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_FeatureProfileID;
            [DataMember] public bool m_FeatureProfileID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public string m_DisplayName;
            [DataMember] public bool m_DisplayName_Is_Null;
            [DataMember] public Guid m_GlobalId;
            [DataMember] public bool m_GlobalId_Is_Null;

            public TFeatureProfileEntry() : base() { }

            public TFeatureProfileEntry(DataSetFeatureProfile.FeatureProfileRow dataRow) : this(dataRow, true) { }

            public TFeatureProfileEntry(DataSetFeatureProfile.FeatureProfileRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetFeatureProfile.FeatureProfileRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFeatureProfile.FeatureProfileRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_FeatureProfileID_Is_Null = dataRow.IsNull("FeatureProfileID");
                if (!m_FeatureProfileID_Is_Null) { m_FeatureProfileID = (int)dataRow["FeatureProfileID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_DisplayName_Is_Null = dataRow.IsNull("DisplayName");
                if (!m_DisplayName_Is_Null) { m_DisplayName = (string)dataRow["DisplayName"]; }
                m_GlobalId_Is_Null = dataRow.IsNull("GlobalId");
                if (!m_GlobalId_Is_Null) { m_GlobalId = (Guid)dataRow["GlobalId"]; }
            }

            /// <summary>The new row gets no FeatureProfileID here: the table assigns it when the row is added.</summary>
            public virtual DataSetFeatureProfile.FeatureProfileRow CreateDataRow(DataSetFeatureProfile.FeatureProfileDataTable dataTable)
            {
                DataSetFeatureProfile.FeatureProfileRow newRow = (DataSetFeatureProfile.FeatureProfileRow)dataTable.NewRow();
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                if (m_DisplayName_Is_Null) { newRow["DisplayName"] = DBNull.Value; } else { newRow["DisplayName"] = m_DisplayName; }
                if (m_GlobalId_Is_Null) { newRow["GlobalId"] = DBNull.Value; } else { newRow["GlobalId"] = m_GlobalId; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetFeatureProfile.FeatureProfileRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFeatureProfile.FeatureProfileRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_Name_Is_Null)
                    {
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
                    }
                    if (!m_DisplayName_Is_Null)
                    {
                        if (dataRow.IsNull("DisplayName") || !TEnum.SameValue(m_DisplayName, dataRow["DisplayName"])) { dataRow["DisplayName"] = m_DisplayName; }
                    }
                    else if (SetNull && !dataRow.IsNull("DisplayName"))
                    {
                        dataRow["DisplayName"] = DBNull.Value;
                    }
                    if (!m_GlobalId_Is_Null)
                    {
                        if (dataRow.IsNull("GlobalId") || !TEnum.SameValue(m_GlobalId, dataRow["GlobalId"])) { dataRow["GlobalId"] = m_GlobalId; }
                    }
                    else if (SetNull && !dataRow.IsNull("GlobalId"))
                    {
                        dataRow["GlobalId"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetFeatureProfile.FeatureProfileRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFeatureProfile.FeatureProfileRow GetBoundDataRow(bool applyChanges)
            {
                DataSetFeatureProfile.FeatureProfileRow boundDataRow = (DataSetFeatureProfile.FeatureProfileRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFeatureProfileEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetFeatureProfile GetBoundDataSet()
            {
                try
                {
                    return (DataSetFeatureProfile)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFeatureProfileEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetFeatureProfile.FeatureProfileRow AddToDataSet(ref DataSetFeatureProfile dataSet)
            {
                DataSetFeatureProfile.FeatureProfileRow newRow = CreateDataRow(dataSet.FeatureProfile);
                dataSet.FeatureProfile.Rows.Add(newRow);
                m_FeatureProfileID = (int)newRow["FeatureProfileID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetFeatureProfile.FeatureProfileRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
