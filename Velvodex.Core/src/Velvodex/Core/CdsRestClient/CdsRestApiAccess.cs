/*
 * Wraps a CDS REST service behind one HttpClient whose base address is derived from the configured
 * server name, and turns each operation into a single HTTP request with JSON bodies handled by
 * Newtonsoft.Json. The operations cover employees, chat user ids, phone numbers, presence
 * publications and configuration, service settings, telemetry, the tenant's site id and the
 * presence sync configuration. Each request method first awaits the authentication provider's
 * EnsureAccessTokenAsync on the shared client, then sends, then passes the response to
 * EnsureSuccessfulReply. That helper resets the provider's token on any non-success status and
 * then throws. The client and the provider are the state all methods share, so disposing the
 * instance ends its use for requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Velvodex.Core.CdsRestClient.Auth;
using Velvodex.Core.CdsRestClient.Model;
using Velvodex.Core.PresenceSync.Contracts.Interfaces;
using Velvodex.Core.PresenceSync.Contracts.Model;
using Velvodex.Core.RestHttpClientInternalExtension;

namespace Velvodex.Core.CdsRestClient
{
    public class CdsRestApiAccess : IDisposable, ICdsRestApiAccess
    {
        /// <summary>
        /// Fallback user name, used only when the configuration has no value under KeyCdsUserName.
        /// </summary>
        private const string VelvodexServiceUser = "VelvodexInternalServiceUser";
        /// <summary>
        /// Configuration key for the server host; the constructor defaults it to "localhost" when
        /// the key is absent.
        /// </summary>
        private const string KeyVelvodexWareServer  = "CdsServer";
        private const string KeyCdsUserName = "CdsUserName";
        private const string KeyCdsPassword = "CdsPassword";
        /// <summary>
        /// Public so callers can read the token state directly; every request method hands
        /// InnerHttpClient to it before sending.
        /// </summary>
        public readonly ICdsRestApiAuthenticationProvider AuthenticationProvider;
        public readonly ILogger<CdsRestApiAccess> Logger;

        public CdsRestApiAccess(IConfiguration configuration, ILogger<CdsRestApiAccess> logger)
        {
            // The host name feeds both the base URI and the HTTP handler, so both always target
            // the same server.
            var velvodexWareServer = configuration.GetValue(KeyVelvodexWareServer, "localhost");
            var configAccess = new CdsRestApiConfiguration(configuration);

            // Requests use relative paths such as "employees/1/2". By standard Uri combining
            // rules, these replace the last path segment of the base unless the base URI ends with
            // a slash.
            var baseServicesUri = new Uri(configAccess.GetBaseUri(velvodexWareServer));

            // The handler gets the same server name plus a fixed true flag; what the flag controls
            // is decided inside CdsRestApiDefaultHttpClientHandler.
            var httpClientHandler = new CdsRestApiDefaultHttpClientHandler(velvodexWareServer, true, logger);
            // Created once and reused by every call. The handler passed here is disposed together
            // with the client when Dispose runs.
            InnerHttpClient = new HttpClient(httpClientHandler) { BaseAddress = baseServicesUri };
            // All requests authenticate as the VelvodexServiceUser name (or the one the settings
            // give with a password), not as the synced users.
            AuthenticationProvider = new CdsRestApiWindowsUserAuthenticationProvider(logger)
            {
                UserName = configuration.GetValue(KeyCdsUserName, VelvodexServiceUser),
                Password = configuration.GetValue<string>(KeyCdsPassword)
            };
            Logger = logger;
        }

        /// <summary>
        /// The setter is private so only Dispose can clear it; after disposal it is null and any
        /// further request throws.
        /// </summary>
        public HttpClient InnerHttpClient { get; private set; }

        /// <summary>
        /// Lets callers obtain the token without making a CDS data request. It returns whatever
        /// CurrentAccessToken holds after the ensure step completes.
        /// </summary>
        public async Task<CdsRestApiAuthenticationResult> RetrieveTokenAsync()
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            return AuthenticationProvider.CurrentAccessToken;
        }

        /// <summary>
        /// Delegates to the provider. EnsureSuccessfulReply makes the same call after any failed
        /// reply.
        /// </summary>
        public void ResetToken()
        {
            AuthenticationProvider.ResetAccessToken();
        }

        /// <summary>
        /// The defaults ask for everything in one page. With no arguments the path becomes
        /// "employees/?paginationIndex=0&amp;paginationCount=2147483647".
        /// </summary>
        public async Task<CdsRestApiEmployee[]> GetEmployeesAsync(int paginationIndex = 0, int paginationCount = int.MaxValue)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace("Requesting Employees");

            var requestUri = $"employees/?paginationIndex={paginationIndex}&paginationCount={paginationCount}";

            var response = await InnerHttpClient.GetAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // A response body of JSON null yields a null array, which is returned as is; the log
            // line uses ?. for that reason.
            var employees = JsonConvert.DeserializeObject<CdsRestApiEmployee[]>(responseContent);

            Logger.LogTrace($"CDS GetEmployees: {employees?.Length} employees fetched");

            return employees;
        }

        /// <summary>
        /// Uses the same "employees/{site}/{user}" endpoint as GetUserPhoneNumbersAsync but keeps
        /// only the chat id.
        /// </summary>
        public async Task<string> GetChatUserIdAsync(int velvodexSiteId, int velvodexUserId)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace($"Requesting ChatUserID for Velvodex's (SiteId:{velvodexSiteId} UserId:{velvodexUserId})");

            var requestUri = $"employees/{velvodexSiteId}/{velvodexUserId}";

            var response = await InnerHttpClient.GetAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            var employee = JsonConvert.DeserializeObject<CdsRestApiEmployee>(responseContent);

            Logger.LogTrace($"CDS GetChatUserId: SiteId:{employee?.SiteId}, UserId:{employee?.EmployeeId}, Name:{employee?.Name}, ChatUserId:{employee?.ChatUserId}");

            // Returns null both when the body deserializes to null and when the employee has no
            // chat user id.
            return employee?.ChatUserId;
        }

        /// <summary>
        /// The path carries only the user id, without a site id. The body is {"ChatUserId": value},
        /// and a null value is written as JSON null.
        /// </summary>
        public async Task PutChatUserIdAsync(int velvodexUserId, string chatUserId)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace($"Setting {nameof(chatUserId)} to <{chatUserId}> for {nameof(velvodexUserId)}:{velvodexUserId}");

            var requestUri = $"user/{velvodexUserId}/chatconfiguration";
            var payload = new StringContent(JsonConvert.SerializeObject(new
                                                                        {
                                                                            ChatUserId = chatUserId
                                                                        }), Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PutAsync(requestUri, payload).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogTrace($"CDS SetChatUserId: successfully set <{chatUserId}> for {nameof(velvodexUserId)}:{velvodexUserId}");
        }

        /// <summary>
        /// The site and user ids form the path segments, so this sends the same GET as
        /// GetChatUserIdAsync.
        /// </summary>
        public async Task<CdsRestApiEmployeeNumber[]> GetUserPhoneNumbersAsync(int siteId, int userId)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            Logger.LogTrace($"GetUserPhoneNumbers: Requesting Employee for Velvodex's (SiteId:{siteId} UserId:{userId})");

            var requestUri = $"employees/{siteId}/{userId}";

            var response = await InnerHttpClient.GetAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var employee = JsonConvert.DeserializeObject<CdsRestApiEmployee>(responseContent);

            Logger.LogTrace($"GetUserPhoneNumbers: CDS Employee: SiteId:{employee?.SiteId}, UserId:{employee?.EmployeeId}, Name:{employee?.Name}, ChatUserId:{employee?.ChatUserId}");
            // A missing employee or a null number list both become an empty array, so callers
            // never receive null here. ToArray returns a new array either way.
            var phones = (employee?.AllEmployeeNumbers ?? new CdsRestApiEmployeeNumber[0]).ToArray();

            // Each number is logged as "number:type", joined with ", "; with no numbers the
            // message ends after the colon.
            Logger.LogTrace($"GetUserPhoneNumbers: All numbers: " + String.Join(", ", phones.Select(phone => $"{phone.Number}:{phone.NumberType}")));

            return phones;
        }

        /// <summary>
        /// presence must not be null: the trace line reads its members before the request is built.
        /// </summary>
        public async Task PostUserPresenceAsync(int velvodexUserId, CdsRestApiPresencePublication presence)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            Logger.LogTrace($@"Publishing user {velvodexUserId}'s presence on device {presence.DeviceUuid}: {presence.Type} for {presence.PeriodInSeconds} second(s)");

            var requestUri = $"user/{velvodexUserId}/presencepublication";
            // The publication is wrapped in an object with the property name
            // "Presencepublication". The bulk endpoint below, by contrast, takes a bare array.
            var payload = new StringContent(JsonConvert.SerializeObject(new { Presencepublication = presence }), Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PostAsync(requestUri, payload).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogTrace($@"CDS PostUserPresenceAsync: successfully published user {velvodexUserId}'s presence on device {presence.DeviceUuid}: {presence.Type} for {presence.PeriodInSeconds} second(s)");
        }

        /// <summary>
        /// Sends all publications in one POST instead of one request per user.
        /// </summary>
        public async Task PostManyPresencePublicationsAsync(IEnumerable<CdsRestApiLocalUserPresencePublication> presencePublications)
        {
            Logger.LogDebug("PostManyPresencePublicationsAsync");
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            // The input is enumerated once here, so the debug logging and the serialized body see
            // the same items. A null argument throws from ToList before anything is sent, while an
            // empty sequence still posts "[]".
            var presencePublicationsList = presencePublications.ToList();

            // The per-item messages are only built when Debug logging is enabled, which keeps
            // large batches from being formatted for nothing.
            if (Logger.IsEnabled(LogLevel.Debug))
            {
                Logger.LogDebug($"Posting Velvodex presence publications. Count: {presencePublicationsList.Count}");
                foreach (var publication in presencePublicationsList)
                {
                    Logger.LogDebug($"UserId={publication.UserId} DeviceId={publication.DeviceUuid}, Publication Type: {publication.Type}, Expiration={publication.PeriodInSeconds}");
                }
            }

            var requestUri = "instance/manypresencepublications";
            // Serialized without a wrapper object, so the body is a JSON array of the
            // publications.
            var payload =
                new StringContent(JsonConvert.SerializeObject(presencePublicationsList), Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PostAsync(requestUri, payload).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogDebug($"Successfully published Velvodex presence publications. Count: {presencePublicationsList.Count}");
        }

        /// <summary>
        /// The body wraps the configuration under "PresencesConfiguration".
        /// </summary>
        public async Task PutUserPresenceConfigAsync(int velvodexUserId, CdsRestApiPresenceConfiguration presenceConfig)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            Logger.LogTrace($@"Publishing user {velvodexUserId}'s presence config: DND={presenceConfig.DoNotDisturb} Away={presenceConfig.IsAway}");

            var requestUri = $"user/{velvodexUserId}/presenceconfiguration";
            // Kept as a string because the trace line after a successful send logs exactly this
            // payload.
            var payloadContent = JsonConvert.SerializeObject(new { PresencesConfiguration = presenceConfig });

            var payload = new StringContent(payloadContent, Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PutAsync(requestUri, payload).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogTrace($@"CDS PutUserPresenceConfigAsync: successfully published user {velvodexUserId}'s presence config: {payloadContent}");
        }

        /// <summary>
        /// Reads a setting through PATCH rather than GET. The body carries defaultValue as both
        /// DefaultValue and Value, with Id 0. serviceName, hostName and key go into the path
        /// unescaped, so a '/' or '?' in them changes the address.
        /// </summary>
        public async Task<string> GetServiceSettingStringAsync(string serviceName, string hostName, string key,
            string defaultValue, bool encrypt = true)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace($@"Getting service setting string for {serviceName}/{hostName}/{key}");

            var requestUri = $"servicesettings/stringvalue/{serviceName}/{hostName}/{key}";

            var payload = JsonConvert.SerializeObject(new
                                                      {
                                                          DefaultValue = defaultValue,
                                                          Value = defaultValue,
                                                          Encrypt = encrypt,
                                                          Id = 0
                                                      });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");

            // The body is the JSON text built above. EnsureSuccessfulReply then checks the status
            // before the body is read.
            var response = await InnerHttpClient.PatchAsync(requestUri, content).ConfigureAwait(false); 

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body is parsed as a JSON string, so a reply of "abc" in quotes yields abc, while
            // a bare unquoted word would not parse.
            var valueResult = JsonConvert.DeserializeObject<string>(responseContent);

            // When encrypt is true the value is masked as *** in the log; the real value is still
            // returned to the caller.
            Logger.LogTrace($"CDS GetServiceSettingStringAsync: got service setting string for {serviceName}/{hostName}/{key}. The value is <{(encrypt ? "***" : valueResult)}>");
            return valueResult;
        }

        /// <summary>
        /// Same PATCH pattern as the string variant, but the body has no Encrypt flag and the reply
        /// is parsed as an int.
        /// </summary>
        public async Task<int> GetServiceSettingNumericAsync(string serviceName, string hostName, string key,
            int defaultValue)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace($@"Getting service setting numeric for {serviceName}/{hostName}/{key}");

            var requestUri = $"servicesettings/numericvalue/{serviceName}/{hostName}/{key}";

            var payload = JsonConvert.SerializeObject(new
                                                      {
                                                          DefaultValue = defaultValue,
                                                          Value = defaultValue,
                                                          Id = 0
                                                      });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PatchAsync(requestUri, content).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The raw body is logged before parsing, so a reply that fails to convert to int is
            // still visible in the trace.
            Logger.LogTrace($"CDS GetServiceSettingStringAsync: got service setting string for {serviceName}/{hostName}/{key}. The value is <{responseContent}>");
            // A body of 42 deserializes to the int 42.
            return JsonConvert.DeserializeObject<int>(responseContent);
        }

        /// <summary>
        /// Targets the setting path without the stringvalue or numericvalue segment, so the same
        /// call applies to either kind of setting.
        /// </summary>
        public async Task DeleteServiceSettingAsync(string serviceName, string hostName, string key)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);
            Logger.LogTrace($@"Deleting service setting string for {serviceName}/{hostName}/{key}");

            var requestUri = $"servicesettings/{serviceName}/{hostName}/{key}";

            var response = await InnerHttpClient.DeleteAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogTrace($"CDS DeleteServiceSettingAsync: succeeded");
        }

        /// <summary>
        /// Reports this service's state under the fixed name "MsTeamsPresenceSync".
        /// </summary>
        public async Task PostTelemetryAsync(bool enabled, DateTimeOffset lastSyncRun, string lastStatusMessage)
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            var requestUri = "instance/service/telemetry";
            var payload =
                new
                {
                    ServiceName = "MsTeamsPresenceSync",
                    Enabled = enabled,
                    LastProcessRun = lastSyncRun.ToString("o"),
                    LastProcessStatus = lastStatusMessage
                };

            var payloadString = JsonConvert.SerializeObject(payload);

            var content = new StringContent(payloadString, Encoding.UTF8, "application/json");

            var response = await InnerHttpClient.PostAsync(requestUri, content).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            Logger.LogTrace("CDS PostTelemetryAsync: successfully pushed telemetry data.");
            // The full payload is logged separately, and only after the server accepted it.
            Logger.LogTrace(payloadString);
        }

        /// <summary>
        /// Must run after EnsureAccessTokenAsync, because the path is built from the user id held
        /// by the current token.
        /// </summary>
        public async Task<int> GetLocalSiteIdAsync()
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);

            var requestUri = $"user/{AuthenticationProvider.CurrentAccessToken.UserId}/tenant";

            var response = await InnerHttpClient.GetAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            var tenant = JsonConvert.DeserializeObject<CdsRestApiTenant>(responseContent);

            // Both an empty reply and a tenant without a site id fall back to site 1, which is
            // logged as an error instead of thrown.
            if (tenant == null || tenant.SiteId == null)
            {
                Logger.LogError("CDS GetLocalSiteIdAsync - Failed: Id could not be determined. Using default '1'.");
                return 1;
            }

            Logger.LogTrace($"CDS GetLocalSiteIdAsync - Result: {tenant.SiteId.Value}");
            return tenant.SiteId.Value;
        }

        public async Task<CdsRestApiPresenceSyncServiceConfiguration> GetPresenceSyncServiceConfiguration()
        {
            await AuthenticationProvider.EnsureAccessTokenAsync(InnerHttpClient).ConfigureAwait(false);


            // Takes no parameters. The server decides which configuration belongs to this
            // instance.
            var requestUri = "instance/identityfederation/presencesyncconfig";

            var response = await InnerHttpClient.GetAsync(requestUri).ConfigureAwait(false);

            EnsureSuccessfulReply(response);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            var presenceSyncConfig = JsonConvert.DeserializeObject<CdsRestApiPresenceSyncServiceConfiguration>(responseContent);

            // The presence sync mode is the only field traced. The object is returned exactly as
            // deserialized.
            Logger.LogTrace($"CDS GetPresenceSyncServiceConfiguration - Presence Sync Mode: {presenceSyncConfig.PresenceSyncMode}");

            return presenceSyncConfig;
        }

        /// <summary>
        /// Shared by every request method. On any non-success status it resets the token first and
        /// then throws HttpRequestException through EnsureSuccessStatusCode, so the caller sees the
        /// error while the token is already cleared.
        /// </summary>
        private void EnsureSuccessfulReply(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                AuthenticationProvider.ResetAccessToken();
            }
            response.EnsureSuccessStatusCode();
        }

        #region Private Fields and Methods

        #region IDisposable Support

        /// <summary>
        /// Guards against disposing twice; the second and later calls do nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Only the HttpClient is released here; the authentication provider is left as it is.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && InnerHttpClient != null)
                {
                    InnerHttpClient.Dispose();
                    // Set to null after disposal, so code that still holds this instance gets a
                    // NullReferenceException when it sends another request.
                    InnerHttpClient = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs the managed-disposal path with disposing set to true.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #endregion
    }
}
