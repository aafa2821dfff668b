/*
 * Extends the presence publication data with an optional user id; COM-visible.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiLocalUserPresencePublication : CdsRestApiPresencePublication
	{
		public int? UserId { get; set; }
	}
}
