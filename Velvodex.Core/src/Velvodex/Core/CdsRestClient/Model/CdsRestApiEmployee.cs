/*
 * COM-visible data holder for one employee that combines nullable site and employee ids, a name
 * and a number with nested presence and bitmap objects and a collection of further numbers, each
 * with its own type.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiEmployee
	{
		public int? SiteId { get; set; }
		public int? EmployeeId { get; set; }
		public CdsRestApiPresence Presence { get; set; }
		public string Name { get; set; }
		public string ChatUserId { get; set; }
		public string Number { get; set; }
		public CdsRestApiBitmapInfo Bitmap { get; set; }
		public ICollection<CdsRestApiEmployeeNumber> AllEmployeeNumbers { get; set; }
	}
}
