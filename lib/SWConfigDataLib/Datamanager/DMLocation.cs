/*
 * Reads locations into a typed DataSetLocations with their public access prefixes and fills value
 * lists. Before each write it recalculates every location's time zone fields from its
 * SystemTimeZoneID. updateDataSet calls ApplyTimeZone for the current year on each row that is not
 * deleted and only then writes the set, so the recalculated values go out in the same update.
 * Transition turns a daylight saving transition rule into a date in that year.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using SWConfigDataLib.Datamanager.Location;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Config;

namespace SWConfigDataLib.Datamanager
{
    /// <summary>The locations (Locations) with their public access prefixes.</summary>
    public class DMLocation : DMBase
    {
        [Flags]
        public enum SubtableNames { None = 0, none = None, sntNone = None, PublicAccessPrefix = 1, All = 1 }

        [Flags]
        public enum ValueLists { None = 0, InternalNumbers = 1, PublicNumbers = 2 }

        public static SubtableNames embeddedSubTables = SubtableNames.PublicAccessPrefix;

        public DMLocation() { }

        public DMLocation(SDBConnection connection, bool unused = false) : base(connection) { }

        public void fillDataSet(ref DataSetLocations ds, OrderBy[] orderBy, SubtableNames sub) => FillLocations(ds, orderBy, null, sub);

        public void fillDataSetByID(ref DataSetLocations ds, int LocationID, SubtableNames sub) => FillLocations(ds, null, "[LocationID] = @p0", sub, LocationID);

        public void fillDataSetByName(ref DataSetLocations ds, OrderBy[] orderBy, string Name, SubtableNames sub) => FillLocations(ds, orderBy, "[Name] LIKE @p0", sub, Name);

        public DataSetLocations.LocationsRow selectSingleEntry(ref DataSetLocations ds, int LocationID, bool withSubtables)
        {
            FillLocations(ds, null, "[LocationID] = @p0", withSubtables ? embeddedSubTables : SubtableNames.None, LocationID);
            return ds.Locations.FindByLocationID(LocationID);
        }

        private void FillLocations(DataSetLocations ds, OrderBy[] orderBy, string where, SubtableNames sub, params object[] args)
        {
            FillWhere(ds.Locations, orderBy, where, args);
            if ((sub & SubtableNames.PublicAccessPrefix) != 0)
                FillChildren(ds.PublicAccessPrefix, "LocationID", Keys(ds.Locations, "LocationID"));
        }

        /// <summary>
        /// Brings the daylight saving fields of every location up to date from its time zone, then writes
        /// the data set; changed tells whether any location's fields were recalculated.
        /// </summary>
        public int updateDataSet(DataSetLocations ds, out bool changed)
        {
            changed = false;
            foreach (DataSetLocations.LocationsRow row in ds.Locations.Where(r => r.RowState != DataRowState.Deleted))
                changed |= ApplyTimeZone(row, DateTime.Now.Year);
            return Update(ds, "Locations", "PublicAccessPrefix");
        }

        /// <summary>
        /// Sets TimeZoneDelta (base offset), the begin and end of this year's daylight saving time (in
        /// standard local time) and its delta, in minutes, from the location's system time zone.
        /// </summary>
        internal static bool ApplyTimeZone(DataSetLocations.LocationsRow row, int year)
        {
            // A row without a time zone, or whose ID the system does not know, is left as it is
            // and counts as unchanged.
            if (row.IsNull("SystemTimeZoneID"))
                return false;
            TimeZoneInfo zone;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById((string)row["SystemTimeZoneID"]);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException)
            {
                return false;
            }
            // These are the defaults for a zone without daylight saving in that year: no begin or
            // end (DBNull) and a delta of 0.
            object begin = DBNull.Value, end = DBNull.Value, delta = 0;
            TimeZoneInfo.AdjustmentRule rule = zone.SupportsDaylightSavingTime
                ? zone.GetAdjustmentRules().FirstOrDefault(r => r.DaylightDelta != TimeSpan.Zero && r.DateStart.Year <= year && r.DateEnd.Year >= year) : null;
            if (rule != null)
            {
                begin = Transition(rule.DaylightTransitionStart, year);
                end = Transition(rule.DaylightTransitionEnd, year);
                delta = (int)rule.DaylightDelta.TotalMinutes;
            }
            // Offsets are stored as whole minutes, so a base offset of one hour is written as 60,
            // and so is a one-hour daylight delta.
            object[] values = { (int)zone.BaseUtcOffset.TotalMinutes, begin, end, delta };
            string[] columns = { "TimeZoneDelta", "BeginDayLightSavingTime", "EndDayLightSavingTime", "DayLightSavingTimeDelta" };
            bool changed = false;
            for (int i = 0; i < columns.Length; i++)
            {
                // Cells are written only when they differ, because assigning a value marks the row
                // Modified even when the value is the same, and the write would then send
                // unchanged locations.
                if (!Equals(row[columns[i]], values[i]))
                {
                    row[columns[i]] = values[i];
                    changed = true;
                }
            }
            return changed;
        }

        private static DateTime Transition(TimeZoneInfo.TransitionTime t, int year)
        {
            // A fixed date rule is clamped to the month's length, so a day of 30 in a 28-day
            // February becomes the 28th.
            if (t.IsFixedDateRule)
                return new DateTime(year, t.Month, Math.Min(t.Day, DateTime.DaysInMonth(year, t.Month))).Add(t.TimeOfDay.TimeOfDay);
            var first = new DateTime(year, t.Month, 1);
            // Finds the first matching weekday, then adds whole weeks: for a month starting on a
            // Friday, Sunday in week 5 gives 1 + 2 + 28 = 31.
            int day = 1 + ((int)t.DayOfWeek - (int)first.DayOfWeek + 7) % 7 + (t.Week - 1) * 7;
            // Week 5 stands for the last such weekday. If the day overruns the month it steps back
            // a week, so in a 30-day month the same case yields 24.
            while (day > DateTime.DaysInMonth(year, t.Month))
                day -= 7;
            return new DateTime(year, t.Month, day).Add(t.TimeOfDay.TimeOfDay);
        }

        public DmltList getValueLists(ValueLists lists)
        {
            var result = new DmltList();
            // The value lists come back as a plain DataSet and are merged into a new DmltList.
            result.Merge(ValueLists(lists,
                List(ValueLists.InternalNumbers, "SELECT [InternalNumberID], [Number] FROM [InternalNumbers]"),
                List(ValueLists.PublicNumbers, "SELECT [PublicNumberID], [Number] FROM [PublicNumbers]")));
            return result;
        }
    }
}

namespace SWConfigDataLib.Datamanager.Location
{
    /// <summary>The value lists of the location manager, one table per requested list.</summary>
    public class DmltList : DataSet
    {
    }

    /// <summary>The settings of a location a reseller may change.</summary>
    [DataContract]
    public class ResellerLocationEntry
    {
        [DataMember] public int LocationID { get; set; }
        [DataMember] public int? InternalNumberIDForUndeliverableCalls { get; set; }
        [DataMember] public int? ExternalNumberIDForUndeliverableCalls { get; set; }
        [DataMember] public string DefaultPublicAccessPrefix { get; set; }
        [DataMember] public string SystemTimeZoneID { get; set; }
        [DataMember] public List<ResellerPublicAccessPrefix> PublicAccessPrefixes { get; set; } = new List<ResellerPublicAccessPrefix>();
    }

    [DataContract]
    public class ResellerPublicAccessPrefix
    {
        [DataMember] public string Prefix { get; set; }
    }
}
