/*
 * COM-visible presence settings with nullable away and do-not-disturb flags, two texts each paired
 * with an optional expiration offset, and an optional login device type.
 */
using System;
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiPresenceConfiguration
	{
		public bool? IsAway { get; set; }
		public bool? DoNotDisturb { get; set; }
		public string AwayText { get; set; }
		public DateTimeOffset? Expiration { get; set; }
		public string AppointmentText { get; set; }
		public DateTimeOffset? AppointmentExpiration { get; set; }
		public CdsRestApiLoginDeviceType? LoginDeviceType { get; set; }
	}
}
