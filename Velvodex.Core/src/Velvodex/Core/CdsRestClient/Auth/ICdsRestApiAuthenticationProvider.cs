using System.Net.Http;
using System.Threading.Tasks;
using Velvodex.Core.CdsRestClient.Model;

namespace Velvodex.Core.CdsRestClient.Auth
{
    public interface ICdsRestApiAuthenticationProvider
    {
        /// <summary>
        /// Fetches a token if none is held and sets it as the client's bearer authorization.
        /// </summary>
        Task EnsureAccessTokenAsync(HttpClient httpClient);

        CdsRestApiAuthenticationResult CurrentAccessToken { get; }

        void ResetAccessToken();
    }
}
