/*
 * Turns the rows of a DataSetLocations Locations table into serializable TLocationEntry records,
 * then writes those records back into data rows. Each entry copies every column into a value field
 * and an _Is_Null flag. When built for update, it also keeps the id that DataRowStore.Instance
 * returns for its row, and that id is the only way back to the row. UpdateDataSet is the return
 * path: entries with an empty id become new rows through CreateDataRow and AddToDataSet, bound
 * entries go through GetBoundDataRow and ExecuteChanges into their stored rows, and bound entries
 * in the deleted list end in DataRow.Delete. No method here calls AcceptChanges, so every change
 * stays pending in the row states.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.Locations
{
    /// <summary>
    /// Transfer list of the Locations rows of a DataSetLocations.
    /// </summary>
    [DataContract]
    public class TLocationEnum : TEnum
    {
        /// <summary>
        /// Filled once by the constructor. On the way back it may mix bound entries with new ones
        /// whose m_DataRowId is Guid.Empty. UpdateDataSet and Delete both expect it to be non-null.
        /// </summary>
        [DataMember] public TLocationEntry[] LocationsEntries;
        /// <summary>
        /// Code here never leaves it null, because the constructor sets an empty array. A
        /// deserialized message can omit the member, though, since DataContractSerializer runs no
        /// constructor, so the loops below treat null as an empty list.
        /// </summary>
        [DataMember] public TLocationEntry[] LocationsDeletedEntries;

        /// <summary>
        /// Leaves both arrays null, so LocationsEntries must be filled before UpdateDataSet or
        /// Delete is called.
        /// </summary>
        public TLocationEnum() : base() { }

        /// <summary>
        /// Defaults to forUpdate true, so every row of the table is registered in DataRowStore.
        /// </summary>
        public TLocationEnum(DataSetLocations dataSet) : this(dataSet, true) { }

        /// <summary>
        /// Takes every row of the Locations table in the order of its Rows collection.
        /// </summary>
        public TLocationEnum(DataSetLocations dataSet, bool forUpdate) : this(dataSet.Locations.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        /// <summary>
        /// Accepts any selection of rows, but each one must be a LocationsRow or the cast in the
        /// loop throws InvalidCastException.
        /// </summary>
        public TLocationEnum(DataRow[] rows) : this(rows, true) { }

        /// <summary>
        /// With forUpdate every entry is bound to its row in DataRowStore; the deleted list starts empty and
        /// is filled by the client with entries to remove.
        /// </summary>
        public TLocationEnum(DataRow[] rows, bool forUpdate)
        {
            // Rows are converted in array order, so entry i of LocationsEntries describes rows[i].
            // An empty array gives two empty lists.
            foreach (DataRow row in rows)
            {
                // With forUpdate true, each call also adds one registration to
                // DataRowStore.Instance, so building an enum from n rows registers n rows.
                objectList.Add(new TLocationEntry((DataSetLocations.LocationsRow)row, forUpdate));
            }
            // Copies the inherited objectList into the typed array that the DataMember exposes.
            // Later edits to the array do not reach objectList.
            LocationsEntries = objectList.Cast<TLocationEntry>().ToArray();
            LocationsDeletedEntries = new TLocationEntry[0];
        }

        /// <summary>
        /// Entries without a row id are added as new rows, bound entries write their values into their rows;
        /// then the bound deleted entries are deleted.
        /// </summary>
        public virtual void UpdateDataSet(ref DataSetLocations ds)
        {
            // Worked case: an enum is built for update from 3 rows, then comes back with one of
            // those entries moved to LocationsDeletedEntries and one new default-constructed entry
            // added. This loop updates 2 rows and adds 1, and the next loop deletes 1.
            foreach (TLocationEntry entry in LocationsEntries)
            {
                // Guid.Empty marks an unbound entry. Both forUpdate false and the parameterless
                // constructor leave it in m_DataRowId.
                if (entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // The new row goes into ds, and the entry's m_LocationID is replaced by the
                    // key the table assigns. m_DataRowId stays Guid.Empty, so the entry remains
                    // unbound afterwards.
                    entry.AddToDataSet(ref ds);
                }
                else
                {
                    // The returned row is discarded. The call matters only because it runs
                    // ExecuteChanges on the stored row, and that row need not belong to ds. A
                    // detached row throws SDBConcurrencyException and ends the loop, and rows
                    // handled before it keep their changes.
                    entry.GetBoundDataRow();
                }
            }
            // Runs only after all adds and updates, so an entry placed in both lists is first
            // written into its row and then deleted.
            foreach (TLocationEntry entry in LocationsDeletedEntries ?? new TLocationEntry[0])
            {
                // Unbound entries in the deleted list have no row to remove, so they are skipped
                // here.
                if (!entry.m_DataRowId.Equals(Guid.Empty))
                {
                    // Goes through GetBoundDataRow with changes applied before the row is marked
                    // deleted.
                    entry.Delete();
                }
            }
        }

        /// <summary>
        /// Deletes the rows of every entry in both lists. Unlike UpdateDataSet, it does not test
        /// m_DataRowId, so every entry in both lists is expected to be bound.
        /// </summary>
        public virtual void Delete()
        {
            foreach (TLocationEntry entry in LocationsEntries)
            {
                entry.Delete();
            }
            // A null deleted list counts as empty, as in UpdateDataSet.
            foreach (TLocationEntry entry in LocationsDeletedEntries ?? new TLocationEntry[0])
            {
                entry.Delete();
            }
        }

        /// <summary>
        /// One Locations row in transport form. For each column, the _Is_Null flag decides whether
        /// the column is null, and the value field means something only while that flag is false.
        /// </summary>
        [DataContract]
        public class TLocationEntry
        {
            /// <summary>
            /// Key into DataRowStore.Instance for the row this entry was read from. Guid.Empty
            /// means there is no such row, and UpdateDataSet then creates one.
            /// </summary>
            [DataMember] public Guid m_DataRowId;
            /// <summary>
            /// Read by Init and overwritten by AddToDataSet. CreateDataRow and ExecuteChanges never
            /// write it, so changing it on an entry changes no row.
            /// </summary>
            [DataMember] public int m_LocationID;
            /// <summary>
            /// Each _Is_Null flag mirrors DataRow.IsNull for its column at Init time. Setting it
            /// true makes CreateDataRow write DBNull, and makes ExecuteChanges clear the column
            /// when SetNull is true.
            /// </summary>
            [DataMember] public bool m_LocationID_Is_Null;
            [DataMember] public string m_Name;
            [DataMember] public bool m_Name_Is_Null;
            [DataMember] public string m_LongDistCallPrefix;
            [DataMember] public bool m_LongDistCallPrefix_Is_Null;
            [DataMember] public string m_InternationalCallPrefix;
            [DataMember] public bool m_InternationalCallPrefix_Is_Null;
            [DataMember] public string m_CountryCode;
            [DataMember] public bool m_CountryCode_Is_Null;
            [DataMember] public string m_AreaCode;
            [DataMember] public bool m_AreaCode_Is_Null;
            [DataMember] public string m_Description;
            [DataMember] public bool m_Description_Is_Null;
            [DataMember] public string m_DefaultPublicAccessPrefix;
            [DataMember] public bool m_DefaultPublicAccessPrefix_Is_Null;
            /// <summary>
            /// Integer columns are unboxed with a plain (int) cast, so they must hold Int32 values;
            /// any other numeric type makes Init throw InvalidCastException.
            /// </summary>
            [DataMember] public int m_MaxInterlocationCalls;
            [DataMember] public bool m_MaxInterlocationCalls_Is_Null;
            [DataMember] public string m_SystemTimeZoneID;
            [DataMember] public bool m_SystemTimeZoneID_Is_Null;
            [DataMember] public int m_TimeZoneDelta;
            [DataMember] public bool m_TimeZoneDelta_Is_Null;
            /// <summary>
            /// When its flag is true, the DateTime field keeps DateTime.MinValue on a fresh entry,
            /// or whatever an earlier Init put there.
            /// </summary>
            [DataMember] public DateTime m_BeginDayLightSavingTime;
            [DataMember] public bool m_BeginDayLightSavingTime_Is_Null;
            [DataMember] public DateTime m_EndDayLightSavingTime;
            [DataMember] public bool m_EndDayLightSavingTime_Is_Null;
            [DataMember] public int m_DayLightSavingTimeDelta;
            [DataMember] public bool m_DayLightSavingTimeDelta_Is_Null;
            [DataMember] public int m_InternalNumberIDForUndeliverableCalls;
            [DataMember] public bool m_InternalNumberIDForUndeliverableCalls_Is_Null;
            /// <summary>
            /// The flag is needed alongside the bool because the column has three states: null,
            /// true and false.
            /// </summary>
            [DataMember] public bool m_UndeliverableCallNumberNeedsConfigurarion;
            [DataMember] public bool m_UndeliverableCallNumberNeedsConfigurarion_Is_Null;
            [DataMember] public int m_ExternalNumberIDForUndeliverableCalls;
            [DataMember] public bool m_ExternalNumberIDForUndeliverableCalls_Is_Null;

            /// <summary>
            /// Leaves m_DataRowId at Guid.Empty and every flag false, so a hand-built entry counts
            /// as non-null in every column unless its flags are set.
            /// </summary>
            public TLocationEntry() : base() { }

            public TLocationEntry(DataSetLocations.LocationsRow dataRow) : this(dataRow, true) { }

            public TLocationEntry(DataSetLocations.LocationsRow dataRow, bool forUpdate)
            {
                Init(dataRow, forUpdate);
            }

            /// <summary>
            /// Init is virtual and is called from the constructor, so an override runs before the
            /// body of a derived class's constructor.
            /// </summary>
            public virtual void Init(DataSetLocations.LocationsRow dataRow)
            {
                Init(dataRow, true);
            }

            /// <summary>
            /// With forUpdate the row is registered in DataRowStore and its id kept, so the entry finds its row
            /// again when it comes back; without it the entry is a detached copy that UpdateDataSet adds as a new row.
            /// </summary>
            public virtual void Init(DataSetLocations.LocationsRow dataRow, bool forUpdate)
            {
                m_DataRowId = forUpdate ? DataRowStore.Instance.Add(dataRow) : Guid.Empty;
                // Same pattern for every column: the flag is always set, but the value field is
                // written only when the flag is false, so a null column keeps the field's previous
                // content.
                m_LocationID_Is_Null = dataRow.IsNull("LocationID");
                if (!m_LocationID_Is_Null) { m_LocationID = (int)dataRow["LocationID"]; }
                m_Name_Is_Null = dataRow.IsNull("Name");
                if (!m_Name_Is_Null) { m_Name = (string)dataRow["Name"]; }
                m_LongDistCallPrefix_Is_Null = dataRow.IsNull("LongDistCallPrefix");
                if (!m_LongDistCallPrefix_Is_Null) { m_LongDistCallPrefix = (string)dataRow["LongDistCallPrefix"]; }
                m_InternationalCallPrefix_Is_Null = dataRow.IsNull("InternationalCallPrefix");
                if (!m_InternationalCallPrefix_Is_Null) { m_InternationalCallPrefix = (string)dataRow["InternationalCallPrefix"]; }
                m_CountryCode_Is_Null = dataRow.IsNull("CountryCode");
                if (!m_CountryCode_Is_Null) { m_CountryCode = (string)dataRow["CountryCode"]; }
                m_AreaCode_Is_Null = dataRow.IsNull("AreaCode");
                if (!m_AreaCode_Is_Null) { m_AreaCode = (string)dataRow["AreaCode"]; }
                m_Description_Is_Null = dataRow.IsNull("Description");
                if (!m_Description_Is_Null) { m_Description = (string)dataRow["Description"]; }
                m_DefaultPublicAccessPrefix_Is_Null = dataRow.IsNull("DefaultPublicAccessPrefix");
                if (!m_DefaultPublicAccessPrefix_Is_Null) { m_DefaultPublicAccessPrefix = (string)dataRow["DefaultPublicAccessPrefix"]; }
                m_MaxInterlocationCalls_Is_Null = dataRow.IsNull("MaxInterlocationCalls");
                if (!m_MaxInterlocationCalls_Is_Null) { m_MaxInterlocationCalls = (int)dataRow["MaxInterlocationCalls"]; }
                m_SystemTimeZoneID_Is_Null = dataRow.IsNull("SystemTimeZoneID");
                if (!m_SystemTimeZoneID_Is_Null) { m_SystemTimeZoneID = (string)dataRow["SystemTimeZoneID"]; }
                m_TimeZoneDelta_Is_Null = dataRow.IsNull("TimeZoneDelta");
                if (!m_TimeZoneDelta_Is_Null) { m_TimeZoneDelta = (int)dataRow["TimeZoneDelta"]; }
                m_BeginDayLightSavingTime_Is_Null = dataRow.IsNull("BeginDayLightSavingTime");
                if (!m_BeginDayLightSavingTime_Is_Null) { m_BeginDayLightSavingTime = (DateTime)dataRow["BeginDayLightSavingTime"]; }
                m_EndDayLightSavingTime_Is_Null = dataRow.IsNull("EndDayLightSavingTime");
                if (!m_EndDayLightSavingTime_Is_Null) { m_EndDayLightSavingTime = (DateTime)dataRow["EndDayLightSavingTime"]; }
                m_DayLightSavingTimeDelta_Is_Null = dataRow.IsNull("DayLightSavingTimeDelta");
                if (!m_DayLightSavingTimeDelta_Is_Null) { m_DayLightSavingTimeDelta = (int)dataRow["DayLightSavingTimeDelta"]; }
                m_InternalNumberIDForUndeliverableCalls_Is_Null = dataRow.IsNull("InternalNumberIDForUndeliverableCalls");
                if (!m_InternalNumberIDForUndeliverableCalls_Is_Null) { m_InternalNumberIDForUndeliverableCalls = (int)dataRow["InternalNumberIDForUndeliverableCalls"]; }
                m_UndeliverableCallNumberNeedsConfigurarion_Is_Null = dataRow.IsNull("UndeliverableCallNumberNeedsConfigurarion");
                // A null column leaves this field false, and only the flag tells that apart from a
                // stored false.
                if (!m_UndeliverableCallNumberNeedsConfigurarion_Is_Null) { m_UndeliverableCallNumberNeedsConfigurarion = (bool)dataRow["UndeliverableCallNumberNeedsConfigurarion"]; }
                m_ExternalNumberIDForUndeliverableCalls_Is_Null = dataRow.IsNull("ExternalNumberIDForUndeliverableCalls");
                if (!m_ExternalNumberIDForUndeliverableCalls_Is_Null) { m_ExternalNumberIDForUndeliverableCalls = (int)dataRow["ExternalNumberIDForUndeliverableCalls"]; }
            }

            /// <summary>The new row gets no LocationID here: the table assigns it when the row is added.</summary>
            public virtual DataSetLocations.LocationsRow CreateDataRow(DataSetLocations.LocationsDataTable dataTable)
            {
                // NewRow gives a detached row with the table's schema and column defaults. It
                // joins the table only when AddToDataSet or the caller adds it.
                DataSetLocations.LocationsRow newRow = (DataSetLocations.LocationsRow)dataTable.NewRow();
                // Every column except LocationID is written, so no other column default survives.
                // A true flag writes DBNull even where the column has a default.
                if (m_Name_Is_Null) { newRow["Name"] = DBNull.Value; } else { newRow["Name"] = m_Name; }
                if (m_LongDistCallPrefix_Is_Null) { newRow["LongDistCallPrefix"] = DBNull.Value; } else { newRow["LongDistCallPrefix"] = m_LongDistCallPrefix; }
                if (m_InternationalCallPrefix_Is_Null) { newRow["InternationalCallPrefix"] = DBNull.Value; } else { newRow["InternationalCallPrefix"] = m_InternationalCallPrefix; }
                if (m_CountryCode_Is_Null) { newRow["CountryCode"] = DBNull.Value; } else { newRow["CountryCode"] = m_CountryCode; }
                if (m_AreaCode_Is_Null) { newRow["AreaCode"] = DBNull.Value; } else { newRow["AreaCode"] = m_AreaCode; }
                if (m_Description_Is_Null) { newRow["Description"] = DBNull.Value; } else { newRow["Description"] = m_Description; }
                if (m_DefaultPublicAccessPrefix_Is_Null) { newRow["DefaultPublicAccessPrefix"] = DBNull.Value; } else { newRow["DefaultPublicAccessPrefix"] = m_DefaultPublicAccessPrefix; }
                if (m_MaxInterlocationCalls_Is_Null) { newRow["MaxInterlocationCalls"] = DBNull.Value; } else { newRow["MaxInterlocationCalls"] = m_MaxInterlocationCalls; }
                if (m_SystemTimeZoneID_Is_Null) { newRow["SystemTimeZoneID"] = DBNull.Value; } else { newRow["SystemTimeZoneID"] = m_SystemTimeZoneID; }
                if (m_TimeZoneDelta_Is_Null) { newRow["TimeZoneDelta"] = DBNull.Value; } else { newRow["TimeZoneDelta"] = m_TimeZoneDelta; }
                if (m_BeginDayLightSavingTime_Is_Null) { newRow["BeginDayLightSavingTime"] = DBNull.Value; } else { newRow["BeginDayLightSavingTime"] = m_BeginDayLightSavingTime; }
                if (m_EndDayLightSavingTime_Is_Null) { newRow["EndDayLightSavingTime"] = DBNull.Value; } else { newRow["EndDayLightSavingTime"] = m_EndDayLightSavingTime; }
                if (m_DayLightSavingTimeDelta_Is_Null) { newRow["DayLightSavingTimeDelta"] = DBNull.Value; } else { newRow["DayLightSavingTimeDelta"] = m_DayLightSavingTimeDelta; }
                if (m_InternalNumberIDForUndeliverableCalls_Is_Null) { newRow["InternalNumberIDForUndeliverableCalls"] = DBNull.Value; } else { newRow["InternalNumberIDForUndeliverableCalls"] = m_InternalNumberIDForUndeliverableCalls; }
                if (m_UndeliverableCallNumberNeedsConfigurarion_Is_Null) { newRow["UndeliverableCallNumberNeedsConfigurarion"] = DBNull.Value; } else { newRow["UndeliverableCallNumberNeedsConfigurarion"] = m_UndeliverableCallNumberNeedsConfigurarion; }
                if (m_ExternalNumberIDForUndeliverableCalls_Is_Null) { newRow["ExternalNumberIDForUndeliverableCalls"] = DBNull.Value; } else { newRow["ExternalNumberIDForUndeliverableCalls"] = m_ExternalNumberIDForUndeliverableCalls; }
                return newRow;
            }

            /// <summary>
            /// Uses SetNull true, so a null flag in the entry clears the column in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetLocations.LocationsRow dataRow)
            {
                ExecuteChanges(ref dataRow, true);
            }

            /// <summary>
            /// Only columns whose value differs are assigned, so unchanged rows report no change; the key is
            /// never changed. With SetNull false a null in the entry leaves the value in the row.
            /// </summary>
            internal virtual void ExecuteChanges(ref DataSetLocations.LocationsRow dataRow, bool SetNull)
            {
                // Columns are written one by one in a fixed order. If an assignment throws, for
                // example on a column constraint or a value of the wrong type, the catch below
                // undoes the row.
                try
                {
                    if (!m_Name_Is_Null)
                    {
                        // The IsNull test comes first, so SameValue is never handed DBNull from
                        // the row. Example: the entry holds "Main" and the row holds DBNull, so
                        // the value is assigned; if the row already holds "Main", nothing is
                        // written.
                        if (dataRow.IsNull("Name") || !TEnum.SameValue(m_Name, dataRow["Name"])) { dataRow["Name"] = m_Name; }
                    }
                    else if (SetNull && !dataRow.IsNull("Name"))
                    {
                        // Else branch example: the flag is true and the row holds "Main". SetNull
                        // true clears the column to DBNull, while SetNull false keeps "Main". If
                        // the row is already null, nothing is written.
                        dataRow["Name"] = DBNull.Value;
                    }
                    if (!m_LongDistCallPrefix_Is_Null)
                    {
                        if (dataRow.IsNull("LongDistCallPrefix") || !TEnum.SameValue(m_LongDistCallPrefix, dataRow["LongDistCallPrefix"])) { dataRow["LongDistCallPrefix"] = m_LongDistCallPrefix; }
                    }
                    else if (SetNull && !dataRow.IsNull("LongDistCallPrefix"))
                    {
                        dataRow["LongDistCallPrefix"] = DBNull.Value;
                    }
                    if (!m_InternationalCallPrefix_Is_Null)
                    {
                        if (dataRow.IsNull("InternationalCallPrefix") || !TEnum.SameValue(m_InternationalCallPrefix, dataRow["InternationalCallPrefix"])) { dataRow["InternationalCallPrefix"] = m_InternationalCallPrefix; }
                    }
                    else if (SetNull && !dataRow.IsNull("InternationalCallPrefix"))
                    {
                        dataRow["InternationalCallPrefix"] = DBNull.Value;
                    }
                    if (!m_CountryCode_Is_Null)
                    {
                        if (dataRow.IsNull("CountryCode") || !TEnum.SameValue(m_CountryCode, dataRow["CountryCode"])) { dataRow["CountryCode"] = m_CountryCode; }
                    }
                    else if (SetNull && !dataRow.IsNull("CountryCode"))
                    {
                        dataRow["CountryCode"] = DBNull.Value;
                    }
                    if (!m_AreaCode_Is_Null)
                    {
                        if (dataRow.IsNull("AreaCode") || !TEnum.SameValue(m_AreaCode, dataRow["AreaCode"])) { dataRow["AreaCode"] = m_AreaCode; }
                    }
                    else if (SetNull && !dataRow.IsNull("AreaCode"))
                    {
                        dataRow["AreaCode"] = DBNull.Value;
                    }
                    if (!m_Description_Is_Null)
                    {
                        if (dataRow.IsNull("Description") || !TEnum.SameValue(m_Description, dataRow["Description"])) { dataRow["Description"] = m_Description; }
                    }
                    else if (SetNull && !dataRow.IsNull("Description"))
                    {
                        dataRow["Description"] = DBNull.Value;
                    }
                    if (!m_DefaultPublicAccessPrefix_Is_Null)
                    {
                        if (dataRow.IsNull("DefaultPublicAccessPrefix") || !TEnum.SameValue(m_DefaultPublicAccessPrefix, dataRow["DefaultPublicAccessPrefix"])) { dataRow["DefaultPublicAccessPrefix"] = m_DefaultPublicAccessPrefix; }
                    }
                    else if (SetNull && !dataRow.IsNull("DefaultPublicAccessPrefix"))
                    {
                        dataRow["DefaultPublicAccessPrefix"] = DBNull.Value;
                    }
                    if (!m_MaxInterlocationCalls_Is_Null)
                    {
                        if (dataRow.IsNull("MaxInterlocationCalls") || !TEnum.SameValue(m_MaxInterlocationCalls, dataRow["MaxInterlocationCalls"])) { dataRow["MaxInterlocationCalls"] = m_MaxInterlocationCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("MaxInterlocationCalls"))
                    {
                        dataRow["MaxInterlocationCalls"] = DBNull.Value;
                    }
                    if (!m_SystemTimeZoneID_Is_Null)
                    {
                        if (dataRow.IsNull("SystemTimeZoneID") || !TEnum.SameValue(m_SystemTimeZoneID, dataRow["SystemTimeZoneID"])) { dataRow["SystemTimeZoneID"] = m_SystemTimeZoneID; }
                    }
                    else if (SetNull && !dataRow.IsNull("SystemTimeZoneID"))
                    {
                        dataRow["SystemTimeZoneID"] = DBNull.Value;
                    }
                    if (!m_TimeZoneDelta_Is_Null)
                    {
                        if (dataRow.IsNull("TimeZoneDelta") || !TEnum.SameValue(m_TimeZoneDelta, dataRow["TimeZoneDelta"])) { dataRow["TimeZoneDelta"] = m_TimeZoneDelta; }
                    }
                    else if (SetNull && !dataRow.IsNull("TimeZoneDelta"))
                    {
                        dataRow["TimeZoneDelta"] = DBNull.Value;
                    }
                    if (!m_BeginDayLightSavingTime_Is_Null)
                    {
                        if (dataRow.IsNull("BeginDayLightSavingTime") || !TEnum.SameValue(m_BeginDayLightSavingTime, dataRow["BeginDayLightSavingTime"])) { dataRow["BeginDayLightSavingTime"] = m_BeginDayLightSavingTime; }
                    }
                    else if (SetNull && !dataRow.IsNull("BeginDayLightSavingTime"))
                    {
                        dataRow["BeginDayLightSavingTime"] = DBNull.Value;
                    }
                    if (!m_EndDayLightSavingTime_Is_Null)
                    {
                        if (dataRow.IsNull("EndDayLightSavingTime") || !TEnum.SameValue(m_EndDayLightSavingTime, dataRow["EndDayLightSavingTime"])) { dataRow["EndDayLightSavingTime"] = m_EndDayLightSavingTime; }
                    }
                    else if (SetNull && !dataRow.IsNull("EndDayLightSavingTime"))
                    {
                        dataRow["EndDayLightSavingTime"] = DBNull.Value;
                    }
                    if (!m_DayLightSavingTimeDelta_Is_Null)
                    {
                        if (dataRow.IsNull("DayLightSavingTimeDelta") || !TEnum.SameValue(m_DayLightSavingTimeDelta, dataRow["DayLightSavingTimeDelta"])) { dataRow["DayLightSavingTimeDelta"] = m_DayLightSavingTimeDelta; }
                    }
                    else if (SetNull && !dataRow.IsNull("DayLightSavingTimeDelta"))
                    {
                        dataRow["DayLightSavingTimeDelta"] = DBNull.Value;
                    }
                    if (!m_InternalNumberIDForUndeliverableCalls_Is_Null)
                    {
                        if (dataRow.IsNull("InternalNumberIDForUndeliverableCalls") || !TEnum.SameValue(m_InternalNumberIDForUndeliverableCalls, dataRow["InternalNumberIDForUndeliverableCalls"])) { dataRow["InternalNumberIDForUndeliverableCalls"] = m_InternalNumberIDForUndeliverableCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("InternalNumberIDForUndeliverableCalls"))
                    {
                        dataRow["InternalNumberIDForUndeliverableCalls"] = DBNull.Value;
                    }
                    if (!m_UndeliverableCallNumberNeedsConfigurarion_Is_Null)
                    {
                        if (dataRow.IsNull("UndeliverableCallNumberNeedsConfigurarion") || !TEnum.SameValue(m_UndeliverableCallNumberNeedsConfigurarion, dataRow["UndeliverableCallNumberNeedsConfigurarion"])) { dataRow["UndeliverableCallNumberNeedsConfigurarion"] = m_UndeliverableCallNumberNeedsConfigurarion; }
                    }
                    else if (SetNull && !dataRow.IsNull("UndeliverableCallNumberNeedsConfigurarion"))
                    {
                        dataRow["UndeliverableCallNumberNeedsConfigurarion"] = DBNull.Value;
                    }
                    if (!m_ExternalNumberIDForUndeliverableCalls_Is_Null)
                    {
                        if (dataRow.IsNull("ExternalNumberIDForUndeliverableCalls") || !TEnum.SameValue(m_ExternalNumberIDForUndeliverableCalls, dataRow["ExternalNumberIDForUndeliverableCalls"])) { dataRow["ExternalNumberIDForUndeliverableCalls"] = m_ExternalNumberIDForUndeliverableCalls; }
                    }
                    else if (SetNull && !dataRow.IsNull("ExternalNumberIDForUndeliverableCalls"))
                    {
                        dataRow["ExternalNumberIDForUndeliverableCalls"] = DBNull.Value;
                    }
                }
                catch (Exception)
                {
                    // RejectChanges returns the row to its state at the last AcceptChanges. Edits
                    // made before this call are lost too, and a row in the Added state is removed
                    // from its table.
                    dataRow.RejectChanges();
                    // A bare throw keeps the original exception and its stack trace for the
                    // caller.
                    throw;
                }
            }

            /// <summary>
            /// Applies the entry to the row as a side effect. Use GetBoundDataRow(false) to read
            /// the row without changing it.
            /// </summary>
            public virtual DataSetLocations.LocationsRow GetBoundDataRow()
            {
                return GetBoundDataRow(true);
            }

            /// <summary>
            /// A detached row no longer matches stored data and is reported as a concurrency error; a deleted row
            /// is returned as it is, without applying the entry.
            /// </summary>
            public virtual DataSetLocations.LocationsRow GetBoundDataRow(bool applyChanges)
            {
                DataSetLocations.LocationsRow boundDataRow = (DataSetLocations.LocationsRow)DataRowStore.Instance[m_DataRowId].dataRow;
                // Detached means the row is no longer in a table, so nothing written to it would
                // reach stored data.
                if (boundDataRow.RowState == DataRowState.Detached)
                {
                    throw new SDBConcurrencyException("TLocationEntry is no longer valid.", false);
                }
                // Added, Unchanged and Modified rows get ExecuteChanges with SetNull true.
                if (applyChanges && boundDataRow.RowState != DataRowState.Deleted)
                {
                    ExecuteChanges(ref boundDataRow);
                }
                return boundDataRow;
            }

            /// <summary>
            /// Returns the data set that owns the bound row, which may differ from the one passed
            /// to UpdateDataSet.
            /// </summary>
            public virtual DataSetLocations GetBoundDataSet()
            {
                try
                {
                    return (DataSetLocations)DataRowStore.Instance[m_DataRowId].dataRow.Table.DataSet;
                }
                catch (Exception)
                {
                    // Every failure along the chain from id to DataSet becomes this same
                    // exception, and the original exception is not kept as an inner exception.
                    throw new SDBConcurrencyException("TLocationEntry is no longer valid.", false);
                }
            }

            /// <summary>The entry takes over the key the table assigned to the new row.</summary>
            public virtual DataSetLocations.LocationsRow AddToDataSet(ref DataSetLocations dataSet)
            {
                // If Rows.Add below throws, for example on a table constraint, the row is not
                // added and m_LocationID is not changed.
                DataSetLocations.LocationsRow newRow = CreateDataRow(dataSet.Locations);
                dataSet.Locations.Rows.Add(newRow);
                // The key is read only after Rows.Add, because the table fills it in on add.
                // m_DataRowId stays Guid.Empty, so passing the same entry to UpdateDataSet again
                // adds a second row.
                m_LocationID = (int)newRow["LocationID"];
                return newRow;
            }

            public virtual void Delete()
            {
                // Writes the entry's values into the row first. DataRow.Delete then removes an
                // Added row from the table outright and sets any other row's RowState to Deleted.
                DataSetLocations.LocationsRow boundDataRow = GetBoundDataRow();
                boundDataRow.Delete();
            }
        }
    }
}
