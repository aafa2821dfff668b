using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// Transfer list of the Membership rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TMembershipEnum : TEnum
    {
        [DataMember] public TMembershipEntry[] MembershipEntries;
        [DataMember] public TMembershipEntry[] MembershipDeletedEntries;

        public TMembershipEnum() : base() { }

        public TMembershipEnum(DataSetUser dataSet) : this(dataSet, true) { }

        public TMembershipEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.Membership.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TMembershipEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TMembershipEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TMembershipEntry((DataSetUser.MembershipRow)row, forUpdate));
            }
            MembershipEntries = objectList.Cast<TMembershipEntry>().ToArray();
            MembershipDeletedEntries = new TMembershipEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetUser ds)
        {
            foreach (TMembershipEntry entry in MembershipEntries)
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
            foreach (TMembershipEntry entry in MembershipDeletedEntries ?? new TMembershipEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TMembershipEntry entry in MembershipEntries)
            {
                entry.Delete();
            }
            foreach (TMembershipEntry entry in MembershipDeletedEntries ?? new TMembershipEntry[0])
            {
                entry.Delete();
            }
        }

        public virtual void SetForeignKey(int valueUserID)
        {
            foreach (TMembershipEntry entry in MembershipEntries)
            {
                entry.SetForeignKey(valueUserID);
            }
        }

        [DataContract]
        public class TMembershipEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_GroupID;
            [DataMember] public bool m_GroupID_Is_Null;
            [DataMember] public int m_Position;
            [DataMember] public bool m_Position_Is_Null;
            [DataMember] public bool m_CallDeliveryDisabled;
            [DataMember] public bool m_CallDeliveryDisabled_Is_Null;

            public TMembershipEntry() : base() { }

            public TMembershipEntry(DataSetUser.MembershipRow dataRow) : this(dataRow, true) { }

            public TMembershipEntry(DataSetUser.MembershipRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetUser.MembershipRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetUser.MembershipRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_GroupID_Is_Null = dataRow.IsNull("GroupID");
                if (!m_GroupID_Is_Null) { m_GroupID = (int)dataRow["GroupID"]; }
                m_Position_Is_Null = dataRow.IsNull("Position");
                if (!m_Position_Is_Null) { m_Position = (int)dataRow["Position"]; }
                m_CallDeliveryDisabled_Is_Null = dataRow.IsNull("CallDeliveryDisabled");
                if (!m_CallDeliveryDisabled_Is_Null) { m_CallDeliveryDisabled = (bool)dataRow["CallDeliveryDisabled"]; }
            }

            /// <summary>Builds a new row of the table from the entry; it is not added to the table.</summary>
            public virtual DataSetUser.MembershipRow CreateDataRow(DataSetUser.MembershipDataTable dataTable)
            {
                DataSetUser.MembershipRow newRow = (DataSetUser.MembershipRow)dataTable.NewRow();
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_GroupID_Is_Null) { newRow["GroupID"] = DBNull.Value; } else { newRow["GroupID"] = m_GroupID; }
                if (m_Position_Is_Null) { newRow["Position"] = DBNull.Value; } else { newRow["Position"] = m_Position; }
                if (m_CallDeliveryDisabled_Is_Null) { newRow["CallDeliveryDisabled"] = DBNull.Value; } else { newRow["CallDeliveryDisabled"] = m_CallDeliveryDisabled; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetUser.MembershipRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.MembershipRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_Position_Is_Null)
                    {
                        if (dataRow.IsNull("Position") || !TEnum.SameValue(m_Position, dataRow["Position"])) { dataRow["Position"] = m_Position; }
                    }
                    else if (SetNull && !dataRow.IsNull("Position"))
                    {
                        dataRow["Position"] = DBNull.Value;
                    }
                    if (!m_CallDeliveryDisabled_Is_Null)
                    {
                        if (dataRow.IsNull("CallDeliveryDisabled") || !TEnum.SameValue(m_CallDeliveryDisabled, dataRow["CallDeliveryDisabled"])) { dataRow["CallDeliveryDisabled"] = m_CallDeliveryDisabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("CallDeliveryDisabled"))
                    {
                        dataRow["CallDeliveryDisabled"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetUser.MembershipRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetUser.MembershipRow GetBoundDataRow(bool applyChanges)
            {
                DataSetUser.MembershipRow boundDataRow = (DataSetUser.MembershipRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TMembershipEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetUser GetBoundDataSet()
            {
                try
                {
                    return (DataSetUser)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TMembershipEntry is no longer valid.", false);
                }
            }

            public virtual DataSetUser.MembershipRow AddToDataSet(ref DataSetUser dataSet)
            {
                DataSetUser.MembershipRow newRow = CreateDataRow(dataSet.Membership);
                dataSet.Membership.Rows.Add(newRow);
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetUser.MembershipRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }

            public virtual void SetForeignKey(int valueUserID)
            {
                m_UserID = valueUserID;
                m_UserID_Is_Null = false;
            }
        }
    }
}
