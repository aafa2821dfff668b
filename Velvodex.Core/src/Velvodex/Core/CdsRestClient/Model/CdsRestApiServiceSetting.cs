/*
 * COM-visible service setting record: a service name and key, with a string value and a nullable
 * integer value.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiServiceSetting
	{
		public string Service { get; set; }
		public string Key { get; set; }
		public string ValueString { get; set; }
		public int? ValueDword { get; set; }
	}
}
