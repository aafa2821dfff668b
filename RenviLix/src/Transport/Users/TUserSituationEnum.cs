using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Users
{
    /// <summary>
    /// Transfer list of the UserSituations rows of a DataSetUser.
    /// </summary>
    [DataContract]
    public class TUserSituationEnum : TEnum
    {
        [DataMember] public TUserSituationEntry[] UserSituationsEntries;
        [DataMember] public TUserSituationEntry[] UserSituationsDeletedEntries;

        public TUserSituationEnum() : base() { }

        public TUserSituationEnum(DataSetUser dataSet) : this(dataSet, true) { }

        public TUserSituationEnum(DataSetUser dataSet, bool forUpdate) : this(dataSet.UserSituations.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TUserSituationEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TUserSituationEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TUserSituationEntry((DataSetUser.UserSituationsRow)row, forUpdate));
            }
            UserSituationsEntries = objectList.Cast<TUserSituationEntry>().ToArray();
            UserSituationsDeletedEntries = new TUserSituationEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetUser ds)
        {
            foreach (TUserSituationEntry entry in UserSituationsEntries)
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
            foreach (TUserSituationEntry entry in UserSituationsDeletedEntries ?? new TUserSituationEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TUserSituationEntry entry in UserSituationsEntries)
            {
                entry.Delete();
            }
            foreach (TUserSituationEntry entry in UserSituationsDeletedEntries ?? new TUserSituationEntry[0])
            {
                entry.Delete();
            }
        }

        public virtual void SetForeignKey(int valueUserID)
        {
            foreach (TUserSituationEntry entry in UserSituationsEntries)
            {
                entry.SetForeignKey(valueUserID);
            }
        }

        [DataContract]
        public class TUserSituationEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public int m_UserID;
            [DataMember] public bool m_UserID_Is_Null;
            [DataMember] public int m_Situation;
            [DataMember] public bool m_Situation_Is_Null;
            [DataMember] public string m_Number;
            [DataMember] public bool m_Number_Is_Null;

            public TUserSituationEntry() : base() { }

            public TUserSituationEntry(DataSetUser.UserSituationsRow dataRow) : this(dataRow, true) { }

            public TUserSituationEntry(DataSetUser.UserSituationsRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetUser.UserSituationsRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetUser.UserSituationsRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_UserID_Is_Null = dataRow.IsNull("UserID");
                if (!m_UserID_Is_Null) { m_UserID = (int)dataRow["UserID"]; }
                m_Situation_Is_Null = dataRow.IsNull("Situation");
                if (!m_Situation_Is_Null) { m_Situation = (int)dataRow["Situation"]; }
                m_Number_Is_Null = dataRow.IsNull("Number");
                if (!m_Number_Is_Null) { m_Number = (string)dataRow["Number"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetUser.UserSituationsRow CreateDataRow(DataSetUser.UserSituationsDataTable dataTable)
            {
                DataSetUser.UserSituationsRow newRow = (DataSetUser.UserSituationsRow)dataTable.NewRow();
                if (m_UserID_Is_Null) { newRow["UserID"] = DBNull.Value; } else { newRow["UserID"] = m_UserID; }
                if (m_Situation_Is_Null) { newRow["Situation"] = DBNull.Value; } else { newRow["Situation"] = m_Situation; }
                if (m_Number_Is_Null) { newRow["Number"] = DBNull.Value; } else { newRow["Number"] = m_Number; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetUser.UserSituationsRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetUser.UserSituationsRow dataRow, bool SetNull)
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
                    if (!m_Situation_Is_Null)
                    {
                        if (dataRow.IsNull("Situation") || !TEnum.SameValue(m_Situation, dataRow["Situation"])) { dataRow["Situation"] = m_Situation; }
                    }
                    else if (SetNull && !dataRow.IsNull("Situation"))
                    {
                        dataRow["Situation"] = DBNull.Value;
                    }
                    if (!m_Number_Is_Null)
                    {
                        if (dataRow.IsNull("Number") || !TEnum.SameValue(m_Number, dataRow["Number"])) { dataRow["Number"] = m_Number; }
                    }
                    else if (SetNull && !dataRow.IsNull("Number"))
                    {
                        dataRow["Number"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetUser.UserSituationsRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetUser.UserSituationsRow GetBoundDataRow(bool applyChanges)
            {
                DataSetUser.UserSituationsRow boundDataRow = (DataSetUser.UserSituationsRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TUserSituationEntry is no longer valid.", false);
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
                    throw new SDBConcurrencyException("TUserSituationEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetUser.UserSituationsRow AddToDataSet(ref DataSetUser dataSet)
            {
                DataSetUser.UserSituationsRow newRow = CreateDataRow(dataSet.UserSituations);
                dataSet.UserSituations.Rows.Add(newRow);
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetUser.UserSituationsRow boundDataRow = GetBoundDataRow();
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
