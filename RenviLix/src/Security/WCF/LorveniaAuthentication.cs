/*
 * Authenticates a provisioning or device HTTP request for one of three endpoint kinds. On success
 * it stores an SPrincipal in the incoming message properties and returns true; otherwise it sets a
 * status code, plus a Digest challenge or Location header where needed, on the response and
 * returns false. Help pages pass as anonymous. Internal-number logins use Digest with the user
 * PIN, certificate logins map the client certificate to a hardware id and device, and the rest
 * check Auth_Enabled, redirect phones that support mTLS, and otherwise use Digest with MAC address
 * and PIN. Every login goes through Login, which turns an SSecurityException into a refusal.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.LORVENIA.Provisioning.Model.DataAnnotations;
using IpPbxCDSSharedServiceLib.Services;
using RenviLix.Server.SystemPhones;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.HTTPDigest;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Security.WCF
{
    /// <summary>
    /// The desk phones' authentication where WCF lacks ServiceAuthenticationManager (Mono), which cannot load the managers
    /// derived from it: the host runs this where WCF would run the endpoint's manager (WCFHosting.DeviceAuthentication), and
    /// it does what the manager does, through the same helpers: LorveniaProvisioningAuthenticationManager (digest login by
    /// MAC address and PIN), LorveniaProvisioningCertificateAuthenticationManager (the device certificate, which the host
    /// hands in) and LorveniaDeviceAuthenticationManager (digest login by internal number and the user's PIN).
    /// </summary>
    public static class LorveniaAuthentication
    {
        /// <summary>
        /// Realm sent in every Digest challenge.
        /// </summary>
        private const string Realm = "LORVENIAProvisioning";

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WSSECURITY, typeof(LorveniaAuthentication));

        /// <summary>True with the device's principal in the request; false with the answer (status, headers) on the outgoing response.</summary>
        public static bool Authenticate(WCFHosting.AuthentificationType type, X509Certificate2 clientCertificate)
        {
            IncomingWebRequestContext request = WebOperationContext.Current.IncomingRequest;
            OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
            // The help pages are answered without credentials.
            if (request.UriTemplateMatch != null && ("GetHelpPage".Equals(request.UriTemplateMatch.Data) || "GetOperationHelpPage".Equals(request.UriTemplateMatch.Data)))
            {
                return SetPrincipal(new SAnonymousPrincipal());
            }
            // The managers' ApplyUserAgentXHeader: a non-empty X-User-Agent replaces the User-Agent.
            if (!string.IsNullOrEmpty(request.Headers["X-User-Agent"]))
            {
                request.Headers.Set(HttpRequestHeader.UserAgent, request.Headers["X-User-Agent"]);
            }
            string authorization = request.Headers[HttpRequestHeader.Authorization];

            if (type == WCFHosting.AuthentificationType.LorveniaInternalWithUserPin)
            {
                if (string.IsNullOrWhiteSpace(authorization))
                {
                    // With no Authorization header yet, the answer is 401 with a Digest challenge
                    // so the client can retry with credentials.
                    return Challenge(response, new DigestHeaderInternal(Realm, DigestQop.Auth));
                }
                if (!authorization.StartsWith(DigestHeader.DigestAutorizationHeaderStart, StringComparison.OrdinalIgnoreCase))
                {
                    // Any other scheme gets 401 without a new challenge.
                    return Refuse(response, HttpStatusCode.Unauthorized, null);
                }
                DigestHeaderInternal digestInternal = new DigestHeaderInternal(request.Method, authorization);
                // The Digest user name is taken as the internal number.
                digestInternal.InternalNumber = digestInternal.Username;
                // A failed PIN check gives 401.
                return Login(response, HttpStatusCode.Unauthorized, () => SLoginManager.VerifyDeviceUserInternalPin(digestInternal));
            }

            int deviceId = 0;
            string hardwareId = string.Empty;
            if (type == WCFHosting.AuthentificationType.LorveniaCertificate && clientCertificate != null)
            {
                // The RTX certificate is shared by its devices: the user agent names the device, else the certificate's name does.
                bool bRtx = string.Compare(clientCertificate.Thumbprint, "5937a15b0cf8e4a86b6bfc7b82eb24434bec14bb", StringComparison.OrdinalIgnoreCase) == 0;
                string deviceMacAddress = bRtx ? MacAddressOfUserAgent(request) : clientCertificate.GetNameInfo(X509NameType.SimpleName, false);
                // An RTX request with no MAC address in its user agent gets a null hardware id
                // rather than a converted empty address.
                hardwareId = bRtx && string.IsNullOrEmpty(deviceMacAddress) ? null : MacAddressAttribute.FromMacAddressToHardwareId(deviceMacAddress);
                // A deviceId of 0 is treated below as no device found.
                deviceId = new LorveniaDataAdapter().GetLorveniaDeviceId(hardwareId);
                ClassTrace.Trace(nameof(Authenticate), "Client certificate {0}: HwdId {1}, device {2}", clientCertificate.SubjectName.Name, hardwareId, deviceId);
            }
            // The setting defaults to 1, and only a stored int 0 disables authentication; a value
            // that is not an int gives null, which counts as enabled.
            bool authEnabled = new SWConfigDataLib.Datamanager.DMGlobalConfig().ReadGlobalConfigItem("LORVENIA", "Provisioning", "Auth_Enabled", 1, false) as int? != 0;
            if (type == WCFHosting.AuthentificationType.LorveniaCertificate)
            {
                // With authentication enabled the certificate must belong to a known device; with
                // it disabled, the certificate's MAC address is still checked below.
                if (authEnabled && deviceId == 0)
                {
                    ClassTrace.TraceError(nameof(Authenticate), "certificate authentication failed");
                    return Refuse(response, HttpStatusCode.Unauthorized, null);
                }
                MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out string certificateMacAddress);
                // A failed certificate login gives 403, not 401, and no challenge is sent.
                return Login(response, HttpStatusCode.Forbidden, () => SLoginManager.VerifyDeviceMacAddress(certificateMacAddress));
            }
            if (!authEnabled)
            {
                // With authentication disabled, the device is identified only by the MAC address
                // in its user agent; if none is found the answer is 403.
                string macAddress = MacAddressOfUserAgent(request);
                return string.IsNullOrEmpty(macAddress)
                    ? Refuse(response, HttpStatusCode.Forbidden, null)
                    : Login(response, HttpStatusCode.Forbidden, () => SLoginManager.VerifyDeviceMacAddress(macAddress));
            }
            // A request is redirected only if it has no credentials, a matched URI template, and a
            // user agent that parses as a vendor device supporting mTLS.
            if (string.IsNullOrWhiteSpace(authorization) && request.UriTemplateMatch != null
                && Provisioning.TryParseSipUipUserAgentString(request.UserAgent, out _, out _, out VendorDeviceInfo deviceInfo)
                && deviceInfo.Supports_mTls)
            {
                // A phone that can do mutual TLS is sent to the certificate endpoint.
                UriBuilder mTlsEndpoint = new UriBuilder(Provisioning.GetProvisioningUrl4mTls());
                string path = request.UriTemplateMatch.RequestUri.AbsolutePath;
                // The path after "provision/" is appended to the mTLS URL's path; for example,
                // /x/provision/cfg.xml appends cfg.xml.
                mTlsEndpoint.Path += path.Substring(path.IndexOf("provision/") + "provision/".Length);
                response.Headers.Add("Location", mTlsEndpoint.Uri.AbsoluteUri);
                // Answers 302 with the Location header, and returning false ends this request.
                return Refuse(response, HttpStatusCode.Found, null);
            }
            if (string.IsNullOrWhiteSpace(authorization))
            {
                // Challenges for Digest login by MAC address and PIN.
                return Challenge(response, new DigestHeaderMacAddress(Realm, DigestQop.Auth));
            }
            if (!authorization.StartsWith(DigestHeader.DigestAutorizationHeaderStart, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse(response, HttpStatusCode.Unauthorized, null);
            }
            DigestHeaderMacAddress digest = new DigestHeaderMacAddress(request.Method, authorization);
            // The user name is the MAC address, else the user agent names it.
            digest.MacAddress = MacAddress.TryParseFromHexString(digest.Username, out string normalizedMacAddress) ? normalizedMacAddress : MacAddressOfUserAgent(request);
            // A wrong MAC address or PIN gives 401.
            return Login(response, HttpStatusCode.Unauthorized, () => SLoginManager.VerifyDeviceMacAddressPin(digest));
        }

        /// <summary>
        /// refusal is the status used when login throws an SSecurityException; other exceptions are
        /// not caught here.
        /// </summary>
        private static bool Login(OutgoingWebResponseContext response, HttpStatusCode refusal, Func<SPrincipal> login)
        {
            try
            {
                return SetPrincipal(login());
            }
            catch (SSecurityException ex)
            {
                return Refuse(response, refusal, ex);
            }
        }

        private static bool SetPrincipal(SPrincipal principal)
        {
            // Stores the principal under SWSSecurityManager.PrincipalProperty in the current
            // operation's incoming message properties.
            OperationContext.Current.IncomingMessageProperties[SWSSecurityManager.PrincipalProperty] = principal;
            return true;
        }

        private static bool Challenge(OutgoingWebResponseContext response, DigestHeader digest)
        {
            // The challenge header is added before the 401 status is set.
            response.Headers.Add(DigestHeader.DigestAuthenticationHeaderName, digest.GetUnauthorizedHeader());
            return Refuse(response, HttpStatusCode.Unauthorized, null);
        }

        private static bool Refuse(OutgoingWebResponseContext response, HttpStatusCode status, Exception ex)
        {
            ClassTrace.TraceInfo(nameof(Authenticate), "{0} {1}", status, ex?.Message);
            response.StatusCode = status;
            return false;
        }

        private static string MacAddressOfUserAgent(IncomingWebRequestContext request)
        {
            string macAddress = Provisioning.GetMacAddressFromHttpUserAgentString(new VendorLogger(ClassTrace), request.UserAgent);
            // Returns an empty string, never null, when the user agent has no MAC address or one
            // that does not parse; callers test the result with IsNullOrEmpty.
            return !string.IsNullOrEmpty(macAddress) && MacAddress.TryParseFromHexString(macAddress, out string normalizedMac) ? normalizedMac : string.Empty;
        }
    }
}
