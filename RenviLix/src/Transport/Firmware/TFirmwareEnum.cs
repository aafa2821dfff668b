using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Firmware
{
    /// <summary>
    /// Transfer list of the Firmware rows of a DataSetFirmware.
    /// </summary>
    [DataContract]
    public class TFirmwareEnum : TEnum
    {
        [DataMember] public TFirmwareEntry[] FirmwareEntries;
        [DataMember] public TFirmwareEntry[] FirmwareDeletedEntries;

        public TFirmwareEnum() : base() { }

        public TFirmwareEnum(DataSetFirmware dataSet) : this(dataSet, true) { }

        public TFirmwareEnum(DataSetFirmware dataSet, bool forUpdate) : this(dataSet.Firmware.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TFirmwareEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TFirmwareEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                objectList.Add(new TFirmwareEntry((DataSetFirmware.FirmwareRow)row, forUpdate));
            }
            FirmwareEntries = objectList.Cast<TFirmwareEntry>().ToArray();
            FirmwareDeletedEntries = new TFirmwareEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetFirmware ds)
        {
            foreach (TFirmwareEntry entry in FirmwareEntries)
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
            foreach (TFirmwareEntry entry in FirmwareDeletedEntries ?? new TFirmwareEntry[0])
            {
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        public virtual void Delete()
        {
            foreach (TFirmwareEntry entry in FirmwareEntries)
            {
                entry.Delete();
            }
            foreach (TFirmwareEntry entry in FirmwareDeletedEntries ?? new TFirmwareEntry[0])
            {
                entry.Delete();
            }
        }

        [DataContract]
        public class TFirmwareEntry
        {
            [DataMember] public Guid m_DataRowId;
            [DataMember] public int m_EntryID;
            [DataMember] public bool m_EntryID_Is_Null;
            [DataMember] public string m_PhoneID;
            [DataMember] public bool m_PhoneID_Is_Null;
            [DataMember] public string m_FirmwareFile;
            [DataMember] public bool m_FirmwareFile_Is_Null;
            [DataMember] public string m_FirmwareVersion;
            [DataMember] public bool m_FirmwareVersion_Is_Null;
            [DataMember] public bool m_Enabled;
            [DataMember] public bool m_Enabled_Is_Null;

            public TFirmwareEntry() : base() { }

            public TFirmwareEntry(DataSetFirmware.FirmwareRow dataRow) : this(dataRow, true) { }

            public TFirmwareEntry(DataSetFirmware.FirmwareRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetFirmware.FirmwareRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetFirmware.FirmwareRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                m_EntryID_Is_Null = dataRow.IsNull("EntryID");
                if (!m_EntryID_Is_Null) { m_EntryID = (int)dataRow["EntryID"]; }
                m_PhoneID_Is_Null = dataRow.IsNull("PhoneID");
                if (!m_PhoneID_Is_Null) { m_PhoneID = (string)dataRow["PhoneID"]; }
                m_FirmwareFile_Is_Null = dataRow.IsNull("FirmwareFile");
                if (!m_FirmwareFile_Is_Null) { m_FirmwareFile = (string)dataRow["FirmwareFile"]; }
                m_FirmwareVersion_Is_Null = dataRow.IsNull("FirmwareVersion");
                if (!m_FirmwareVersion_Is_Null) { m_FirmwareVersion = (string)dataRow["FirmwareVersion"]; }
                m_Enabled_Is_Null = dataRow.IsNull("Enabled");
                if (!m_Enabled_Is_Null) { m_Enabled = (bool)dataRow["Enabled"]; }
            }

            /// <summary>The new row gets no EntryID here: the table assigns it when the row is added.</summary>
            public virtual DataSetFirmware.FirmwareRow CreateDataRow(DataSetFirmware.FirmwareDataTable dataTable)
            {
                DataSetFirmware.FirmwareRow newRow = (DataSetFirmware.FirmwareRow)dataTable.NewRow();
                if (m_PhoneID_Is_Null) { newRow["PhoneID"] = DBNull.Value; } else { newRow["PhoneID"] = m_PhoneID; }
                if (m_FirmwareFile_Is_Null) { newRow["FirmwareFile"] = DBNull.Value; } else { newRow["FirmwareFile"] = m_FirmwareFile; }
                if (m_FirmwareVersion_Is_Null) { newRow["FirmwareVersion"] = DBNull.Value; } else { newRow["FirmwareVersion"] = m_FirmwareVersion; }
                if (m_Enabled_Is_Null) { newRow["Enabled"] = DBNull.Value; } else { newRow["Enabled"] = m_Enabled; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetFirmware.FirmwareRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetFirmware.FirmwareRow dataRow, bool SetNull)
            {
                try
                {
                    if (!m_PhoneID_Is_Null)
                    {
                        if (dataRow.IsNull("PhoneID") || !TEnum.SameValue(m_PhoneID, dataRow["PhoneID"])) { dataRow["PhoneID"] = m_PhoneID; }
                    }
                    else if (SetNull && !dataRow.IsNull("PhoneID"))
                    {
                        dataRow["PhoneID"] = DBNull.Value;
                    }
                    if (!m_FirmwareFile_Is_Null)
                    {
                        if (dataRow.IsNull("FirmwareFile") || !TEnum.SameValue(m_FirmwareFile, dataRow["FirmwareFile"])) { dataRow["FirmwareFile"] = m_FirmwareFile; }
                    }
                    else if (SetNull && !dataRow.IsNull("FirmwareFile"))
                    {
                        dataRow["FirmwareFile"] = DBNull.Value;
                    }
                    if (!m_FirmwareVersion_Is_Null)
                    {
                        if (dataRow.IsNull("FirmwareVersion") || !TEnum.SameValue(m_FirmwareVersion, dataRow["FirmwareVersion"])) { dataRow["FirmwareVersion"] = m_FirmwareVersion; }
                    }
                    else if (SetNull && !dataRow.IsNull("FirmwareVersion"))
                    {
                        dataRow["FirmwareVersion"] = DBNull.Value;
                    }
                    if (!m_Enabled_Is_Null)
                    {
                        if (dataRow.IsNull("Enabled") || !TEnum.SameValue(m_Enabled, dataRow["Enabled"])) { dataRow["Enabled"] = m_Enabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("Enabled"))
                    {
                        dataRow["Enabled"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    dataRow.RejectChanges();
                    throw;
                }
            }

            public virtual DataSetFirmware.FirmwareRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetFirmware.FirmwareRow GetBoundDataRow(bool applyChanges)
            {
                DataSetFirmware.FirmwareRow boundDataRow = (DataSetFirmware.FirmwareRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TFirmwareEntry is no longer valid.", false);
                }
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetFirmware GetBoundDataSet()
            {
                try
                {
                    return (DataSetFirmware)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TFirmwareEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetFirmware.FirmwareRow AddToDataSet(ref DataSetFirmware dataSet)
            {
                DataSetFirmware.FirmwareRow newRow = CreateDataRow(dataSet.Firmware);
                dataSet.Firmware.Rows.Add(newRow);
                m_EntryID = (int)newRow["EntryID"];
                return newRow;
            }

            public virtual void Delete()
            {
                DataSetFirmware.FirmwareRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
