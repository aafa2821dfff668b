/*
 * Describes a site's dialing rules and time settings. It holds the call prefixes, country and area
 * codes, the time zone id and deltas, optional daylight saving dates, and where undeliverable
 * calls go.
 */
using System;
using System.Collections.Generic;

namespace IpPbx.Configuration.Controller.Model
{
    public class Location
    {
        public Location()
        {
            // Starts empty so prefixes can be added without a null check.
            PublicAccessPrefixes = new List<PublicAccessPrefix>();
        }

        public int LocationID { get; set; }
        public string Name { get; set; }
        public string LongDistCallPrefix { get; set; }
        public string InternationalCallPrefix { get; set; }
        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public string Description { get; set; }
        public string DefaultPublicAccessPrefix { get; set; }
        public int? MaxInterlocationCalls { get; set; }

        /// <summary>
        /// The system time zone id is stored beside a fixed delta and optional daylight saving
        /// begin and end dates.
        /// </summary>
        public string SystemTimeZoneID { get; set; }
        public int TimeZoneDelta { get; set; }
        public DateTime? BeginDayLightSavingTime { get; set; }
        public DateTime? EndDayLightSavingTime { get; set; }
        public int? DayLightSavingTimeDelta { get; set; }
        /// <summary>
        /// Undeliverable calls may point at an internal number id, an external one, or neither,
        /// since both are nullable.
        /// </summary>
        public int? InternalNumberIDForUndeliverableCalls { get; set; }
        public bool UndeliverableCallNumberNeedsConfigurarion { get; set; }
        public int? ExternalNumberIdForUndeliverableCalls { get; set; }

        public virtual ICollection<PublicAccessPrefix> PublicAccessPrefixes { get; set; }
    }
}
