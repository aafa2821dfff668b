using System;
using System.Linq;
using System.Runtime.Serialization;

namespace RenviLix.Transport.Locations
{
    /// <summary>A time zone of the server's system, as a location's SystemTimeZoneID refers to it.</summary>
    [DataContract]
    public class TTimeZoneInformation
    {
        [DataMember] public string Id;
        [DataMember] public string DisplayName;

        public static TTimeZoneInformation[] CreateTransportArray()
        {
            return TimeZoneInfo.GetSystemTimeZones().Select(z => new TTimeZoneInformation { Id = z.Id, DisplayName = z.DisplayName }).ToArray();
        }
    }
}
