using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Security
{
    /// <summary>
    /// Transfer list of the Roles rows of a DataSetSecurity.
    /// </summary>
    [DataContract]
    public class TRoleEnum : TEnum
    {
        [DataMember] public TRoleEntry[] RoleEntries;
        [DataMember] public TRoleEntry[] RoleDeletedEntries;

        public TRoleEnum() : base() { }

        public TRoleEnum(DataSetSecurity dataSet) : this(dataSet, true) { }

        public TRoleEnum(DataSetSecurity dataSet, bool forUpdate) : this(dataSet.Roles.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TRoleEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TRoleEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TRoleEntry((DataSetSecurity.RolesRow)row, forUpdate));
            }
            RoleEntries = objectList.Cast<TRoleEntry>().ToArray();
            RoleDeletedEntries = new TRoleEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetSecurity ds)
        {
            foreach (TRoleEntry entry in RoleEntries)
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
            foreach (TRoleEntry entry in RoleDeletedEntries ?? new TRoleEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TRoleEntry entry in RoleEntries)
            {
                entry.Delete();
            }
            foreach (TRoleEntry entry in RoleDeletedEntries ?? new TRoleEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TRoleEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_RoleID;
            [DataMember] public bool m_RoleID_Is_Null;
            [DataMember] public string m_RoleName;
            [DataMember] public bool m_RoleName_Is_Null;

            public TRoleEntry() : base() { }

            public TRoleEntry(DataSetSecurity.RolesRow dataRow) : this(dataRow, true) { }

            public TRoleEntry(DataSetSecurity.RolesRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetSecurity.RolesRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetSecurity.RolesRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_RoleID_Is_Null = dataRow.IsNull("RoleID");
                if (!m_RoleID_Is_Null) { m_RoleID = (int)dataRow["RoleID"]; }
                m_RoleName_Is_Null = dataRow.IsNull("RoleName");
                if (!m_RoleName_Is_Null) { m_RoleName = (string)dataRow["RoleName"]; }
            }

            /// <summary>Builds a new row of the table from the entry; it is not added to the table.</summary>
            public virtual DataSetSecurity.RolesRow CreateDataRow(DataSetSecurity.RolesDataTable dataTable)
            {
                DataSetSecurity.RolesRow newRow = (DataSetSecurity.RolesRow)dataTable.NewRow();
                if (m_RoleID_Is_Null) { newRow["RoleID"] = DBNull.Value; } else { newRow["RoleID"] = m_RoleID; }
                if (m_RoleName_Is_Null) { newRow["RoleName"] = DBNull.Value; } else { newRow["RoleName"] = m_RoleName; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetSecurity.RolesRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetSecurity.RolesRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_RoleName_Is_Null)
                    {
                        if (dataRow.IsNull("RoleName") || !TEnum.SameValue(m_RoleName, dataRow["RoleName"])) { dataRow["RoleName"] = m_RoleName; }
                    }
                    else if (SetNull && !dataRow.IsNull("RoleName"))
                    {
                        dataRow["RoleName"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetSecurity.RolesRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetSecurity.RolesRow GetBoundDataRow(bool applyChanges)
            {
                DataSetSecurity.RolesRow boundDataRow = (DataSetSecurity.RolesRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TRoleEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetSecurity GetBoundDataSet()
            {
                try
                {
                    return (DataSetSecurity)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TRoleEntry is no longer valid.", false);
                }
            }

            public virtual DataSetSecurity.RolesRow AddToDataSet(ref DataSetSecurity dataSet)
            {
                DataSetSecurity.RolesRow newRow = CreateDataRow(dataSet.Roles);
                dataSet.Roles.Rows.Add(newRow);
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetSecurity.RolesRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
