/*
 * COM-visible presence snapshot with an optional status, free status text and a nullable
 * forwarding flag.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiPresence
	{
		public CdsRestApiPresenceStatus? Status { get; set; }
		public string StatusText { get; set; }
		public bool? IsForwardingEnabled { get; set; }
	}
}
