// Typed DataSet DataSetLocations: the tables and rows its data managers fill from and write to the configuration database.
using System;
using System.Data;

namespace SWConfigDataLib.Datamanager
{
    public partial class DataSetLocations : TypedDataSet
    {
        /// <summary>
        /// Holds two tables. PublicAccessPrefix rows are children of Locations through the
        /// LocationID column.
        /// </summary>
        public DataSetLocations() : base("DataSetLocations", new LocationsDataTable(), new PublicAccessPrefixDataTable())
        {
            Relate("FK_Locations_PublicAccessPrefix", "Locations", "LocationID", "PublicAccessPrefix", "LocationID");
        }

        public LocationsDataTable Locations => Table<LocationsDataTable>("Locations");

        public class LocationsDataTable : TypedTable<LocationsRow>
        {
            /// <summary>
            /// Only Name, TimeZoneDelta and UndeliverableCallNumberNeedsConfigurarion are declared
            /// with !, and LocationID with +. The daylight-saving columns are DateTime, and the row
            /// gives them no null tests.
            /// </summary>
            public LocationsDataTable() : base("Locations", "LocationID", "LocationID:int+ Name:string! LongDistCallPrefix:string InternationalCallPrefix:string CountryCode:string AreaCode:string Description:string DefaultPublicAccessPrefix:string MaxInterlocationCalls:int SystemTimeZoneID:string TimeZoneDelta:int! BeginDayLightSavingTime:DateTime EndDayLightSavingTime:DateTime DayLightSavingTimeDelta:int InternalNumberIDForUndeliverableCalls:int UndeliverableCallNumberNeedsConfigurarion:bool! ExternalNumberIDForUndeliverableCalls:int") { }
            /// <summary>
            /// Looks up a location by its LocationID key.
            /// </summary>
            public LocationsRow FindByLocationID(int locationID) => Find(locationID);
        }

        public class LocationsRow : TypedRow
        {
            internal LocationsRow(DataRowBuilder builder) : base(builder) { }
            public int LocationID { get => F<int>("LocationID"); set => this["LocationID"] = value; }
            /// <summary>
            /// TimeZoneDelta is declared with ! and DayLightSavingTimeDelta is not, yet neither has
            /// a null test on this row.
            /// </summary>
            public int TimeZoneDelta { get => F<int>("TimeZoneDelta"); set => this["TimeZoneDelta"] = value; }
            public DateTime BeginDayLightSavingTime { get => F<DateTime>("BeginDayLightSavingTime"); set => this["BeginDayLightSavingTime"] = value; }
            public DateTime EndDayLightSavingTime { get => F<DateTime>("EndDayLightSavingTime"); set => this["EndDayLightSavingTime"] = value; }
            public int DayLightSavingTimeDelta { get => F<int>("DayLightSavingTimeDelta"); set => this["DayLightSavingTimeDelta"] = value; }
            /// <summary>
            /// The two undeliverable-call ID columns are the ones with null tests below. Call
            /// IsInternalNumberIDForUndeliverableCallsNull or
            /// IsExternalNumberIDForUndeliverableCallsNull before reading these ints.
            /// </summary>
            public int InternalNumberIDForUndeliverableCalls { get => F<int>("InternalNumberIDForUndeliverableCalls"); set => this["InternalNumberIDForUndeliverableCalls"] = value; }
            public int ExternalNumberIDForUndeliverableCalls { get => F<int>("ExternalNumberIDForUndeliverableCalls"); set => this["ExternalNumberIDForUndeliverableCalls"] = value; }
            public bool IsExternalNumberIDForUndeliverableCallsNull() => IsNull("ExternalNumberIDForUndeliverableCalls");
            public bool IsInternalNumberIDForUndeliverableCallsNull() => IsNull("InternalNumberIDForUndeliverableCalls");
        }

        public PublicAccessPrefixDataTable PublicAccessPrefix => Table<PublicAccessPrefixDataTable>("PublicAccessPrefix");

        public class PublicAccessPrefixDataTable : TypedTable<PublicAccessPrefixRow>
        {
            /// <summary>
            /// Every column of a prefix row is declared as required. LocationID ties the prefix to
            /// its location through FK_Locations_PublicAccessPrefix.
            /// </summary>
            public PublicAccessPrefixDataTable() : base("PublicAccessPrefix", "PublicAccessPrefixID", "PublicAccessPrefixID:int+ Prefix:string! LocationID:int!") { }
            /// <summary>
            /// Create the row here, fill in Prefix and LocationID, and then pass it to
            /// AddPublicAccessPrefixRow so that it enters Rows. PublicAccessPrefixID is the column
            /// marked +.
            /// </summary>
            public PublicAccessPrefixRow NewPublicAccessPrefixRow() => NewTypedRow();
            public void AddPublicAccessPrefixRow(PublicAccessPrefixRow row) => Rows.Add(row);
        }

        public class PublicAccessPrefixRow : TypedRow
        {
            internal PublicAccessPrefixRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Prefix and LocationID have setters, so a row made by NewPublicAccessPrefixRow can be
            /// filled before it is added.
            /// </summary>
            public int PublicAccessPrefixID { get => F<int>("PublicAccessPrefixID"); set => this["PublicAccessPrefixID"] = value; }
            public string Prefix { get => F<string>("Prefix"); set => this["Prefix"] = value; }
            public int LocationID { get => F<int>("LocationID"); set => this["LocationID"] = value; }
        }
    }
}
