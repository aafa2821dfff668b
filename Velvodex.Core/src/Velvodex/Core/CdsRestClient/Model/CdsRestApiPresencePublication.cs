/*
 * COM-visible base for presence publication data, with a nullable device id, type and period in
 * seconds.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]

	public class CdsRestApiPresencePublication
	{
		public string DeviceUuid { get; set; }
		public CdsRestApiPresencePublicationType? Type { get; set; }
		public int? PeriodInSeconds { get; set; }
		/// <summary>
		/// Unlike the other fields this flag is not nullable, and it starts as true.
		/// </summary>
		public bool CannotModifyLoginStatus { get; set; } = true;
	}
}
