/*
 * Reads the Locations rows of a DataSetLocations into flat serializable entries, one per row. Init
 * turns every column into a value field plus an _Is_Null flag, in the order the fields are
 * declared. The entries carry no row id and no method writes them back. They only carry data out
 * of the dataset, and edits to an entry change nothing in it.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.Transport.IppbxServer
{
    /// <summary>
    /// Transfer list of the Locations rows of a DataSetLocations.
    /// </summary>
    [DataContract]
    public class TLocationEnum : TEnum
    {
        [DataMember] public TLocationEntry[] LocationsEntries;

        public TLocationEnum() : base() { }

        /// <summary>
        /// forUpdate is passed on, but the row constructor never reads it.
        /// </summary>
        public TLocationEnum(DataSetLocations dataSet) : this(dataSet, false) { }

        public TLocationEnum(DataSetLocations dataSet, bool forUpdate) : this(dataSet.Locations.Rows.Cast<DataRow>().ToArray(), forUpdate) { }

        public TLocationEnum(DataRow[] rows) : this(rows, false) { }

        /// <summary>The entries are copies only: they are not bound to their rows, whatever forUpdate says.</summary>
        public TLocationEnum(DataRow[] rows, bool forUpdate)
        {
            foreach (DataRow row in rows)
            {
                // The cast throws InvalidCastException for rows not from the Locations table; each
                // entry reads its row once, so later edits to the row do not reach it.
                objectList.Add(new TLocationEntry((DataSetLocations.LocationsRow)row));
            }
            // Snapshot of the inherited objectList at construction.
            LocationsEntries = objectList.Cast<TLocationEntry>().ToArray();
        }

        [DataContract]
        public class TLocationEntry
        {
            /// <summary>
            /// A value field is meaningful only while its _Is_Null flag is false; otherwise a new
            /// entry holds the type default, for example 0 for m_LocationID or DateTime.MinValue
            /// for the daylight saving dates.
            /// </summary>
            [DataMember] public int m_LocationID;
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
            [DataMember] public int m_MaxInterlocationCalls;
            [DataMember] public bool m_MaxInterlocationCalls_Is_Null;
            [DataMember] public string m_SystemTimeZoneID;
            [DataMember] public bool m_SystemTimeZoneID_Is_Null;
            [DataMember] public int m_TimeZoneDelta;
            [DataMember] public bool m_TimeZoneDelta_Is_Null;
            [DataMember] public DateTime m_BeginDayLightSavingTime;
            [DataMember] public bool m_BeginDayLightSavingTime_Is_Null;
            [DataMember] public DateTime m_EndDayLightSavingTime;
            [DataMember] public bool m_EndDayLightSavingTime_Is_Null;
            [DataMember] public int m_DayLightSavingTimeDelta;
            [DataMember] public bool m_DayLightSavingTimeDelta_Is_Null;
            [DataMember] public int m_InternalNumberIDForUndeliverableCalls;
            [DataMember] public bool m_InternalNumberIDForUndeliverableCalls_Is_Null;
            [DataMember] public bool m_UndeliverableCallNumberNeedsConfigurarion;
            [DataMember] public bool m_UndeliverableCallNumberNeedsConfigurarion_Is_Null;
            [DataMember] public int m_ExternalNumberIDForUndeliverableCalls;
            [DataMember] public bool m_ExternalNumberIDForUndeliverableCalls_Is_Null;

            public TLocationEntry() : base() { }

            public TLocationEntry(DataSetLocations.LocationsRow dataRow)
            {
                Init(dataRow);
            }

            public virtual void Init(DataSetLocations.LocationsRow dataRow)
            {
                // The casts unbox, so each column must hold exactly the stated type: string for
                // the prefix, code, name and time zone columns, int for the IDs, counts and
                // deltas, DateTime for the daylight saving bounds and bool for
                // UndeliverableCallNumberNeedsConfigurarion. Any other type throws
                // InvalidCastException and leaves the entry partly filled.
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
                // Example: a row whose BeginDayLightSavingTime is DBNull sets the flag true and
                // leaves the date at its default, so a reader must check the flag before using the
                // date.
                m_BeginDayLightSavingTime_Is_Null = dataRow.IsNull("BeginDayLightSavingTime");
                if (!m_BeginDayLightSavingTime_Is_Null) { m_BeginDayLightSavingTime = (DateTime)dataRow["BeginDayLightSavingTime"]; }
                m_EndDayLightSavingTime_Is_Null = dataRow.IsNull("EndDayLightSavingTime");
                if (!m_EndDayLightSavingTime_Is_Null) { m_EndDayLightSavingTime = (DateTime)dataRow["EndDayLightSavingTime"]; }
                m_DayLightSavingTimeDelta_Is_Null = dataRow.IsNull("DayLightSavingTimeDelta");
                if (!m_DayLightSavingTimeDelta_Is_Null) { m_DayLightSavingTimeDelta = (int)dataRow["DayLightSavingTimeDelta"]; }
                m_InternalNumberIDForUndeliverableCalls_Is_Null = dataRow.IsNull("InternalNumberIDForUndeliverableCalls");
                if (!m_InternalNumberIDForUndeliverableCalls_Is_Null) { m_InternalNumberIDForUndeliverableCalls = (int)dataRow["InternalNumberIDForUndeliverableCalls"]; }
                m_UndeliverableCallNumberNeedsConfigurarion_Is_Null = dataRow.IsNull("UndeliverableCallNumberNeedsConfigurarion");
                if (!m_UndeliverableCallNumberNeedsConfigurarion_Is_Null) { m_UndeliverableCallNumberNeedsConfigurarion = (bool)dataRow["UndeliverableCallNumberNeedsConfigurarion"]; }
                // DataRow.IsNull throws when the table lacks a column named here, so the Locations
                // schema must contain every column this method reads.
                m_ExternalNumberIDForUndeliverableCalls_Is_Null = dataRow.IsNull("ExternalNumberIDForUndeliverableCalls");
                if (!m_ExternalNumberIDForUndeliverableCalls_Is_Null) { m_ExternalNumberIDForUndeliverableCalls = (int)dataRow["ExternalNumberIDForUndeliverableCalls"]; }
            }
        }
    }
}
