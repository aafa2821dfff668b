using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Velvodex.Core.CdsRestClient.Model;

namespace Velvodex.Core.CdsRestClient.Auth
{
    /// <summary>
    /// Gets a CDS token through the Windows login of the CDS (POST windowslogin/acquiretoken, sent
    /// with the client's Windows credentials), naming the PBX user in UserName, and keeps it until
    /// it is reset. Where a Password is given (no Windows identity, e.g. under Mono), the PBX login
    /// (POST login/acquiretoken) with UserName and Password gets it instead.
    /// </summary>
    public class CdsRestApiWindowsUserAuthenticationProvider : ICdsRestApiAuthenticationProvider
    {
        private readonly ILogger logger;
        private readonly SemaphoreSlim tokenLock = new SemaphoreSlim(1, 1);

        public CdsRestApiWindowsUserAuthenticationProvider(ILogger logger)
        {
            this.logger = logger;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        public CdsRestApiAuthenticationResult CurrentAccessToken { get; private set; }

        public async Task EnsureAccessTokenAsync(HttpClient httpClient)
        {
            await tokenLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (CurrentAccessToken != null)
                    return;

                logger.LogTrace($"Acquiring a CDS token for {UserName}");
                var payload = new StringContent(JsonConvert.SerializeObject(string.IsNullOrEmpty(Password) ? (object)new { UserName } : new { UserName, Password }), Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(string.IsNullOrEmpty(Password) ? "windowslogin/acquiretoken" : "login/acquiretoken", payload).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var token = JsonConvert.DeserializeObject<CdsRestApiAuthenticationResult>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.AccessToken);
                CurrentAccessToken = token;
            }
            finally
            {
                tokenLock.Release();
            }
        }

        public void ResetAccessToken()
        {
            CurrentAccessToken = null;
        }
    }
}
