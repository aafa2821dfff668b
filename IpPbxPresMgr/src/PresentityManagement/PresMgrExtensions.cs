/*
 * Two extension methods on appointments that compare the start and end times with the current
 * moment.
 */
using System;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;

namespace IpPbxPresMgr.PresentityManagement
{
    internal static class PresMgrExtensions
    {
        /// <summary>
        /// Before the start it returns the start time; once the start has passed it returns the end
        /// time, even when that end is also in the past.
        /// </summary>
        internal static DateTimeOffset NextOrLast(this TAppointment appointment)
        {
            if (appointment.StartTime < DateTimeOffset.Now)
            {
                return appointment.EndTime;
            }

            return appointment.StartTime;
        }

        internal static bool IsOngoing(this TAppointment appointment)
        {
            // Both bounds are inclusive, and DateTimeOffset compares instants, so mixing Now and
            // UtcNow does not shift the window.
            return appointment.StartTime <= DateTimeOffset.Now && appointment.EndTime >= DateTimeOffset.UtcNow;
        }
    }
}
