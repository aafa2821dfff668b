/*
 * COM-visible data holder with an access token, a refresh token and an optional user id.
 */
using System.Runtime.InteropServices;

namespace Velvodex.Core.CdsRestClient.Model
{
	[ComVisible(true)]
	public class CdsRestApiAuthenticationResult
	{
		public string AccessToken { get; set; }
		public int? UserId { get; set; }
		public string RefreshToken { get; set; }
	}
}
