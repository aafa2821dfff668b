/*
 * Copies the Port rows of a DataSetPortBundle, with their PortParameters child rows, into
 * serializable transfer objects and writes them back, one level below the PortBundle list.
 * TPortBundleEntry builds a TPortEnum from each bundle's FK_PortBundle_Port child rows. When it
 * adds a new bundle row, it calls SetForeignKey on that list and then UpdateDataSet. Reading goes
 * from the constructor to TPortEntry.Init. Writing goes from UpdateDataSet either to AddToDataSet
 * or to GetBoundDataRow and then ExecuteChanges, and each path hands the data set on to the
 * TPortParameterEnum. PortBundleID is an ordinary column on this level: SetForeignKey sets it on
 * the entry, and CreateDataRow or ExecuteChanges writes it into the row.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.PortBundle
{
    /// <summary>
    /// Transfer list of the Port rows of a DataSetPortBundle.
    /// </summary>
    [DataContract]
    public class TPortEnum : TEnum
    {
        /// <summary>
        /// Ports to add or update, processed in array order. SetForeignKey walks only this list.
        /// </summary>
        [DataMember] public TPortEntry[] PortEntries;
        /// <summary>
        /// Ports to remove. UpdateDataSet and Delete treat null as an empty list, and SetForeignKey
        /// never touches these entries.
        /// </summary>
        [DataMember] public TPortEntry[] PortDeletedEntries;

        public TPortEnum() : base() { }

        public TPortEnum(DataSetPortBundle dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Reads the whole Port table in table order, across all bundles. TPortBundleEntry instead
        /// passes the child rows of a single bundle to the DataRow[] constructor.
        /// </summary>
        public TPortEnum(DataSetPortBundle dataSet, bool forUpdate) : this(dataSet.Port.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TPortEnum(DataRow[] rows, bool forUpdate)
        {
            // Rows come either from GetChildRows of a PortBundle row or from the Port table. Each
            // must be a PortRow, or the cast below throws InvalidCastException. With no rows,
            // nothing is added here.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TPortEntry((DataSetPortBundle.PortRow)row, forUpdate));
            }
            // ToArray takes a copy of the inherited objectList, so the array and the list do not
            // share later changes.
            PortEntries = objectList.Cast<TPortEntry>().ToArray();
            // Starts as an empty array, so a round trip that names no ports to remove deletes
            // none.
            PortDeletedEntries = new TPortEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetPortBundle ds)
        {
            // Every entry in PortEntries is added or updated before any deletion runs. Example: a
            // bundle with two bound ports and one new port updates two rows, then adds a third.
            // The new row carries whatever PortBundleID SetForeignKey gave its entry.
            foreach (TPortEntry entry in PortEntries)
            {
                // Guid.Empty marks an entry with no row, made with forUpdate false or with the
                // parameterless constructor. It is added as a new row.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // Called only for its side effects: the entry, including its parameter list,
                    // is applied to the bound row. A detached row makes it throw
                    // SDBConcurrencyException.
                    entry.GetBoundDataRow();
                }
            }
            foreach (TPortEntry entry in PortDeletedEntries ?? new TPortEntry[0])
            {
                // Unbound entries in the deleted list have no row to remove, so they are skipped.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Every entry in both lists goes through TPortEntry.Delete. That call applies the entry
        /// through GetBoundDataRow() before it removes the parameter rows and the port row.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TPortEntry entry in PortEntries)
            {
                entry.Delete();
            }
            foreach (TPortEntry entry in PortDeletedEntries ?? new TPortEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// Only the entries change here; the rows change when UpdateDataSet runs next.
        /// TPortBundleEntry.AddToDataSet relies on this order, calling this method with the key of
        /// the bundle row it has just added.
        /// </summary>
        public virtual void SetForeignKey(int valuePortBundleID)
        {
            foreach (TPortEntry entry in PortEntries)
            {
                entry.SetForeignKey(valuePortBundleID);
            }
        }

        /// <summary>
        /// One Port row as serializable fields. Every nullable column is a value field paired with
        /// an _Is_Null flag, and the flag wins: while it is true, the value field is ignored when
        /// rows are written.
        /// </summary>
        [DataContract]
        public class TPortEntry
        {
            /// <summary>
            /// DataRowStore key of the bound row. It stays Guid.Empty when the entry has no row.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// List built from this port's FK_Port_PortParameters child rows. ExecuteChanges,
            /// AddToDataSet and Delete skip it when it is null.
            /// </summary>
            [DataMember] public TPortParameterEnum m_TPortParameterEnum;
            /// <summary>
            /// Key of the port. Init sets it, and AddToDataSet sets it again after the table
            /// assigns it, but it is never written into a row.
            /// </summary>
            [DataMember] public int m_PortID;
            [DataMember] public bool m_PortID_Is_Null;
            /// <summary>
            /// Foreign key to the owning PortBundle row. Unlike PortID, it is written by
            /// CreateDataRow and ExecuteChanges, and SetForeignKey can replace it.
            /// </summary>
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_Host;
            [DataMember] public bool m_Host_Is_Null;
            [DataMember] public byte m_NonMatchingNumberBehavior;
            [DataMember] public bool m_NonMatchingNumberBehavior_Is_Null;
            [DataMember] public string m_NonMatchingNumberCallingNumber;
            [DataMember] public bool m_NonMatchingNumberCallingNumber_Is_Null;
            [DataMember] public int m_MaxIncommingCalls;
            [DataMember] public bool m_MaxIncommingCalls_Is_Null;
            [DataMember] public int m_MaxOutgoingCalls;
            [DataMember] public bool m_MaxOutgoingCalls_Is_Null;
            [DataMember] public int m_MaxCalls;
            [DataMember] public bool m_MaxCalls_Is_Null;
            [DataMember] public bool m_Enabled;
            [DataMember] public bool m_Enabled_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public bool m_CodecG711;
            [DataMember] public bool m_CodecG711_Is_Null;
            [DataMember] public bool m_CodecG729;
            [DataMember] public bool m_CodecG729_Is_Null;
            [DataMember] public bool m_CodecT38;
            [DataMember] public bool m_CodecT38_Is_Null;
            [DataMember] public bool m_CodecG722;
            [DataMember] public bool m_CodecG722_Is_Null;
            [DataMember] public int m_SiteConnectionType;
            [DataMember] public bool m_SiteConnectionType_Is_Null;
            [DataMember] public int m_TransportDataType;
            [DataMember] public bool m_TransportDataType_Is_Null;
            [DataMember] public int m_SyncDataType;
            [DataMember] public bool m_SyncDataType_Is_Null;
            [DataMember] public short m_MediaEncryptionType;
            [DataMember] public bool m_MediaEncryptionType_Is_Null;
            [DataMember] public bool m_CodecTransparent;
            [DataMember] public bool m_CodecTransparent_Is_Null;
            [DataMember] public bool m_NoSupportOfInitialInvitesWithG711AndT38;
            [DataMember] public bool m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null;
            [DataMember] public bool m_SupportsFaxmethod3;
            [DataMember] public bool m_SupportsFaxmethod3_Is_Null;
            [DataMember] public bool m_CodecG711_A_law;
            [DataMember] public bool m_CodecG711_A_law_Is_Null;
            [DataMember] public short m_CodecPreferenceMode;
            [DataMember] public bool m_CodecPreferenceMode_Is_Null;

            public TPortEntry() : base() { }

            public TPortEntry(DataSetPortBundle.PortRow dataRow) : this(dataRow, true) { }

            public TPortEntry(DataSetPortBundle.PortRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetPortBundle.PortRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetPortBundle.PortRow dataRow, bool forUpdate)
            {
                // The returned id is what GetBoundDataRow, GetBoundDataSet and Delete later use to
                // find this row. Guid.Empty leaves the entry unbound.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Each flag is read first, so a DBNull value is never unboxed. The casts need the
                // column's exact stored type: NonMatchingNumberBehavior must hold a byte, and
                // MediaEncryptionType and CodecPreferenceMode must hold a short, or
                // InvalidCastException follows.
                m_PortID_Is_Null = dataRow.IsNull("PortID");
                if (!m_PortID_Is_Null) { m_PortID = (int)dataRow["PortID"]; }
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_Host_Is_Null = dataRow.IsNull("Host");
                if (!m_Host_Is_Null) { m_Host = (string)dataRow["Host"]; }
                m_NonMatchingNumberBehavior_Is_Null = dataRow.IsNull("NonMatchingNumberBehavior");
                if (!m_NonMatchingNumberBehavior_Is_Null) { m_NonMatchingNumberBehavior = (byte)dataRow["NonMatchingNumberBehavior"]; }
                m_NonMatchingNumberCallingNumber_Is_Null = dataRow.IsNull("NonMatchingNumberCallingNumber");
                if (!m_NonMatchingNumberCallingNumber_Is_Null) { m_NonMatchingNumberCallingNumber = (string)dataRow["NonMatchingNumberCallingNumber"]; }
                m_MaxIncommingCalls_Is_Null = dataRow.IsNull("MaxIncommingCalls");
                if (!m_MaxIncommingCalls_Is_Null) { m_MaxIncommingCalls = (int)dataRow["MaxIncommingCalls"]; }
                m_MaxOutgoingCalls_Is_Null = dataRow.IsNull("MaxOutgoingCalls");
                if (!m_MaxOutgoingCalls_Is_Null) { m_MaxOutgoingCalls = (int)dataRow["MaxOutgoingCalls"]; }
                m_MaxCalls_Is_Null = dataRow.IsNull("MaxCalls");
                if (!m_MaxCalls_Is_Null) { m_MaxCalls = (int)dataRow["MaxCalls"]; }
                m_Enabled_Is_Null = dataRow.IsNull("Enabled");
                if (!m_Enabled_Is_Null) { m_Enabled = (bool)dataRow["Enabled"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_CodecG711_Is_Null = dataRow.IsNull("CodecG711");
                if (!m_CodecG711_Is_Null) { m_CodecG711 = (bool)dataRow["CodecG711"]; }
                m_CodecG729_Is_Null = dataRow.IsNull("CodecG729");
                if (!m_CodecG729_Is_Null) { m_CodecG729 = (bool)dataRow["CodecG729"]; }
                m_CodecT38_Is_Null = dataRow.IsNull("CodecT38");
                if (!m_CodecT38_Is_Null) { m_CodecT38 = (bool)dataRow["CodecT38"]; }
                m_CodecG722_Is_Null = dataRow.IsNull("CodecG722");
                if (!m_CodecG722_Is_Null) { m_CodecG722 = (bool)dataRow["CodecG722"]; }
                m_SiteConnectionType_Is_Null = dataRow.IsNull("SiteConnectionType");
                if (!m_SiteConnectionType_Is_Null) { m_SiteConnectionType = (int)dataRow["SiteConnectionType"]; }
                m_TransportDataType_Is_Null = dataRow.IsNull("TransportDataType");
                if (!m_TransportDataType_Is_Null) { m_TransportDataType = (int)dataRow["TransportDataType"]; }
                m_SyncDataType_Is_Null = dataRow.IsNull("SyncDataType");
                if (!m_SyncDataType_Is_Null) { m_SyncDataType = (int)dataRow["SyncDataType"]; }
                m_MediaEncryptionType_Is_Null = dataRow.IsNull("MediaEncryptionType");
                if (!m_MediaEncryptionType_Is_Null) { m_MediaEncryptionType = (short)dataRow["MediaEncryptionType"]; }
                m_CodecTransparent_Is_Null = dataRow.IsNull("CodecTransparent");
                if (!m_CodecTransparent_Is_Null) { m_CodecTransparent = (bool)dataRow["CodecTransparent"]; }
                m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null = dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38");
                if (!m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null) { m_NoSupportOfInitialInvitesWithG711AndT38 = (bool)dataRow["NoSupportOfInitialInvitesWithG711AndT38"]; }
                m_SupportsFaxmethod3_Is_Null = dataRow.IsNull("SupportsFaxmethod3");
                if (!m_SupportsFaxmethod3_Is_Null) { m_SupportsFaxmethod3 = (bool)dataRow["SupportsFaxmethod3"]; }
                m_CodecG711_A_law_Is_Null = dataRow.IsNull("CodecG711_A_law");
                if (!m_CodecG711_A_law_Is_Null) { m_CodecG711_A_law = (bool)dataRow["CodecG711_A_law"]; }
                m_CodecPreferenceMode_Is_Null = dataRow.IsNull("CodecPreferenceMode");
                if (!m_CodecPreferenceMode_Is_Null) { m_CodecPreferenceMode = (short)dataRow["CodecPreferenceMode"]; }
                // The forUpdate choice reaches the parameter list unchanged, so parameters are
                // bound exactly when their port is. GetChildRows throws if the data set defines no
                // relation with this name.
                m_TPortParameterEnum = new TPortParameterEnum(dataRow.GetChildRows("FK_Port_PortParameters"), forUpdate);
            }

            /// <summary>The new row gets no PortID here: the table assigns it when the row is added.</summary>
            public virtual DataSetPortBundle.PortRow CreateDataRow(DataSetPortBundle.PortDataTable dataTable)
            {
                // The row comes from NewRow with the table's defaults and is not yet in the table.
                // PortBundleID is copied from the entry, so under a newly added bundle it is the
                // value SetForeignKey just set. Example: after SetForeignKey(7) the new row gets
                // PortBundleID 7; if the flag were still true, the column would get DBNull.
                DataSetPortBundle.PortRow newRow = (DataSetPortBundle.PortRow)dataTable.NewRow();
                if (m_PortBundleID_Is_Null) { newRow["PortBundleID"] = DBNull.Value; } else { newRow["PortBundleID"] = m_PortBundleID; }
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_Host_Is_Null) { newRow["Host"] = DBNull.Value; } else { newRow["Host"] = m_Host; }
                if (m_NonMatchingNumberBehavior_Is_Null) { newRow["NonMatchingNumberBehavior"] = DBNull.Value; } else { newRow["NonMatchingNumberBehavior"] = m_NonMatchingNumberBehavior; }
                if (m_NonMatchingNumberCallingNumber_Is_Null) { newRow["NonMatchingNumberCallingNumber"] = DBNull.Value; } else { newRow["NonMatchingNumberCallingNumber"] = m_NonMatchingNumberCallingNumber; }
                if (m_MaxIncommingCalls_Is_Null) { newRow["MaxIncommingCalls"] = DBNull.Value; } else { newRow["MaxIncommingCalls"] = m_MaxIncommingCalls; }
                if (m_MaxOutgoingCalls_Is_Null) { newRow["MaxOutgoingCalls"] = DBNull.Value; } else { newRow["MaxOutgoingCalls"] = m_MaxOutgoingCalls; }
                if (m_MaxCalls_Is_Null) { newRow["MaxCalls"] = DBNull.Value; } else { newRow["MaxCalls"] = m_MaxCalls; }
                if (m_Enabled_Is_Null) { newRow["Enabled"] = DBNull.Value; } else { newRow["Enabled"] = m_Enabled; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                if (m_CodecG711_Is_Null) { newRow["CodecG711"] = DBNull.Value; } else { newRow["CodecG711"] = m_CodecG711; }
                if (m_CodecG729_Is_Null) { newRow["CodecG729"] = DBNull.Value; } else { newRow["CodecG729"] = m_CodecG729; }
                if (m_CodecT38_Is_Null) { newRow["CodecT38"] = DBNull.Value; } else { newRow["CodecT38"] = m_CodecT38; }
                if (m_CodecG722_Is_Null) { newRow["CodecG722"] = DBNull.Value; } else { newRow["CodecG722"] = m_CodecG722; }
                if (m_SiteConnectionType_Is_Null) { newRow["SiteConnectionType"] = DBNull.Value; } else { newRow["SiteConnectionType"] = m_SiteConnectionType; }
                if (m_TransportDataType_Is_Null) { newRow["TransportDataType"] = DBNull.Value; } else { newRow["TransportDataType"] = m_TransportDataType; }
                if (m_SyncDataType_Is_Null) { newRow["SyncDataType"] = DBNull.Value; } else { newRow["SyncDataType"] = m_SyncDataType; }
                if (m_MediaEncryptionType_Is_Null) { newRow["MediaEncryptionType"] = DBNull.Value; } else { newRow["MediaEncryptionType"] = m_MediaEncryptionType; }
                if (m_CodecTransparent_Is_Null) { newRow["CodecTransparent"] = DBNull.Value; } else { newRow["CodecTransparent"] = m_CodecTransparent; }
                if (m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null) { newRow["NoSupportOfInitialInvitesWithG711AndT38"] = DBNull.Value; } else { newRow["NoSupportOfInitialInvitesWithG711AndT38"] = m_NoSupportOfInitialInvitesWithG711AndT38; }
                if (m_SupportsFaxmethod3_Is_Null) { newRow["SupportsFaxmethod3"] = DBNull.Value; } else { newRow["SupportsFaxmethod3"] = m_SupportsFaxmethod3; }
                if (m_CodecG711_A_law_Is_Null) { newRow["CodecG711_A_law"] = DBNull.Value; } else { newRow["CodecG711_A_law"] = m_CodecG711_A_law; }
                if (m_CodecPreferenceMode_Is_Null) { newRow["CodecPreferenceMode"] = DBNull.Value; } else { newRow["CodecPreferenceMode"] = m_CodecPreferenceMode; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortRow dataRow, bool SetNull)
            {
                // Read before the try block, so the parameter list updates the same data set this
                // row belongs to.
                DataSetPortBundle dataSet = (DataSetPortBundle)dataRow.Table.DataSet;
                try
                {
                    // PortBundleID is compared like any other column. A bound port whose entry now
                    // names another bundle gets the new parent written here. Example: the entry
                    // holds 7 and the row holds 3, so 7 is written and the row becomes Modified.
                    if (!m_PortBundleID_Is_Null)
                    {
                        if (dataRow.IsNull("PortBundleID") || !TEnum.SameValue(m_PortBundleID, dataRow["PortBundleID"])) { dataRow["PortBundleID"] = m_PortBundleID; }
                    }
                    else if (SetNull && !dataRow.IsNull("PortBundleID"))
                    {
                        dataRow["PortBundleID"] = DBNull.Value;
                    }
                    if (!m_Name_Is_Null)
                    {
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_Host_Is_Null)
                    {
                        if (dataRow.IsNull("Host") || !TEnum.SameValue(m_Host, dataRow["Host"])) { dataRow["Host"] = m_Host; }
                    }
                    else if (SetNull && !dataRow.IsNull("Host"))
                    {
                        dataRow["Host"] = DBNull.Value;
                    }
                    if (!m_NonMatchingNumberBehavior_Is_Null)
                    {
                        if (dataRow.IsNull("NonMatchingNumberBehavior") || !TEnum.SameValue(m_NonMatchingNumberBehavior, dataRow["NonMatchingNumberBehavior"])) { dataRow["NonMatchingNumberBehavior"] = m_NonMatchingNumberBehavior; }
                    }
                    else if (SetNull && !dataRow.IsNull("NonMatchingNumberBehavior"))
                    {
                        dataRow["NonMatchingNumberBehavior"] = DBNull.Value;
                    }
                    if (!m_NonMatchingNumberCallingNumber_Is_Null)
                    {
                        if (dataRow.IsNull("NonMatchingNumberCallingNumber") || !TEnum.SameValue(m_NonMatchingNumberCallingNumber, dataRow["NonMatchingNumberCallingNumber"])) { dataRow["NonMatchingNumberCallingNumber"] = m_NonMatchingNumberCallingNumber; }
                    }
                    else if (SetNull && !dataRow.IsNull("NonMatchingNumberCallingNumber"))
                    {
                        dataRow["NonMatchingNumberCallingNumber"] = DBNull.Value;
                    }
                    // The pattern is the same for every column: assign only when the row is null
                    // or TEnum.SameValue reports a difference. A port whose values all match
                    // therefore stays Unchanged.
                    if (!m_MaxIncommingCalls_Is_Null)
                    {
                        if (dataRow.IsNull("MaxIncommingCalls") || !TEnum.SameValue(m_MaxIncommingCalls, dataRow["MaxIncommingCalls"])) { dataRow["MaxIncommingCalls"] = m_MaxIncommingCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxIncommingCalls"))
                    {
                        dataRow["MaxIncommingCalls"] = DBNull.Value;
                    }
                    if (!m_MaxOutgoingCalls_Is_Null)
                    {
                        if (dataRow.IsNull("MaxOutgoingCalls") || !TEnum.SameValue(m_MaxOutgoingCalls, dataRow["MaxOutgoingCalls"])) { dataRow["MaxOutgoingCalls"] = m_MaxOutgoingCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxOutgoingCalls"))
                    {
                        dataRow["MaxOutgoingCalls"] = DBNull.Value;
                    }
                    if (!m_MaxCalls_Is_Null)
                    {
                        if (dataRow.IsNull("MaxCalls") || !TEnum.SameValue(m_MaxCalls, dataRow["MaxCalls"])) { dataRow["MaxCalls"] = m_MaxCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxCalls"))
                    {
                        dataRow["MaxCalls"] = DBNull.Value;
                    }
                    if (!m_Enabled_Is_Null)
                    {
                        if (dataRow.IsNull("Enabled") || !TEnum.SameValue(m_Enabled, dataRow["Enabled"])) { dataRow["Enabled"] = m_Enabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("Enabled"))
                    {
                        dataRow["Enabled"] = DBNull.Value;
                    }
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
                    }
                    if (!m_CodecG711_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG711") || !TEnum.SameValue(m_CodecG711, dataRow["CodecG711"])) { dataRow["CodecG711"] = m_CodecG711; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG711"))
                    {
                        dataRow["CodecG711"] = DBNull.Value;
                    }
                    if (!m_CodecG729_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG729") || !TEnum.SameValue(m_CodecG729, dataRow["CodecG729"])) { dataRow["CodecG729"] = m_CodecG729; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG729"))
                    {
                        dataRow["CodecG729"] = DBNull.Value;
                    }
                    if (!m_CodecT38_Is_Null)
                    {
                        if (dataRow.IsNull("CodecT38") || !TEnum.SameValue(m_CodecT38, dataRow["CodecT38"])) { dataRow["CodecT38"] = m_CodecT38; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecT38"))
                    {
                        dataRow["CodecT38"] = DBNull.Value;
                    }
                    if (!m_CodecG722_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG722") || !TEnum.SameValue(m_CodecG722, dataRow["CodecG722"])) { dataRow["CodecG722"] = m_CodecG722; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG722"))
                    {
                        dataRow["CodecG722"] = DBNull.Value;
                    }
                    if (!m_SiteConnectionType_Is_Null)
                    {
                        if (dataRow.IsNull("SiteConnectionType") || !TEnum.SameValue(m_SiteConnectionType, dataRow["SiteConnectionType"])) { dataRow["SiteConnectionType"] = m_SiteConnectionType; }
                    }
                    else if (SetNull && !dataRow.IsNull("SiteConnectionType"))
                    {
                        dataRow["SiteConnectionType"] = DBNull.Value;
                    }
                    if (!m_TransportDataType_Is_Null)
                    {
                        if (dataRow.IsNull("TransportDataType") || !TEnum.SameValue(m_TransportDataType, dataRow["TransportDataType"])) { dataRow["TransportDataType"] = m_TransportDataType; }
                    }
                    else if (SetNull && !dataRow.IsNull("TransportDataType"))
                    {
                        dataRow["TransportDataType"] = DBNull.Value;
                    }
                    if (!m_SyncDataType_Is_Null)
                    {
                        if (dataRow.IsNull("SyncDataType") || !TEnum.SameValue(m_SyncDataType, dataRow["SyncDataType"])) { dataRow["SyncDataType"] = m_SyncDataType; }
                    }
                    else if (SetNull && !dataRow.IsNull("SyncDataType"))
                    {
                        dataRow["SyncDataType"] = DBNull.Value;
                    }
                    if (!m_MediaEncryptionType_Is_Null)
                    {
                        if (dataRow.IsNull("MediaEncryptionType") || !TEnum.SameValue(m_MediaEncryptionType, dataRow["MediaEncryptionType"])) { dataRow["MediaEncryptionType"] = m_MediaEncryptionType; }
                    }
                    else if (SetNull && !dataRow.IsNull("MediaEncryptionType"))
                    {
                        dataRow["MediaEncryptionType"] = DBNull.Value;
                    }
                    if (!m_CodecTransparent_Is_Null)
                    {
                        if (dataRow.IsNull("CodecTransparent") || !TEnum.SameValue(m_CodecTransparent, dataRow["CodecTransparent"])) { dataRow["CodecTransparent"] = m_CodecTransparent; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecTransparent"))
                    {
                        dataRow["CodecTransparent"] = DBNull.Value;
                    }
                    if (!m_NoSupportOfInitialInvitesWithG711AndT38_Is_Null)
                    {
                        if (dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38") || !TEnum.SameValue(m_NoSupportOfInitialInvitesWithG711AndT38, dataRow["NoSupportOfInitialInvitesWithG711AndT38"])) { dataRow["NoSupportOfInitialInvitesWithG711AndT38"] = m_NoSupportOfInitialInvitesWithG711AndT38; }
                    }
                    else if (SetNull && !dataRow.IsNull("NoSupportOfInitialInvitesWithG711AndT38"))
                    {
                        dataRow["NoSupportOfInitialInvitesWithG711AndT38"] = DBNull.Value;
                    }
                    if (!m_SupportsFaxmethod3_Is_Null)
                    {
                        if (dataRow.IsNull("SupportsFaxmethod3") || !TEnum.SameValue(m_SupportsFaxmethod3, dataRow["SupportsFaxmethod3"])) { dataRow["SupportsFaxmethod3"] = m_SupportsFaxmethod3; }
                    }
                    else if (SetNull && !dataRow.IsNull("SupportsFaxmethod3"))
                    {
                        dataRow["SupportsFaxmethod3"] = DBNull.Value;
                    }
                    if (!m_CodecG711_A_law_Is_Null)
                    {
                        if (dataRow.IsNull("CodecG711_A_law") || !TEnum.SameValue(m_CodecG711_A_law, dataRow["CodecG711_A_law"])) { dataRow["CodecG711_A_law"] = m_CodecG711_A_law; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecG711_A_law"))
                    {
                        dataRow["CodecG711_A_law"] = DBNull.Value;
                    }
                    if (!m_CodecPreferenceMode_Is_Null)
                    {
                        if (dataRow.IsNull("CodecPreferenceMode") || !TEnum.SameValue(m_CodecPreferenceMode, dataRow["CodecPreferenceMode"])) { dataRow["CodecPreferenceMode"] = m_CodecPreferenceMode; }
                    }
                    else if (SetNull && !dataRow.IsNull("CodecPreferenceMode"))
                    {
                        dataRow["CodecPreferenceMode"] = DBNull.Value;
                    }
                    // The parameter list runs only after every Port column has been set. It finds
                    // its own rows by its own ids in the shared data set.
                    if (m_TPortParameterEnum != null) { m_TPortParameterEnum.UpdateDataSet(ref dataSet); }
                }
                catch (Exception)
                {
                    // Undoes all pending changes on this port row since its last AcceptChanges,
                    // not only the ones made in this call. A row in the Added state leaves the
                    // table. Parameter rows already changed are not reverted by this call.
                    dataRow.RejectChanges();
                    // throw; keeps the original exception and its stack trace for the caller after
                    // the rollback.
                    throw;
                }
            }

            public virtual DataSetPortBundle.PortRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetPortBundle.PortRow GetBoundDataRow(bool applyChanges)
            {
                // An id registered for a row of another type fails this cast with
                // InvalidCastException.
                DataSetPortBundle.PortRow boundDataRow = (DataSetPortBundle.PortRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TPortEntry is no longer valid.", false);
                }
                // The current values of a Deleted row cannot be read or written in ADO.NET, so
                // such a row is returned without ExecuteChanges.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            public virtual DataSetPortBundle GetBoundDataSet()
            {
                // Any failure while resolving the id or following Table.DataSet is reported as
                // SDBConcurrencyException, the same way a detached row is reported in
                // GetBoundDataRow.
                try
                {
                    return (DataSetPortBundle)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TPortEntry is no longer valid.", false);
                }
            }

            /// <summary>
            /// The row is added before its key is read, so the key the table assigned is the one handed on to
            /// the child rows.
            /// </summary>
            public virtual DataSetPortBundle.PortRow AddToDataSet(ref DataSetPortBundle dataSet)
            {
                // CreateDataRow fills the columns from the entry. Rows.Add then puts the row into
                // the table and can throw, for example on a constraint violation, before the
                // parameter list is touched.
                DataSetPortBundle.PortRow newRow = CreateDataRow(dataSet.Port);
                dataSet.Port.Rows.Add(newRow);
                // The key assigned by the table is copied into the entry so the caller can read it
                // after UpdateDataSet.
                m_PortID = (int)newRow["PortID"];
                if (m_TPortParameterEnum != null)
                {
                    // The new PortID reaches the parameter list before its UpdateDataSet, the same
                    // order TPortBundleEntry.AddToDataSet uses for its ports.
                    m_TPortParameterEnum.SetForeignKey((int)newRow["PortID"]);
                    m_TPortParameterEnum.UpdateDataSet(ref dataSet);
                }
                return newRow;
            }

            /// <summary>Children are deleted before the row, while the parent row still exists.</summary>
            public virtual void Delete()
            {
                // GetBoundDataRow() applies the entry, including the parameter list's
                // UpdateDataSet, before anything is deleted. It throws if the row has become
                // detached.
                DataSetPortBundle.PortRow boundDataRow = GetBoundDataRow();
                if (m_TPortParameterEnum != null) { m_TPortParameterEnum.Delete(); }
                // A port row loaded from the store is marked Deleted. A row still in the Added
                // state is removed from the table at once.
                boundDataRow.Delete();
            }

            /// <summary>
            /// Called through TPortEnum.SetForeignKey for every entry in PortEntries.
            /// </summary>
            public virtual void SetForeignKey(int valuePortBundleID)
            {
                m_PortBundleID = valuePortBundleID;
                // The flag must be cleared together with setting the value. While the flag is
                // true, CreateDataRow writes DBNull and ExecuteChanges with SetNull true clears
                // the column, so the new key would be lost.
                m_PortBundleID_Is_Null = false;
            }
        }
    }
}
