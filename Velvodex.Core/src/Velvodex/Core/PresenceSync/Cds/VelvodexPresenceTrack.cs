/*
 * COM-visible tracking record per device: a login refresh time, an optional presence value and
 * presence refresh time, and a missed-update counter.
 */
using System;
using System.Runtime.InteropServices;

namespace Velvodex.Core.PresenceSync.Cds
{
	[ComVisible(true)]
	public class VelvodexPresenceTrack
	{
		public string DeviceId { get; set; }
		public DateTime RefreshLoginAfter { get; set; }
		public int? Presence { get; set; }
		public DateTime? RefreshPresenceAfter { get; set; }
		public int MissedFromUpdateCount { get; set; }
	}
}
