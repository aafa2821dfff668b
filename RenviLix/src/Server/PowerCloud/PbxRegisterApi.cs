/*
 * Talks to the licence and registration service over HTTP and caches the service-account token for
 * the whole process. AcquireToken, guarded by TokenLock, logs in through a short-lived client from
 * CreateClient and keeps the token in the static _token until shortly before it expires; Reset
 * clears it. Each instance builds its own client from the same settings. When asked to connect,
 * the constructor puts the token on that client once and probes the version to set Connected. The
 * public methods map onto resource paths and go through Send or SendSync, which send JSON, throw
 * HttpRequestException carrying the body on failure, and return the raw body for string or a
 * deserialized object otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.RedirectProvisioningService;
using IpPbx.LORVENIA.Provisioning.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.Config;
using RenviLix.Server.PowerCloud.Model;
using WebVersion = IpPbx.Web.Model.Version;

namespace RenviLix.Server.PowerCloud
{
    /// <summary>
    /// HTTP client of the licence and registration service (address in
    /// LicenseManager.LicenseServerAddress): registration and licence documents, federation
    /// configuration, the profile lists, usage upload, the redirect provisioning service (RPS) and
    /// the phone files kept there.
    ///
    /// The service is not part of this repository, so the resource paths below (under "api/") and
    /// the token request (OAuth2 password grant at "token" with the service account of
    /// ServerConnectionSettings) are a reconstruction; an installation without a configured licence
    /// server never gets a connection (<see cref="Connected"/> stays false) and every call that
    /// needs one fails with an <see cref="InvalidOperationException"/>.
    ///
    /// <c>new PbxRegisterApi(true)</c> signs in and checks the service version; with false only the
    /// anonymous calls (version, UC tenant info) can be used.
    /// </summary>
    public sealed class PbxRegisterApi : IDisposable
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(PbxRegisterApi));
        /// <summary>
        /// Used for the login client and for every instance client.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
        private static readonly object TokenLock = new object();
        /// <summary>
        /// Shared by all instances and by every caller of AcquireToken; it is only read or written
        /// while TokenLock is held.
        /// </summary>
        private static PowerCloudAccessToken _token;

        /// <summary>
        /// Null when no licence server is configured; the Client property checks for that.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>Base address of the licence service; empty when none is configured.</summary>
        public static string BaseAddress => LicenseManager.LicenseServerAddress?.BaseAddress ?? string.Empty;

        /// <summary>Drops the cached token (activation or licence server changed).</summary>
        public static void Reset()
        {
            lock (TokenLock)
            {
                // The next AcquireToken call has to log in again.
                _token = null;
            }
        }

        /// <summary>
        /// A bearer token of the service account; a cached one is reused until 5 minutes before it
        /// runs out. Throws when no licence server or no account is configured, or the service
        /// refuses the login.
        /// </summary>
        public static PowerCloudAccessToken AcquireToken(out DateTime? validTo)
        {
            lock (TokenLock)
            {
                // A token with less than 5 minutes left counts as expired: one with 4 minutes left
                // is replaced, while one with 6 minutes left is reused.
                if (_token == null || _token.ExpiresOn <= DateTime.UtcNow.AddMinutes(5))
                {
                    var settings = LicenseManager.LicenseServerAddress;
                    if (settings == null || string.IsNullOrEmpty(settings.BaseAddress))
                    {
                        // These checks run only when a login is actually needed, so a cached token
                        // is still returned after the settings are cleared, until Reset is called.
                        throw new InvalidOperationException("No licence server is configured");
                    }
                    if (string.IsNullOrEmpty(settings.LicenseServerUsername))
                    {
                        throw new InvalidOperationException("No licence server account is configured");
                    }
                    // The login uses its own client, disposed right after; it has the same
                    // certificate, proxy and timeout as the instance clients.
                    using (var client = CreateClient(settings))
                    {
                        var form = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("grant_type", "password"),
                            new KeyValuePair<string, string>("username", settings.LicenseServerUsername),
                            new KeyValuePair<string, string>("password", settings.LicenseServerPassword ?? string.Empty),
                        });
                        // Password grant posted as a form to "token", relative to the service base
                        // address. The call blocks while TokenLock is held, so concurrent callers
                        // wait for it.
                        var response = client.PostAsync("token", form).GetAwaiter().GetResult();
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            // The error message contains the status and reason but not the body.
                            throw new InvalidOperationException($"Licence server login failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        }
                        var json = JObject.Parse(body);
                        // A missing expires_in is taken as 3600 seconds. The expiry is counted
                        // from the local clock after the response, so a reply claiming 3600
                        // seconds is refreshed about 55 minutes later.
                        int expiresIn = json.Value<int?>("expires_in") ?? 3600;
                        _token = new PowerCloudAccessToken
                        {
                            AccessToken = json.Value<string>("access_token"),
                            ExpiresOn = DateTime.UtcNow.AddSeconds(expiresIn),
                        };
                    }
                }
                // validTo is filled for both a cached token and a new one.
                validTo = _token.ExpiresOn;
                return _token;
            }
        }

        /// <summary>
        /// Builds a client from the connection settings: optional client certificate, optional
        /// proxy, base address and timeout.
        /// </summary>
        private static HttpClient CreateClient(ServerConnectionSettings settings)
        {
            var handler = new HttpClientHandler();
            if (settings.ClientCertificate != null)
            {
                handler.ClientCertificates.Add(settings.ClientCertificate);
            }
            if (settings.Proxy != null)
            {
                handler.Proxy = settings.Proxy;
                // The proxy is used only when the settings supply one.
                handler.UseProxy = true;
            }
            if (!settings.CheckServerSslCertificate)
            {
                // The PowerCloud licence server is reached by a system account inside the platform.
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }
            // Appends a trailing slash so the relative "api/..." paths resolve below the base path
            // instead of replacing its last segment.
            string address = settings.BaseAddress.EndsWith("/", StringComparison.Ordinal) ? settings.BaseAddress : settings.BaseAddress + "/";
            return new HttpClient(handler) { BaseAddress = new Uri(address), Timeout = RequestTimeout };
        }

        /// <summary>True when the login and the version query succeeded.</summary>
        public bool Connected { get; private set; }

        public PbxRegisterApi(bool connect)
        {
            var settings = LicenseManager.LicenseServerAddress;
            if (settings == null || string.IsNullOrEmpty(settings.BaseAddress))
            {
                ClassTrace.TraceInfo(".ctor", "No licence server configured");
                // Returning here leaves _client null; GetApiVersion then returns null, and every
                // other call throws from the Client property.
                return;
            }
            // The client is created even without connect, so the anonymous calls work, but it
            // carries no Authorization header.
            _client = CreateClient(settings);
            if (!connect)
            {
                return;
            }
            try
            {
                var token = AcquireToken(out _);
                // The header is set only here, at construction, with the token current at that
                // time.
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.AccessToken);
                // Connected becomes true only when the version query returns a document.
                Connected = GetApiVersion() != null;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceWarning(".ctor", "Licence server {0} not reachable: {1}", settings.BaseAddress, ex.Message);
                // Any failure during login or the probe is traced and swallowed; the client stays
                // usable for anonymous calls.
                Connected = false;
            }
        }

        public void Dispose()
        {
            // Null-conditional, because no client exists without a licence server.
            _client?.Dispose();
        }

        #region HTTP helpers

        private HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    throw new InvalidOperationException("No licence server is configured");
                }
                return _client;
            }
        }

        private static StringContent Json(object document)
        {
            return new StringContent(JsonConvert.SerializeObject(document), Encoding.UTF8, "application/json");
        }

        private static string TraceIdOf(HttpResponseMessage response)
        {
            // Returns the first X-Trace-Id header value, or null when the response has none.
            return response.Headers.TryGetValues("X-Trace-Id", out var values) ? values.FirstOrDefault() : null;
        }

        private static async Task<string> ReadBody(HttpResponseMessage response, string operation)
        {
            // The body is read first so that the exception text can include it.
            string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{operation}: {(int)response.StatusCode} {response.ReasonPhrase} {body}");
            }
            return body;
        }

        private async Task<T> Send<T>(HttpMethod method, string path, object document, string operation)
        {
            var request = new HttpRequestMessage(method, path);
            if (document != null)
            {
                // A ready HttpContent, such as the multipart upload, is sent as is; any other
                // document is serialized to JSON.
                request.Content = document is HttpContent content ? content : Json(document);
            }
            var response = await Client.SendAsync(request).ConfigureAwait(false);
            // ReadBody throws on a failure status, so the lines below only see successful bodies.
            string body = await ReadBody(response, operation).ConfigureAwait(false);
            if (typeof(T) == typeof(string))
            {
                return (T)(object)body;
            }
            // An empty body yields default(T), which is null for reference types.
            return string.IsNullOrEmpty(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
        }

        private T SendSync<T>(HttpMethod method, string path, object document, string operation, out string traceId)
        {
            var request = new HttpRequestMessage(method, path);
            if (document != null)
            {
                // Unlike Send, this variant always serializes the document as JSON.
                request.Content = Json(document);
            }
            var response = Client.SendAsync(request).GetAwaiter().GetResult();
            // The trace id is taken before the status check, so it is set on every successful
            // return.
            traceId = TraceIdOf(response);
            string body = ReadBody(response, operation).GetAwaiter().GetResult();
            if (typeof(T) == typeof(string))
            {
                return (T)(object)body;
            }
            return string.IsNullOrEmpty(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
        }

        private T SendSync<T>(HttpMethod method, string path, object document, string operation)
        {
            // Overload for callers that have no use for the trace id.
            return SendSync<T>(method, path, document, operation, out _);
        }

        private static string Escape(string value)
        {
            // A null value becomes an empty string, and reserved characters are percent-encoded so
            // that values stay inside one path segment or query value.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        #endregion

        #region service

        /// <summary>Version of the service API; null when no licence server is configured.</summary>
        public WebVersion GetApiVersion()
        {
            // Checked here so that a missing configuration gives null instead of an exception.
            if (_client == null)
            {
                return null;
            }
            // Called without a token by non-connecting instances; whether the service accepts that
            // depends on the service.
            return SendSync<WebVersion>(HttpMethod.Get, "api/version", null, nameof(GetApiVersion));
        }

        /// <summary>The address this installation is reached from (the one used towards the licence server).</summary>
        public IPAddress GetOwnIpAddress()
        {
            // Delegates entirely to LicenseManager.
            return LicenseManager.GetOwnIpAddress();
        }

        #endregion

        #region registration and licences

        public TenantPbxInstanceRegistrationInfoV2 RegisterPbxAndGetLicenseDocument(TenantPbxInstanceRegisterParametersV2 parameters)
        {
            // Blocking POST; any failure status throws HttpRequestException.
            return SendSync<TenantPbxInstanceRegistrationInfoV2>(HttpMethod.Post, "api/tenantpbxinstance/register", parameters, nameof(RegisterPbxAndGetLicenseDocument));
        }

        /// <summary>The signed licence document (XML); empty when the service has no newer one.</summary>
        public string GetLicenseDocument(LicenseRequest request)
        {
            // Requested as string, so the body comes back unparsed.
            return SendSync<string>(HttpMethod.Post, "api/license/document", request, nameof(GetLicenseDocument));
        }

        public string GetReactivationCode(LicenseRequest request)
        {
            string body = SendSync<string>(HttpMethod.Post, "api/license/reactivationcode", request, nameof(GetReactivationCode));
            // The key arrives as a JSON string, so surrounding quotes are trimmed: the body
            // "\"ABC\"" gives ABC. An empty body gives null.
            return string.IsNullOrEmpty(body) ? null : body.Trim('"');
        }

        /// <summary>The activation document of the tenant; the raw JSON comes back in <paramref name="sourceData"/>.</summary>
        public ActivationDocument GetTenantActivationDocument(ActivationRequest request, out string sourceData)
        {
            sourceData = SendSync<string>(HttpMethod.Post, "api/activation/tenant", request, nameof(GetTenantActivationDocument));
            // The raw JSON goes out through sourceData before it is parsed; an empty body gives a
            // null document.
            return string.IsNullOrEmpty(sourceData) ? null : JsonConvert.DeserializeObject<ActivationDocument>(sourceData);
        }

        public bool UploadUsageDocument(string usageDocument)
        {
            // A null document is sent as an empty body.
            var content = new StringContent(usageDocument ?? string.Empty, Encoding.UTF8, "application/json");
            var response = Client.PostAsync("api/license/usage", content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                // Failure is traced and returned as false, not thrown.
                ClassTrace.TraceError(nameof(UploadUsageDocument), "{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
            }
            return response.IsSuccessStatusCode;
        }

        public TenantPbxInstanceResellerInfo GetOnPremiseResellerInfo(string tenantName)
        {
            // The tenant name is escaped as a query value.
            return SendSync<TenantPbxInstanceResellerInfo>(HttpMethod.Get, "api/reseller/info?tenant=" + Escape(tenantName), null, nameof(GetOnPremiseResellerInfo));
        }

        /// <summary>The UC tenant of a user (or of "*@domain"); null when the service knows none.</summary>
        public UcTenantInfo GetUcTenantInfo(string userOrDomain)
        {
            // The user or domain text is escaped, so "@" and similar characters reach the service
            // encoded.
            return SendSync<UcTenantInfo>(HttpMethod.Get, "api/uctenant/info?user=" + Escape(userOrDomain), null, nameof(GetUcTenantInfo));
        }

        public AdminProfileInfoList GetAdminProfileInfoList(string knownHash)
        {
            // The caller's known hash goes in the query; what comes back for an unchanged hash is
            // decided by the service.
            return SendSync<AdminProfileInfoList>(HttpMethod.Get, "api/profiles/admin?hash=" + Escape(knownHash), null, nameof(GetAdminProfileInfoList));
        }

        public SipProviderProfileInfoList GetSipProviderProfileInfoList(string knownHash)
        {
            return SendSync<SipProviderProfileInfoList>(HttpMethod.Get, "api/profiles/sipprovider?hash=" + Escape(knownHash), null, nameof(GetSipProviderProfileInfoList));
        }

        #endregion

        #region federation

        public FederationConfig GetFederationConfig(out string traceId)
        {
            // The tenant comes from LicenseManager.InstanceId, not from a parameter; the trace id
            // comes back through the out parameter.
            return SendSync<FederationConfig>(HttpMethod.Get, "api/federation/config?tenant=" + Escape(LicenseManager.InstanceId), null, nameof(GetFederationConfig), out traceId);
        }

        public FederationConfig PutFederationConfig(FederationConfig config, out string traceId)
        {
            // The updated configuration is sent as JSON with PUT, and the service's answer is
            // returned.
            return SendSync<FederationConfig>(HttpMethod.Put, "api/federation/config?tenant=" + Escape(LicenseManager.InstanceId), config, nameof(PutFederationConfig), out traceId);
        }

        /// <summary>Removes the chat (operator) subscription of a user at the cloud services.</summary>
        public async Task<bool> DeleteOperatorUserSubscription(Guid chatUserId)
        {
            // The "D" format writes the GUID as 32 hex digits in hyphenated groups.
            var response = await Client.DeleteAsync("api/operator/subscriptions/" + chatUserId.ToString("D") + "?tenant=" + Escape(LicenseManager.InstanceId)).ConfigureAwait(false);
            // A 404 counts as success, because the subscription is already gone.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }

        #endregion

        #region redirect provisioning service (RPS)

        public Task<DeviceRegistrationResponse> RpsRegister(DevicesRegistrationInfo registrationInfo)
        {
            // Asynchronous; failure surfaces as HttpRequestException when the task is awaited.
            return Send<DeviceRegistrationResponse>(HttpMethod.Post, "api/rps/devices", registrationInfo, nameof(RpsRegister));
        }

        public Task<DeviceRegistrationResponse> RpsUpdateRegistration(DevicesRegistrationInfo registrationInfo)
        {
            return Send<DeviceRegistrationResponse>(HttpMethod.Put, "api/rps/devices", registrationInfo, nameof(RpsUpdateRegistration));
        }

        public Task<DeviceRegistrationResponse> RpsUnregister(DevicesRegistrationInfo registrationInfo)
        {
            // Unregistering uses POST on a separate path rather than DELETE, so it can carry the
            // registration document.
            return Send<DeviceRegistrationResponse>(HttpMethod.Post, "api/rps/devices/unregister", registrationInfo, nameof(RpsUnregister));
        }

        public Task<DeviceStatusResponse> RpsGetDeviceRegistrationStatus(string vendorId, string deviceTypeId, string macAddress)
        {
            // The MAC address is a path segment, while vendor and device type go in the query, all
            // escaped.
            return Send<DeviceStatusResponse>(HttpMethod.Get,
                "api/rps/devices/" + Escape(macAddress) + "?vendor=" + Escape(vendorId) + "&deviceType=" + Escape(deviceTypeId),
                null, nameof(RpsGetDeviceRegistrationStatus));
        }

        /// <summary>
        /// Stores the provisioning files of a phone at the service (it serves them to the phone and
        /// points the phone's RPS entry at them).
        /// </summary>
        public async Task<PhoneFilesUploadResult> UploadPhoneFiles(string instanceId, string vendorName, UserLorveniaDevice device, VelvodexRpsDeviceProvisioning provisioning)
        {
            using (var content = new MultipartFormDataContent())
            {
                // A null provisioning or file list sends a form with no file parts.
                foreach (var file in provisioning?.FileList ?? new List<ProvisioningFile>())
                {
                    // The part file name is Name plus "." and Extension, or just Name when there
                    // is no extension; null Data is sent as an empty part.
                    string name = string.IsNullOrEmpty(file.Extension) ? file.Name : file.Name + "." + file.Extension;
                    content.Add(new ByteArrayContent(file.Data ?? new byte[0]), "files", name);
                }
                string path = "api/tenantpbxinstance/" + Escape(instanceId) + "/phonefiles/" + Escape(device.MacAddress)
                    + "?vendor=" + Escape(provisioning?.VendorName ?? vendorName);
                // Awaited inside the using block, so the multipart content is disposed only after
                // the request has finished.
                return await Send<PhoneFilesUploadResult>(HttpMethod.Post, path, content, nameof(UploadPhoneFiles)).ConfigureAwait(false);
            }
        }

        public async Task<bool> DeletePhoneFiles(UserLorveniaDevice device)
        {
            // The tenant comes from LicenseManager.InstanceId rather than a parameter.
            string path = "api/tenantpbxinstance/" + Escape(LicenseManager.InstanceId) + "/phonefiles/" + Escape(device.MacAddress);
            var response = await Client.DeleteAsync(path).ConfigureAwait(false);
            // A 404 counts as success, because there are no files left to remove.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }

        #endregion

        #region activation keys and DNS service

        /// <summary>A new activation key of the tenant's instance, issued by the service.</summary>
        public string CreateActivationKey(string instanceId)
        {
            string body = SendSync<string>(HttpMethod.Post, "api/activation/key?tenant=" + Escape(instanceId), null, nameof(CreateActivationKey));
            // The key arrives as a JSON string, so quotes are trimmed; an empty body gives null.
            return string.IsNullOrEmpty(body) ? null : body.Trim('"');
        }

        /// <summary>Registers the server name of the configuration; an empty address lets the service take the caller's public address.</summary>
        public DnsRegistration PushDnsRegistration(string configName, string ipAddress)
        {
            // Sent with PUT, and the stored registration is returned.
            return SendSync<DnsRegistration>(HttpMethod.Put, DnsPath(configName), new DnsRegistration { PublicIpAddress = ipAddress }, nameof(PushDnsRegistration));
        }

        public DnsRegistration GetDnsRegistration(string configName)
        {
            return SendSync<DnsRegistration>(HttpMethod.Get, DnsPath(configName), null, nameof(GetDnsRegistration));
        }

        public void RemoveDnsRegistration(string configName)
        {
            // The body is ignored; the string send is used only so that a failure status throws.
            SendSync<string>(HttpMethod.Delete, DnsPath(configName), null, nameof(RemoveDnsRegistration));
        }

        /// <summary>Publishes the ACME DNS-01 challenge token under the registered name.</summary>
        public DnsRegistration PushDnsChallenge(string configName, string token)
        {
            // The token is sent as a JSON object with a single Token property, below the
            // registration's path.
            return SendSync<DnsRegistration>(HttpMethod.Put, DnsPath(configName) + "/challenge", new { Token = token }, nameof(PushDnsChallenge));
        }

        public void RemoveDnsChallenge(string configName)
        {
            SendSync<string>(HttpMethod.Delete, DnsPath(configName) + "/challenge", null, nameof(RemoveDnsChallenge));
        }

        private static string DnsPath(string configName)
        {
            // For example, instance "i1" and configuration "main" give "api/dns/i1/main", with
            // both parts escaped.
            return "api/dns/" + Escape(LicenseManager.InstanceId) + "/" + Escape(configName);
        }

        #endregion
    }
}
