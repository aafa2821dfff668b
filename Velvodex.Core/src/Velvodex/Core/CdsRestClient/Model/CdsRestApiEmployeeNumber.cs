/*
 * COM-visible pair of a number string and its optional number type.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiEmployeeNumber
	{
		public string Number { get; set; }
		public CdsRestApiEmployeeNumberType? NumberType { get; set; }
	}
}
