/*
 * Sets a fixed bearer token, given at construction, on every Graph request; the token is never
 * renewed, so requests succeed only while that token stays valid.
 */
using Microsoft.Graph;
using SWConfigDataSharedLib.Tracing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace RenviLix.Server.UserSync
{
	public class UserAuthenticationProvider : IAuthenticationProvider
	{
		private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.FederatedSyncLdap, typeof(UserAuthenticationProvider));

		private readonly string _accessToken;

		public UserAuthenticationProvider(string accessToken)
		{
			_accessToken = accessToken;
		}

		public async Task AuthenticateRequestAsync(HttpRequestMessage request)
		{
			await Task.Run(() => request.Headers.Authorization = new AuthenticationHeaderValue("bearer", _accessToken));
		}
	}
}
