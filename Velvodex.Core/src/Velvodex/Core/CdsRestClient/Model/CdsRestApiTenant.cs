/*
 * COM-visible model of a tenant carrying only its optional SiteId.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiTenant
	{
		public int? SiteId { get; set; }
	}
}
