/*
 * Wraps one HttpClient for the tenant's centralized services. The constructor builds the client
 * from the configured address and the activation's client certificate. Every request goes through
 * the Client property, which first takes a bearer token from PbxRegisterApi.AcquireToken and sets
 * it as the client's default Authorization header. Path helpers build the escaped per-tenant task
 * and attachment URLs, and Read<T> turns a response into a raw string or a deserialized object,
 * throwing HttpRequestException on a non-success status. Several methods report failure as false,
 * 0 or null instead of throwing, and a 404 counts as "absent" for reads and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IpPbx.Configuration.Model.Info;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.PowerCloud.Model;
using RenviLix.Server.ProvisioningTasks.Model;
using WebVersion = IpPbx.Web.Model.Version;

namespace RenviLix.Server.PowerCloud
{
    /// <summary>
    /// HTTP client of the centralized cloud services of the tenant (address
    /// LicenseManager.VelvodexCentralizedServices, the same place as the websocket
    /// "/cirrus/uctenantsocket"): provisioning tasks of the public-number backend with their
    /// attachments, the AudioCodes user list, and voice-message transcription.
    ///
    /// It signs in with the licence service token (PbxRegisterApi.AcquireToken) and the client
    /// certificate of the activation. The resource paths (under "cirrus/api/") are a reconstruction;
    /// the service is not part of this repository. Without a configured address the constructor
    /// succeeds and every call throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public sealed class CentralizedServicesApi : IDisposable
    {
        /// <summary>
        /// Trace source for the few messages this class writes.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SYSTEM, typeof(CentralizedServicesApi));

        /// <summary>Kinds of documents attached to a tenant task.</summary>
        public enum TenantTaskAttachmentType
        {
            /// <summary>
            /// The member name becomes the last URL segment in AttachmentPath, so renaming a member
            /// changes the resource path.
            /// </summary>
            ThirdPartyRequest,
            ThirdPartyRequestResult,
        }

        /// <summary>
        /// Stays null when no address is configured; the Client property checks for that.
        /// </summary>
        private readonly HttpClient _client;

        public CentralizedServicesApi()
        {
            string address = LicenseManager.VelvodexCentralizedServices;
            if (string.IsNullOrEmpty(address))
            {
                ClassTrace.TraceInfo(".ctor", "No centralized services address known");
                // Returning here leaves _client null, so the object can still be created and
                // disposed without an address.
                return;
            }
            var handler = new HttpClientHandler();
            var certificate = LicenseManager.ClientCertificate;
            // The handler gets a client certificate only when the licence manager has one.
            if (certificate != null)
            {
                handler.ClientCertificates.Add(certificate);
            }
            _client = new HttpClient(handler)
            {
                BaseAddress = new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/"),
                Timeout = TimeSpan.FromMinutes(2),
            };
        }

        public void Dispose()
        {
            // Null-conditional, because _client is never created without an address.
            _client?.Dispose();
        }

        private HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    throw new InvalidOperationException("No centralized services address known");
                }
                // A token is requested on every access; AcquireToken returns its cached token
                // until shortly before expiry. The header is set on the shared client, so it
                // applies to every later request.
                var token = PbxRegisterApi.AcquireToken(out _);
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token.AccessToken);
                return _client;
            }
        }

        private static string Escape(string value)
        {
            // A null value becomes an empty segment. Reserved characters are percent-encoded, so
            // "a b/c" becomes "a%20b%2Fc" and cannot split the path.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static string TaskPath(string instanceId, int taskId)
        {
            // For instance "t1" and task 42 this gives "cirrus/api/tenants/t1/tasks/42".
            return "cirrus/api/tenants/" + Escape(instanceId) + "/tasks/" + taskId;
        }

        private static string AttachmentPath(string instanceId, int taskId, TenantTaskAttachmentType type)
        {
            // For example, ".../tasks/42/attachments/ThirdPartyRequestResult".
            return TaskPath(instanceId, taskId) + "/attachments/" + type;
        }

        private static async Task<T> Read<T>(HttpResponseMessage response, string operation)
        {
            // The body is read before the status check so that an error message can include it.
            string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{operation}: {(int)response.StatusCode} {response.ReasonPhrase} {body}");
            }
            // For T = string the raw body is returned unchanged, with no JSON parsing.
            if (typeof(T) == typeof(string))
            {
                return (T)(object)body;
            }
            // An empty body yields default(T), which is null for reference types.
            return string.IsNullOrEmpty(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
        }

        private static StringContent Json(object document)
        {
            return new StringContent(JsonConvert.SerializeObject(document), Encoding.UTF8, "application/json");
        }

        public WebVersion GetApiVersion()
        {
            // Blocks the calling thread on both the request and the read.
            var response = Client.GetAsync("cirrus/api/version").GetAwaiter().GetResult();
            return Read<WebVersion>(response, nameof(GetApiVersion)).GetAwaiter().GetResult();
        }

        #region tenant tasks

        /// <summary>Creates a task; its backend id, or 0 when the service refused it.</summary>
        public async Task<int> PostTask(string instanceId, bool provision, string title)
        {
            var response = await Client.PostAsync("cirrus/api/tenants/" + Escape(instanceId) + "/tasks",
                Json(new { Provision = provision, Title = title })).ConfigureAwait(false);
            // Here a refusal is traced and returned as 0 rather than thrown.
            if (!response.IsSuccessStatusCode)
            {
                ClassTrace.TraceError(nameof(PostTask), "{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                return 0;
            }
            var task = await Read<GenericTenantTask>(response, nameof(PostTask)).ConfigureAwait(false);
            // An empty body or a missing task document also gives 0.
            return task?.TaskId ?? 0;
        }

        public async Task<bool> PostTaskAttachment(string instanceId, int taskId, TenantTaskAttachmentType type, string document)
        {
            // A null document is sent as an empty body, and only the status is reported back.
            var response = await Client.PostAsync(AttachmentPath(instanceId, taskId, type),
                new StringContent(document ?? string.Empty, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>The attached document; null when the task has none of that type.</summary>
        public async Task<string> GetTaskAttachment(string instanceId, int taskId, TenantTaskAttachmentType type)
        {
            var response = await Client.GetAsync(AttachmentPath(instanceId, taskId, type)).ConfigureAwait(false);
            // A 404 means the task has no attachment of that type. Any other failure throws from
            // Read.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            return await Read<string>(response, nameof(GetTaskAttachment)).ConfigureAwait(false);
        }

        /// <summary>Releases the task for processing.</summary>
        public async Task<bool> ScheduleTask(string instanceId, int taskId)
        {
            // Sends an empty JSON object "{}" as the body; only the status is returned.
            var response = await Client.PostAsync(TaskPath(instanceId, taskId) + "/schedule", Json(new { })).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>The task (Item1), or Item2 = true when the backend no longer knows it.</summary>
        public async Task<Tuple<GenericTenantTask, bool>> GetTask(string instanceId, int taskId)
        {
            var response = await Client.GetAsync(TaskPath(instanceId, taskId)).ConfigureAwait(false);
            // A 404 is the only case that sets Item2; other errors throw from Read.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return Tuple.Create<GenericTenantTask, bool>(null, true);
            }
            var task = await Read<GenericTenantTask>(response, nameof(GetTask)).ConfigureAwait(false);
            return Tuple.Create(task, false);
        }

        public async Task ConfirmTask(string instanceId, int taskId)
        {
            var response = await Client.PostAsync(TaskPath(instanceId, taskId) + "/confirm", Json(new { })).ConfigureAwait(false);
            // The body is discarded; Read is used only so that a failure status throws.
            await Read<string>(response, nameof(ConfirmTask)).ConfigureAwait(false);
        }

        public async Task<bool> CancelTask(string instanceId, int taskId)
        {
            var response = await Client.PostAsync(TaskPath(instanceId, taskId) + "/cancel", Json(new { })).ConfigureAwait(false);
            // Failure comes back as false rather than an exception.
            return response.IsSuccessStatusCode;
        }

        public async Task DeleteTask(string instanceId, int taskId)
        {
            var response = await Client.DeleteAsync(TaskPath(instanceId, taskId)).ConfigureAwait(false);
            // A 404 counts as already deleted. Other failure statuses throw.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                await Read<string>(response, nameof(DeleteTask)).ConfigureAwait(false);
            }
        }

        #endregion

        #region AudioCodes

        public async Task<List<AudioCodesUser>> GetAudioCodesUsers(string instanceId)
        {
            var response = await Client.GetAsync("cirrus/api/tenants/" + Escape(instanceId) + "/audiocodes/users").ConfigureAwait(false);
            // An empty body gives an empty list, so callers never receive null.
            return await Read<List<AudioCodesUser>>(response, nameof(GetAudioCodesUsers)).ConfigureAwait(false) ?? new List<AudioCodesUser>();
        }

        #endregion

        #region transcription

        public async Task<TranscriptionServiceInfo> GetServiceInfo(string instanceId)
        {
            var response = await Client.GetAsync("cirrus/api/tenants/" + Escape(instanceId) + "/transcription/info").ConfigureAwait(false);
            return await Read<TranscriptionServiceInfo>(response, nameof(GetServiceInfo)).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads a voice message; the transcription arrives later over the websocket. A refused
        /// upload comes back with its errors (no conversation id).
        /// </summary>
        public async Task<TranscriptionCreateResult> UploadVoiceMessageForTranscription(string instanceId, string fileName, int seconds, MediaTypeHeaderValue mediaType)
        {
            // Opening the file happens before any request, so a missing or unreadable file throws
            // before anything is sent.
            using (var stream = File.OpenRead(fileName))
            using (var content = new MultipartFormDataContent())
            {
                var file = new StreamContent(stream);
                file.Headers.ContentType = mediaType;
                // The form has two parts: "file", carrying the given media type and the bare file
                // name, and "seconds".
                content.Add(file, "file", Path.GetFileName(fileName));
                // Invariant culture keeps the number plain, so 95 is sent as "95".
                content.Add(new StringContent(seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)), "seconds");
                var response = await Client.PostAsync("cirrus/api/tenants/" + Escape(instanceId) + "/transcription/conversations", content).ConfigureAwait(false);
                // The body is read for both outcomes: the error branch parses it too.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        var refused = JsonConvert.DeserializeObject<TranscriptionCreateResult>(body);
                        // A refusal body is passed back only when it deserializes into a result
                        // that has an Errors list.
                        if (refused != null && refused.Errors != null)
                        {
                            return refused;
                        }
                    }
                    catch (JsonException)
                    {
                        // not an error document
                    }
                    // Otherwise the status becomes a single error; for example, a 413 response
                    // gives Title "413", Source "HTTP" and the reason phrase as Detail.
                    return new TranscriptionCreateResult
                    {
                        Errors = new List<TranscriptionError>
                        {
                            new TranscriptionError { Title = ((int)response.StatusCode).ToString(), Source = "HTTP", Detail = response.ReasonPhrase },
                        },
                    };
                }
                // An empty success body yields an empty result instead of null.
                return JsonConvert.DeserializeObject<TranscriptionCreateResult>(body) ?? new TranscriptionCreateResult();
            }
        }

        #endregion
    }
}
