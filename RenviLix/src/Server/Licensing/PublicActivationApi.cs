using System;
using System.Net.Http;
using System.Text;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.Config;
using WebVersion = IpPbx.Web.Model.Version;

namespace RenviLix.Server.Licensing
{
    /// <summary>
    /// The public (not signed-in) activation endpoint of the licence service: an installation that
    /// has no valid activation yet asks for its activation document here. The address and the
    /// outbound proxy come from the global configuration (LicensingServerConnectionSettingsProvider).
    /// The resource paths are a reconstruction; the service is not part of this repository.
    /// </summary>
    public sealed class PublicActivationApi : IPublicActivationApi, IDisposable
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(PublicActivationApi));
        private readonly HttpClient _client;

        public PublicActivationApi()
        {
            var settings = new LicensingServerConnectionSettingsProvider().GetSettings();
            var handler = new HttpClientHandler();
            if (settings.Proxy != null)
            {
                handler.Proxy = settings.Proxy;
                handler.UseProxy = true;
            }
            string address = settings.BaseAddress ?? IpPbx.Cloud.RegistrationApi.Domain.RequestDocumentProvider.LicenseServerBaseUrl;
            _client = new HttpClient(handler)
            {
                BaseAddress = new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/"),
                Timeout = TimeSpan.FromSeconds(60),
            };
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        public WebVersion GetApiVersion()
        {
            var response = _client.GetAsync("api/public/version").GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<WebVersion>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Null when the service refuses the request; <paramref name="result"/> then carries its
        /// message.
        /// </summary>
        public ActivationDocument GetActivationDocument(ActivationRequest request, out string documentAsString, out ActivationResultInfo result)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = _client.PostAsync("api/public/activation", content).GetAwaiter().GetResult();
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                ClassTrace.TraceError(nameof(GetActivationDocument), "{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                documentAsString = null;
                result = new ActivationResultInfo { Success = false, Message = string.IsNullOrEmpty(body) ? response.ReasonPhrase : body };
                return null;
            }
            documentAsString = body;
            result = new ActivationResultInfo { Success = true };
            return JsonConvert.DeserializeObject<ActivationDocument>(body);
        }

        /// <summary>Whether the service knows the activation key and would activate with it.</summary>
        public bool ValidateActivationKey(string activationKey)
        {
            var response = _client.GetAsync("api/public/activationkey/" + Uri.EscapeDataString(activationKey ?? string.Empty)).GetAwaiter().GetResult();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<bool>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
    }
}
