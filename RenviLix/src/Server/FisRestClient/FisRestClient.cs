/*
 * Fetches the firmware list for one version id from a REST service and wraps it in a FisResult.
 * The default constructor takes the base address from settings and picks the controller from the
 * licensed server type, while the second constructor takes both directly. Both values are fixed
 * after construction. GetFirmwareAsync creates and disposes a new HttpClient on every call, reads
 * the certificate check from settings at that moment, and maps the JSON array of the response onto
 * FisFirmware objects.
 */
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Net.Security;

namespace RenviLix.Server.FisRestClient
{
    /// <summary>
    /// Client for the firmware information service. It requests
    /// "&lt;BaseAddress&gt;/&lt;FisController&gt;/&lt;id&gt;" and turns every failure into a
    /// FisResult with Failure and an empty FisData, never an exception.
    /// </summary>
    public class FisRestClient
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.SWFirmwareinfo, typeof(FisRestClient));

        private string _baseAddress;

        private static readonly RemoteCertificateValidationCallback SslBasicCheck =
            (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;

        private static readonly RemoteCertificateValidationCallback SslNoCheck = null;
        /// <summary>
        /// Read on every request. A null callback means the handler uses the default platform
        /// certificate validation, while SslBasicCheck accepts only certificates with no policy
        /// errors.
        /// </summary>
        public RemoteCertificateValidationCallback SslCheck => Properties.Settings.Default.Common_FirmwareInfoService_SslCheck ? SslBasicCheck : SslNoCheck;

        /// <summary>
        /// Route segments appended after the base address; GetFisController picks one of them.
        /// </summary>
        private const string FirmwareCpe = "FirmwareCpe";
        private const string FirmwareFenveDor = "FirmwareFenveDor";

        public FisRestClient()
        {
            // Settings are read once here, so a later change to the configured URL needs a new
            // instance.
            BaseAddress = ReadBaseAddressFromConfig();
            FisController = GetFisController();
        }

        public FisRestClient(string baseAddress, string fisController)
        {
            BaseAddress = baseAddress;
            FisController = fisController;
        }

        public string BaseAddress
        {
            get { return _baseAddress; }
            private set
            {
                _baseAddress = value;
                // Trailing slashes and backslashes are trimmed so that GetFirmwareAsync, which
                // appends exactly one "/", never produces a doubled separator. For example,
                // "base//" becomes "base", and the request then uses "base/".
                if (!string.IsNullOrEmpty(_baseAddress))
                {
                    _baseAddress = BaseAddress.TrimEnd('/', '\\');
                }
            }
        }
        public string FisController { get; private set; }

        public string GetFisController()
        {
            // Every server type other than FenveDor gets the FirmwareCpe route.
            return LicenseManager.ServerType == ServerType.FenveDor ? FirmwareFenveDor : FirmwareCpe;
        }

        /// <summary>
        /// A null or empty BaseAddress makes new Uri("") throw outside the try, so this case does
        /// throw to the caller.
        /// </summary>
        public async Task<FisResult> GetFirmwareAsync(string fisVersionId)
        {
            // The trailing "/" on the base address matters: without it, the relative request path
            // would replace the last segment of the base path instead of being appended under it.
            using (var client = new HttpClient(new WebRequestHandler {ServerCertificateValidationCallback = this.SslCheck}) { BaseAddress = new Uri(string.IsNullOrEmpty(this.BaseAddress) ? "" : this.BaseAddress + "/") })
            {
                HttpResponseMessage response = null;

                try
                {
                    // The path is relative to the client's BaseAddress. A base of "x/" and a
                    // request path of "FirmwareCpe/42" resolve to "x/FirmwareCpe/42".
                    response = await client.GetAsync(this.FisController + "/" + fisVersionId);
                }
                catch (HttpRequestException httpEx)
                {
                    ClassTrace.TraceWarning($"FIS connection error: {httpEx.Message}");
                    return new FisResult { Result = Result.Failure, Message = httpEx.Message, FisData = new List<FisFirmware>() };
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning($"FIS generic error: {ex.Message}");
                    return new FisResult { Result = Result.Failure, Message = ex.Message, FisData = new List<FisFirmware>() };
                }
                // A non-success status skips deserialisation and falls through to the status-code
                // failure below.
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // .Result is used inside the async method, on content that is already
                        // buffered. A "null" body gives a Succeeded result with FisData null.
                        var data = JsonConvert.DeserializeObject<IEnumerable<FisFirmware>>(response.Content.ReadAsStringAsync().Result);
                        return new FisResult
                        {
                            Result = Result.Succeeded,
                            FisData = data
                        };
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceWarning($"Deserialize error: {ex.Message}");
                        return new FisResult { Result = Result.Failure, Message = ex.Message, FisData = new List<FisFirmware>() };
                    }
                }
                ClassTrace.TraceWarning($"FIS returned status code {response.StatusCode} with reason {response.ReasonPhrase}");
                return new FisResult { Result = Result.Failure, Message = response.ReasonPhrase, FisData = new List<FisFirmware>() };
            }
        }

        public string ReadBaseAddressFromConfig()
        {
            return Properties.Settings.Default.Common_FirmwareInfoService_Url;
        }
    }

    /// <summary>
    /// Filled by Newtonsoft.Json from the response array by property name. Properties that are
    /// absent from the JSON stay null, or false for AutoSyncSupported.
    /// </summary>
    public class FisFirmware
    {
        public string Vendor { get; set; }
        public string VendorId { get; set; }
        public string DeviceType { get; set; }
        public string DeviceTypeId { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareDescription { get; set; }
        public string FirmwareUrl { get; set; }
        public bool AutoSyncSupported { get; set; }
    }

    /// <summary>
    /// On Failure, FisData is an empty list and Message holds the error or reason phrase. On
    /// success, Message stays unset.
    /// </summary>
    public class FisResult
    {
        public string Message { get; set; }
        public Result Result { get; set; }
        public IEnumerable<FisFirmware> FisData { get; set; }
    }
}
