/*
 * Copies the PortBundle rows of a DataSetPortBundle, with their Port and RoutedNumbers child rows,
 * into serializable transfer objects, and later writes those objects back into a data set. Reading
 * goes from the constructor to TPortBundleEntry.Init. Init flags each nullable column and builds
 * the child lists from the FK_PortBundle_Port and FK_PortBundle_RoutedNumbers relations, using the
 * same forUpdate choice. Writing goes from UpdateDataSet either to AddToDataSet for an unbound
 * entry, or to GetBoundDataRow and then ExecuteChanges for a bound one. Each of those paths then
 * hands the data set on to the child lists' UpdateDataSet. The Guid in m_DataRowId is the only
 * link between an entry and its row: DataRowStore.Instance.Add hands it out and later calls look
 * the row up there by it.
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
    /// Transfer list of the PortBundle rows of a DataSetPortBundle.
    /// </summary>
    [DataContract]
    public class TPortBundleEnum : TEnum
    {
        /// <summary>
        /// Entries for the rows to add or update. UpdateDataSet and Delete walk them in array
        /// order.
        /// </summary>
        [DataMember] public TPortBundleEntry[] PortBundleEntries;
        /// <summary>
        /// Entries for the rows to remove. UpdateDataSet and Delete treat a null array here as
        /// empty.
        /// </summary>
        [DataMember] public TPortBundleEntry[] PortBundleDeletedEntries;

        public TPortBundleEnum() : base() { }

        /// <summary>
        /// Binds by default: forUpdate is true, so every row is registered in DataRowStore and gets
        /// an id.
        /// </summary>
        public TPortBundleEnum(DataSetPortBundle dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the PortBundle table in table order. Each row must be a PortBundleRow
        /// for the cast in the main constructor to succeed.
        /// </summary>
        public TPortBundleEnum(DataSetPortBundle dataSet, bool forUpdate) : this(dataSet.PortBundle.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TPortBundleEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TPortBundleEnum(DataRow[] rows, bool forUpdate)
        {
            // Each row is cast to PortBundleRow. A row from another table fails this cast with
            // InvalidCastException before either array is built.
            foreach (DataRow row in rows)
            {
                objectList.Add(new TPortBundleEntry((DataSetPortBundle.PortBundleRow)row, forUpdate));
            }
            // ToArray makes a new array from the inherited objectList, so later changes to
            // objectList do not show in PortBundleEntries, and the other way round.
            PortBundleEntries = objectList.Cast<TPortBundleEntry>().ToArray();
            // An empty array rather than null, so a round trip in which the client deletes nothing
            // also deletes nothing.
            PortBundleDeletedEntries = new TPortBundleEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetPortBundle ds)
        {
            // Adds and updates run before deletes. An entry that is bound and appears in both
            // lists is therefore written first and then deleted.
            foreach (TPortBundleEntry entry in PortBundleEntries)
            {
                // An id equal to Guid.Empty means the entry was never bound. That is the case for
                // entries made with forUpdate false or with the parameterless constructor, where
                // the field keeps its default. AddToDataSet then creates a row for it.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is discarded; the call is made for its side effects.
                    // GetBoundDataRow() applies the entry and its child lists through
                    // ExecuteChanges, and it throws SDBConcurrencyException if the row has become
                    // detached.
                    entry.GetBoundDataRow();
                }
            }
            foreach (TPortBundleEntry entry in PortBundleDeletedEntries ?? new TPortBundleEntry[0])
            {
                // Only bound entries are deleted. An unbound entry in this list has no row, so it
                // is skipped without an error.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Each entry's Delete first runs GetBoundDataRow(), which applies the entry's values and
        /// child lists. Only after that does it delete the children and then the row itself.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TPortBundleEntry entry in PortBundleEntries)
            {
                entry.Delete();
            }
            foreach (TPortBundleEntry entry in PortBundleDeletedEntries ?? new TPortBundleEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// One PortBundle row as plain serializable fields. Every nullable column has a value field
        /// and an _Is_Null flag, and the flag decides whether the value counts. When the flag is
        /// true, the value field keeps its type's default, such as 0, false or null.
        /// </summary>
        [DataContract]
        public class TPortBundleEntry
        {
            /// <summary>
            /// Key into DataRowStore for the bound row. It stays Guid.Empty for an unbound entry.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Child lists built from this row's child rows. ExecuteChanges, AddToDataSet and
            /// Delete skip a list that is null.
            /// </summary>
            [DataMember] public TPortEnum m_TPortEnum;
            [DataMember] public TRoutedNumberEnum m_TRoutedNumberEnum;
            /// <summary>
            /// Key column. Init reads it and AddToDataSet refreshes it from the table, but neither
            /// CreateDataRow nor ExecuteChanges ever writes it into a row.
            /// </summary>
            [DataMember] public int m_PortBundleID;
            [DataMember] public bool m_PortBundleID_Is_Null;
            [DataMember] public int m_LocationID;
            [DataMember] public bool m_LocationID_Is_Null;
            [DataMember] public int m_ProfileID;
            [DataMember] public bool m_ProfileID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_AccessPrefix;
            [DataMember] public bool m_AccessPrefix_Is_Null;
            [DataMember] public short m_PortBundleType;
            [DataMember] public bool m_PortBundleType_Is_Null;
            [DataMember] public string m_ProviderID;
            [DataMember] public bool m_ProviderID_Is_Null;
            [DataMember] public bool m_CustomProviderSettingsEnabled;
            [DataMember] public bool m_CustomProviderSettingsEnabled_Is_Null;
            [DataMember] public string m_ProviderSettingsName;
            [DataMember] public bool m_ProviderSettingsName_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public string m_OutBoundCalledNumberConversion;
            [DataMember] public bool m_OutBoundCalledNumberConversion_Is_Null;
            [DataMember] public string m_OutBoundCallingNumberConversion;
            [DataMember] public bool m_OutBoundCallingNumberConversion_Is_Null;
            [DataMember] public string m_InBoundCalledNumberConversion;
            [DataMember] public bool m_InBoundCalledNumberConversion_Is_Null;
            [DataMember] public string m_InBoundCallingNumberConversion;
            [DataMember] public bool m_InBoundCallingNumberConversion_Is_Null;
            [DataMember] public bool m_EnableCallRecording;
            [DataMember] public bool m_EnableCallRecording_Is_Null;
            [DataMember] public string m_MasterPBXPublicAccessPrefix;
            [DataMember] public bool m_MasterPBXPublicAccessPrefix_Is_Null;

            public TPortBundleEntry() : base() { }

            public TPortBundleEntry(DataSetPortBundle.PortBundleRow dataRow) : this(dataRow, true) { }

            public TPortBundleEntry(DataSetPortBundle.PortBundleRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            public virtual void Init(DataSetPortBundle.PortBundleRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetPortBundle.PortBundleRow dataRow, bool forUpdate)
            {
                // The id returned by DataRowStore.Instance.Add is what GetBoundDataRow,
                // GetBoundDataSet and Delete use later to find this row again.
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Each flag is read before its value, because casting a DBNull column value would
                // throw. The casts are unboxing casts and need the column's exact stored type:
                // PortBundleType, for example, must hold a short, not an int.
                m_PortBundleID_Is_Null = dataRow.IsNull("PortBundleID");
                if (!m_PortBundleID_Is_Null) { m_PortBundleID = (int)dataRow["PortBundleID"]; }
                m_LocationID_Is_Null = dataRow.IsNull("LocationID");
                if (!m_LocationID_Is_Null) { m_LocationID = (int)dataRow["LocationID"]; }
                m_ProfileID_Is_Null = dataRow.IsNull("ProfileID");
                if (!m_ProfileID_Is_Null) { m_ProfileID = (int)dataRow["ProfileID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_AccessPrefix_Is_Null = dataRow.IsNull("AccessPrefix");
                if (!m_AccessPrefix_Is_Null) { m_AccessPrefix = (string)dataRow["AccessPrefix"]; }
                m_PortBundleType_Is_Null = dataRow.IsNull("PortBundleType");
                if (!m_PortBundleType_Is_Null) { m_PortBundleType = (short)dataRow["PortBundleType"]; }
                m_ProviderID_Is_Null = dataRow.IsNull("ProviderID");
                if (!m_ProviderID_Is_Null) { m_ProviderID = (string)dataRow["ProviderID"]; }
                m_CustomProviderSettingsEnabled_Is_Null = dataRow.IsNull("CustomProviderSettingsEnabled");
                if (!m_CustomProviderSettingsEnabled_Is_Null) { m_CustomProviderSettingsEnabled = (bool)dataRow["CustomProviderSettingsEnabled"]; }
                m_ProviderSettingsName_Is_Null = dataRow.IsNull("ProviderSettingsName");
                if (!m_ProviderSettingsName_Is_Null) { m_ProviderSettingsName = (string)dataRow["ProviderSettingsName"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_OutBoundCalledNumberConversion_Is_Null = dataRow.IsNull("OutBoundCalledNumberConversion");
                if (!m_OutBoundCalledNumberConversion_Is_Null) { m_OutBoundCalledNumberConversion = (string)dataRow["OutBoundCalledNumberConversion"]; }
                m_OutBoundCallingNumberConversion_Is_Null = dataRow.IsNull("OutBoundCallingNumberConversion");
                if (!m_OutBoundCallingNumberConversion_Is_Null) { m_OutBoundCallingNumberConversion = (string)dataRow["OutBoundCallingNumberConversion"]; }
                m_InBoundCalledNumberConversion_Is_Null = dataRow.IsNull("InBoundCalledNumberConversion");
                if (!m_InBoundCalledNumberConversion_Is_Null) { m_InBoundCalledNumberConversion = (string)dataRow["InBoundCalledNumberConversion"]; }
                m_InBoundCallingNumberConversion_Is_Null = dataRow.IsNull("InBoundCallingNumberConversion");
                if (!m_InBoundCallingNumberConversion_Is_Null) { m_InBoundCallingNumberConversion = (string)dataRow["InBoundCallingNumberConversion"]; }
                m_EnableCallRecording_Is_Null = dataRow.IsNull("EnableCallRecording");
                if (!m_EnableCallRecording_Is_Null) { m_EnableCallRecording = (bool)dataRow["EnableCallRecording"]; }
                m_MasterPBXPublicAccessPrefix_Is_Null = dataRow.IsNull("MasterPBXPublicAccessPrefix");
                if (!m_MasterPBXPublicAccessPrefix_Is_Null) { m_MasterPBXPublicAccessPrefix = (string)dataRow["MasterPBXPublicAccessPrefix"]; }
                // The same forUpdate value is passed down, so child entries are bound exactly when
                // their parent is. GetChildRows throws if no relation with this name exists in the
                // data set.
                m_TPortEnum = new TPortEnum(dataRow.GetChildRows("FK_PortBundle_Port"), forUpdate);
                m_TRoutedNumberEnum = new TRoutedNumberEnum(dataRow.GetChildRows("FK_PortBundle_RoutedNumbers"), forUpdate);
            }

            /// <summary>The new row gets no PortBundleID here: the table assigns it when the row is added.</summary>
            public virtual DataSetPortBundle.PortBundleRow CreateDataRow(DataSetPortBundle.PortBundleDataTable dataTable)
            {
                // NewRow gives a detached row filled with the table's default values; AddToDataSet
                // is what adds it to the table. A column whose flag is true is set to DBNull
                // explicitly, which overrides any default value.
                DataSetPortBundle.PortBundleRow newRow = (DataSetPortBundle.PortBundleRow)dataTable.NewRow();
                if (m_LocationID_Is_Null) { newRow["LocationID"] = DBNull.Value; } else { newRow["LocationID"] = m_LocationID; }
                if (m_ProfileID_Is_Null) { newRow["ProfileID"] = DBNull.Value; } else { newRow["ProfileID"] = m_ProfileID; }
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_AccessPrefix_Is_Null) { newRow["AccessPrefix"] = DBNull.Value; } else { newRow["AccessPrefix"] = m_AccessPrefix; }
                if (m_PortBundleType_Is_Null) { newRow["PortBundleType"] = DBNull.Value; } else { newRow["PortBundleType"] = m_PortBundleType; }
                if (m_ProviderID_Is_Null) { newRow["ProviderID"] = DBNull.Value; } else { newRow["ProviderID"] = m_ProviderID; }
                if (m_CustomProviderSettingsEnabled_Is_Null) { newRow["CustomProviderSettingsEnabled"] = DBNull.Value; } else { newRow["CustomProviderSettingsEnabled"] = m_CustomProviderSettingsEnabled; }
                if (m_ProviderSettingsName_Is_Null) { newRow["ProviderSettingsName"] = DBNull.Value; } else { newRow["ProviderSettingsName"] = m_ProviderSettingsName; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                if (m_OutBoundCalledNumberConversion_Is_Null) { newRow["OutBoundCalledNumberConversion"] = DBNull.Value; } else { newRow["OutBoundCalledNumberConversion"] = m_OutBoundCalledNumberConversion; }
                if (m_OutBoundCallingNumberConversion_Is_Null) { newRow["OutBoundCallingNumberConversion"] = DBNull.Value; } else { newRow["OutBoundCallingNumberConversion"] = m_OutBoundCallingNumberConversion; }
                if (m_InBoundCalledNumberConversion_Is_Null) { newRow["InBoundCalledNumberConversion"] = DBNull.Value; } else { newRow["InBoundCalledNumberConversion"] = m_InBoundCalledNumberConversion; }
                if (m_InBoundCallingNumberConversion_Is_Null) { newRow["InBoundCallingNumberConversion"] = DBNull.Value; } else { newRow["InBoundCallingNumberConversion"] = m_InBoundCallingNumberConversion; }
                if (m_EnableCallRecording_Is_Null) { newRow["EnableCallRecording"] = DBNull.Value; } else { newRow["EnableCallRecording"] = m_EnableCallRecording; }
                if (m_MasterPBXPublicAccessPrefix_Is_Null) { newRow["MasterPBXPublicAccessPrefix"] = DBNull.Value; } else { newRow["MasterPBXPublicAccessPrefix"] = m_MasterPBXPublicAccessPrefix; }
                return newRow;
            }

            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortBundleRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetPortBundle.PortBundleRow dataRow, bool SetNull)
            {
                // The data set is taken from the row before the try block, so the child lists
                // update the same data set that holds this row.
                DataSetPortBundle dataSet = (DataSetPortBundle)dataRow.Table.DataSet;
                try
                {
                    // Example: the entry holds LocationID 5. If the row also holds 5 and
                    // TEnum.SameValue reports them equal, nothing is assigned and an Unchanged row
                    // stays Unchanged. If the row holds 4, the value 5 is written and the row
                    // becomes Modified.
                    if (!m_LocationID_Is_Null)
                    {
                        if (dataRow.IsNull("LocationID") || !TEnum.SameValue(m_LocationID, dataRow["LocationID"])) { dataRow["LocationID"] = m_LocationID; }
                    }
                    else if (SetNull && !dataRow.IsNull("LocationID"))
                    {
                        dataRow["LocationID"] = DBNull.Value;
                    }
                    if (!m_ProfileID_Is_Null)
                    {
                        if (dataRow.IsNull("ProfileID") || !TEnum.SameValue(m_ProfileID, dataRow["ProfileID"])) { dataRow["ProfileID"] = m_ProfileID; }
                    }
                    else if (SetNull && !dataRow.IsNull("ProfileID"))
                    {
                        dataRow["ProfileID"] = DBNull.Value;
                    }
                    if (!m_Name_Is_Null)
                    {
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_AccessPrefix_Is_Null)
                    {
                        if (dataRow.IsNull("AccessPrefix") || !TEnum.SameValue(m_AccessPrefix, dataRow["AccessPrefix"])) { dataRow["AccessPrefix"] = m_AccessPrefix; }
                    }
                    else if (SetNull && !dataRow.IsNull("AccessPrefix"))
                    {
                        dataRow["AccessPrefix"] = DBNull.Value;
                    }
                    if (!m_PortBundleType_Is_Null)
                    {
                        if (dataRow.IsNull("PortBundleType") || !TEnum.SameValue(m_PortBundleType, dataRow["PortBundleType"])) { dataRow["PortBundleType"] = m_PortBundleType; }
                    }
                    else if (SetNull && !dataRow.IsNull("PortBundleType"))
                    {
                        dataRow["PortBundleType"] = DBNull.Value;
                    }
                    if (!m_ProviderID_Is_Null)
                    {
                        if (dataRow.IsNull("ProviderID") || !TEnum.SameValue(m_ProviderID, dataRow["ProviderID"])) { dataRow["ProviderID"] = m_ProviderID; }
                    }
                    else if (SetNull && !dataRow.IsNull("ProviderID"))
                    {
                        dataRow["ProviderID"] = DBNull.Value;
                    }
                    if (!m_CustomProviderSettingsEnabled_Is_Null)
                    {
                        if (dataRow.IsNull("CustomProviderSettingsEnabled") || !TEnum.SameValue(m_CustomProviderSettingsEnabled, dataRow["CustomProviderSettingsEnabled"])) { dataRow["CustomProviderSettingsEnabled"] = m_CustomProviderSettingsEnabled; }
                    }
                    else if (SetNull && !dataRow.IsNull("CustomProviderSettingsEnabled"))
                    {
                        dataRow["CustomProviderSettingsEnabled"] = DBNull.Value;
                    }
                    if (!m_ProviderSettingsName_Is_Null)
                    {
                        if (dataRow.IsNull("ProviderSettingsName") || !TEnum.SameValue(m_ProviderSettingsName, dataRow["ProviderSettingsName"])) { dataRow["ProviderSettingsName"] = m_ProviderSettingsName; }
                    }
                    else if (SetNull && !dataRow.IsNull("ProviderSettingsName"))
                    {
                        dataRow["ProviderSettingsName"] = DBNull.Value;
                    }
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
                    }
                    if (!m_OutBoundCalledNumberConversion_Is_Null)
                    {
                        if (dataRow.IsNull("OutBoundCalledNumberConversion") || !TEnum.SameValue(m_OutBoundCalledNumberConversion, dataRow["OutBoundCalledNumberConversion"])) { dataRow["OutBoundCalledNumberConversion"] = m_OutBoundCalledNumberConversion; }
                    }
                    else if (SetNull && !dataRow.IsNull("OutBoundCalledNumberConversion"))
                    {
                        dataRow["OutBoundCalledNumberConversion"] = DBNull.Value;
                    }
                    if (!m_OutBoundCallingNumberConversion_Is_Null)
                    {
                        if (dataRow.IsNull("OutBoundCallingNumberConversion") || !TEnum.SameValue(m_OutBoundCallingNumberConversion, dataRow["OutBoundCallingNumberConversion"])) { dataRow["OutBoundCallingNumberConversion"] = m_OutBoundCallingNumberConversion; }
                    }
                    else if (SetNull && !dataRow.IsNull("OutBoundCallingNumberConversion"))
                    {
                        dataRow["OutBoundCallingNumberConversion"] = DBNull.Value;
                    }
                    if (!m_InBoundCalledNumberConversion_Is_Null)
                    {
                        if (dataRow.IsNull("InBoundCalledNumberConversion") || !TEnum.SameValue(m_InBoundCalledNumberConversion, dataRow["InBoundCalledNumberConversion"])) { dataRow["InBoundCalledNumberConversion"] = m_InBoundCalledNumberConversion; }
                    }
                    else if (SetNull && !dataRow.IsNull("InBoundCalledNumberConversion"))
                    {
                        dataRow["InBoundCalledNumberConversion"] = DBNull.Value;
                    }
                    if (!m_InBoundCallingNumberConversion_Is_Null)
                    {
                        if (dataRow.IsNull("InBoundCallingNumberConversion") || !TEnum.SameValue(m_InBoundCallingNumberConversion, dataRow["InBoundCallingNumberConversion"])) { dataRow["InBoundCallingNumberConversion"] = m_InBoundCallingNumberConversion; }
                    }
                    else if (SetNull && !dataRow.IsNull("InBoundCallingNumberConversion"))
                    {
                        dataRow["InBoundCallingNumberConversion"] = DBNull.Value;
                    }
                    if (!m_EnableCallRecording_Is_Null)
                    {
                        if (dataRow.IsNull("EnableCallRecording") || !TEnum.SameValue(m_EnableCallRecording, dataRow["EnableCallRecording"])) { dataRow["EnableCallRecording"] = m_EnableCallRecording; }
                    }
                    else if (SetNull && !dataRow.IsNull("EnableCallRecording"))
                    {
                        dataRow["EnableCallRecording"] = DBNull.Value;
                    }
                    if (!m_MasterPBXPublicAccessPrefix_Is_Null)
                    {
                        if (dataRow.IsNull("MasterPBXPublicAccessPrefix") || !TEnum.SameValue(m_MasterPBXPublicAccessPrefix, dataRow["MasterPBXPublicAccessPrefix"])) { dataRow["MasterPBXPublicAccessPrefix"] = m_MasterPBXPublicAccessPrefix; }
                    }
                    else if (SetNull && !dataRow.IsNull("MasterPBXPublicAccessPrefix"))
                    {
                        dataRow["MasterPBXPublicAccessPrefix"] = DBNull.Value;
                    }
                    // The child lists run after all of this row's own columns are set. They
                    // receive the data set, not this row, and find their own rows through their
                    // own ids.
                    if (m_TPortEnum != null) { m_TPortEnum.UpdateDataSet(ref dataSet); }
                    if (m_TRoutedNumberEnum != null) { m_TRoutedNumberEnum.UpdateDataSet(ref dataSet); }
                }
                catch (Exception)
                {
                    // RejectChanges undoes every pending change on this row since its last
                    // AcceptChanges, not only the ones made in this call. A row in the Added state
                    // is removed from its table. Child rows that the child lists had already
                    // changed are not reverted here.
                    dataRow.RejectChanges();
                    // throw; rethrows the original exception with its stack trace, after the
                    // rollback.
                    throw;
                }
            }

            public virtual DataSetPortBundle.PortBundleRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetPortBundle.PortBundleRow GetBoundDataRow(bool applyChanges)
            {
                // The stored row is cast to PortBundleRow, so an id that belongs to a row of
                // another type fails here with InvalidCastException.
                DataSetPortBundle.PortBundleRow boundDataRow = (DataSetPortBundle.PortBundleRow)DataRowStore.Instance[m_DataRowId].dataRow;
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TPortBundleEntry is no longer valid.", false);
                }
                // In ADO.NET, reading or writing the current values of a Deleted row throws, so
                // ExecuteChanges is skipped for such a row.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            /// <summary>
            /// Any exception from the lookup, or from following dataRow.Table.DataSet, is replaced
            /// by the same SDBConcurrencyException that a detached row produces in GetBoundDataRow.
            /// </summary>
            public virtual DataSetPortBundle GetBoundDataSet()
            {
                try
                {
                    return (DataSetPortBundle)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    throw new SDBConcurrencyException("TPortBundleEntry is no longer valid.", false);
                }
            }

            /// <summary>
            /// The row is added before its key is read, so the key the table assigned is the one handed on to
            /// the child rows.
            /// </summary>
            public virtual DataSetPortBundle.PortBundleRow AddToDataSet(ref DataSetPortBundle dataSet)
            {
                // Rows.Add can throw, for example on a constraint violation. If it does, it throws
                // before any child list is touched.
                DataSetPortBundle.PortBundleRow newRow = CreateDataRow(dataSet.PortBundle);
                dataSet.PortBundle.Rows.Add(newRow);
                // The assigned key is copied back into the entry, so the caller can read the new
                // PortBundleID from it after UpdateDataSet.
                m_PortBundleID = (int)newRow["PortBundleID"];
                if (m_TPortEnum != null)
                {
                    // SetForeignKey must run before the child list's UpdateDataSet. Only then does
                    // CreateDataRow for new Port entries, and ExecuteChanges for bound ones, write
                    // the new key into their rows. Example: if the table assigns 7, every Port
                    // entry gets PortBundleID 7 before its row is added or updated.
                    m_TPortEnum.SetForeignKey((int)newRow["PortBundleID"]);
                    m_TPortEnum.UpdateDataSet(ref dataSet);
                }
                if (m_TRoutedNumberEnum != null)
                {
                    // The routed-number list follows the same order: the key is set first and the
                    // list is updated after.
                    m_TRoutedNumberEnum.SetForeignKey((int)newRow["PortBundleID"]);
                    m_TRoutedNumberEnum.UpdateDataSet(ref dataSet);
                }
                return newRow;
            }

            /// <summary>Children are deleted before the row, while the parent row still exists.</summary>
            public virtual void Delete()
            {
                // This runs before anything is deleted. It applies the entry's values and child
                // lists, and throws if the row has become detached.
                DataSetPortBundle.PortBundleRow boundDataRow = GetBoundDataRow();
                if (m_TPortEnum != null) { m_TPortEnum.Delete(); }
                if (m_TRoutedNumberEnum != null) { m_TRoutedNumberEnum.Delete(); }
                // DataRow.Delete marks a row loaded from the store as Deleted. A row still in the
                // Added state is instead removed from the table outright.
                boundDataRow.Delete();
            }
        }
    }
}
