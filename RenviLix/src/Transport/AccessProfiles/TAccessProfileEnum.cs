using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.AccessProfiles
{
    /// <summary>
    /// Transfer list of the Profiles rows of a DataSetRightsProfile.
    /// </summary>
    [DataContract]
    public class TAccessProfileEnum : TEnum
    {
        [DataMember] public TAccessProfileEntry[] AccessProfileEntries;
        [DataMember] public TAccessProfileEntry[] AccessProfileDeletedEntries;

        public TAccessProfileEnum() : base() { }

        public TAccessProfileEnum(DataSetRightsProfile dataSet) : this(dataSet, true) { }

        public TAccessProfileEnum(DataSetRightsProfile dataSet, bool forUpdate) : this(dataSet.Profiles.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TAccessProfileEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TAccessProfileEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TAccessProfileEntry((DataSetRightsProfile.ProfilesRow)row, forUpdate));
            }
            AccessProfileEntries = objectList.Cast<TAccessProfileEntry>().ToArray();
            AccessProfileDeletedEntries = new TAccessProfileEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetRightsProfile ds)
        {
            foreach (TAccessProfileEntry entry in AccessProfileEntries)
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
            foreach (TAccessProfileEntry entry in AccessProfileDeletedEntries ?? new TAccessProfileEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TAccessProfileEntry entry in AccessProfileEntries)
            {
                entry.Delete();
            }
            foreach (TAccessProfileEntry entry in AccessProfileDeletedEntries ?? new TAccessProfileEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TAccessProfileEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_ProfileID;
            [DataMember] public bool m_ProfileID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;

            public TAccessProfileEntry() : base() { }

            public TAccessProfileEntry(DataSetRightsProfile.ProfilesRow dataRow) : this(dataRow, true) { }

            public TAccessProfileEntry(DataSetRightsProfile.ProfilesRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetRightsProfile.ProfilesRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetRightsProfile.ProfilesRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_ProfileID_Is_Null = dataRow.IsNull("ProfileID");
                if (!m_ProfileID_Is_Null) { m_ProfileID = (int)dataRow["ProfileID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
            }

            /// <summary>The new row gets no ProfileID here: the table assigns it when the row is added.</summary>
            public virtual DataSetRightsProfile.ProfilesRow CreateDataRow(DataSetRightsProfile.ProfilesDataTable dataTable)
            {
                DataSetRightsProfile.ProfilesRow newRow = (DataSetRightsProfile.ProfilesRow)dataTable.NewRow();
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetRightsProfile.ProfilesRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetRightsProfile.ProfilesRow dataRow, bool SetNull)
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
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetRightsProfile.ProfilesRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetRightsProfile.ProfilesRow GetBoundDataRow(bool applyChanges)
            {
                DataSetRightsProfile.ProfilesRow boundDataRow = (DataSetRightsProfile.ProfilesRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TAccessProfileEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetRightsProfile GetBoundDataSet()
            {
                try
                {
                    return (DataSetRightsProfile)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TAccessProfileEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetRightsProfile.ProfilesRow AddToDataSet(ref DataSetRightsProfile dataSet)
            {
                DataSetRightsProfile.ProfilesRow newRow = CreateDataRow(dataSet.Profiles);
                dataSet.Profiles.Rows.Add(newRow);
                m_ProfileID = (int)newRow["ProfileID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetRightsProfile.ProfilesRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
