using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// Transfer list of the UserEmailAddresses rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TUserEmailAddressesEnum : TEnum
    {
        [DataMember] public TUserEmailAddressesEntry[] UserEmailAddressesEntries;
        [DataMember] public TUserEmailAddressesEntry[] UserEmailAddressesDeletedEntries;

        public TUserEmailAddressesEnum() : base() { }

        public TUserEmailAddressesEnum(DataSetUser dataSet) : this(dataSet, true) { }

        public TUserEmailAddressesEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.UserEmailAddresses.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserEmailAddressesEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TUserEmailAddressesEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TUserEmailAddressesEntry((DataSetUser.UserEmailAddressesRow)row, forUpdate));
            }
            UserEmailAddressesEntries = objectList.Cast<TUserEmailAddressesEntry>().ToArray();
            UserEmailAddressesDeletedEntries = new TUserEmailAddressesEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetUser ds)
        {
            foreach (TUserEmailAddressesEntry entry in UserEmailAddressesEntries)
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
            foreach (TUserEmailAddressesEntry entry in UserEmailAddressesDeletedEntries ?? new TUserEmailAddressesEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TUserEmailAddressesEntry entry in UserEmailAddressesEntries)
            {
                entry.Delete();
            }
            foreach (TUserEmailAddressesEntry entry in UserEmailAddressesDeletedEntries ?? new TUserEmailAddressesEntry[0])
            {
                entry.Delete();
            }
        }

        public virtual void SetForeignKey(int valueUserID)
        {
            foreach (TUserEmailAddressesEntry entry in UserEmailAddressesEntries)
            {
                entry.SetForeignKey(valueUserID);
            }
        }

        [DataContract]
        public class TUserEmailAddressesEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public string m_Address;
            [DataMember] public bool m_Address_Is_Null;
            [DataMember] public short m_Type;
            [DataMember] public bool m_Type_Is_Null;

            public TUserEmailAddressesEntry() : base() { }

            public TUserEmailAddressesEntry(DataSetUser.UserEmailAddressesRow dataRow) : this(dataRow, true) { }

            public TUserEmailAddressesEntry(DataSetUser.UserEmailAddressesRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetUser.UserEmailAddressesRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetUser.UserEmailAddressesRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Address_Is_Null = dataRow.IsNull("Address");
                if (!m_Address_Is_Null) { m_Address = (string)dataRow["Address"]; }
                m_Type_Is_Null = dataRow.IsNull("Type");
                if (!m_Type_Is_Null) { m_Type = (short)dataRow["Type"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetUser.UserEmailAddressesRow CreateDataRow(DataSetUser.UserEmailAddressesDataTable dataTable)
            {
                DataSetUser.UserEmailAddressesRow newRow = (DataSetUser.UserEmailAddressesRow)dataTable.NewRow();
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_Address_Is_Null) { newRow["Address"] = DBNull.Value; } else { newRow["Address"] = m_Address; }
                if (m_Type_Is_Null) { newRow["Type"] = DBNull.Value; } else { newRow["Type"] = m_Type; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetUser.UserEmailAddressesRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.UserEmailAddressesRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_UserID_Is_Null)
                    {
                        if (dataRow.IsNull("UserID") || !TEnum.SameValue(m_UserID, dataRow["UserID"])) { dataRow["UserID"] = m_UserID; }
                    }
                    else if (SetNull && !dataRow.IsNull("UserID"))
                    {
                        dataRow["UserID"] = DBNull.Value;
                    }
                    if (!m_Address_Is_Null)
                    {
                        if (dataRow.IsNull("Address") || !TEnum.SameValue(m_Address, dataRow["Address"])) { dataRow["Address"] = m_Address; }
                    }
                    else if (SetNull && !dataRow.IsNull("Address"))
                    {
                        dataRow["Address"] = DBNull.Value;
                    }
                    if (!m_Type_Is_Null)
                    {
                        if (dataRow.IsNull("Type") || !TEnum.SameValue(m_Type, dataRow["Type"])) { dataRow["Type"] = m_Type; }
                    }
                    else if (SetNull && !dataRow.IsNull("Type"))
                    {
                        dataRow["Type"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetUser.UserEmailAddressesRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetUser.UserEmailAddressesRow GetBoundDataRow(bool applyChanges)
            {
                DataSetUser.UserEmailAddressesRow boundDataRow = (DataSetUser.UserEmailAddressesRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TUserEmailAddressesEntry is no longer valid.", false);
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
                    throw new SDBConcurrencyException("TUserEmailAddressesEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetUser.UserEmailAddressesRow AddToDataSet(ref DataSetUser dataSet)
            {
                DataSetUser.UserEmailAddressesRow newRow = CreateDataRow(dataSet.UserEmailAddresses);
                dataSet.UserEmailAddresses.Rows.Add(newRow);
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetUser.UserEmailAddressesRow boundDataRow = GetBoundDataRow();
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
