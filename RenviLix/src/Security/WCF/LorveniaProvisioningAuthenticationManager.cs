/*
 * Authenticates HTTP provisioning requests from phones before WCF dispatches them. Help pages get
 * an anonymous principal. Otherwise X-User-Agent may first replace User-Agent, and the
 * Auth_Enabled config item picks the path. With authentication off, the device is identified only
 * by the MAC address parsed from User-Agent. With it on, a request without credentials is sent to
 * the mTLS endpoint with a 302 if its vendor supports mTLS, or else challenged with a 401 and a
 * Digest header. A Digest answer is then verified against the device's MAC address and PIN.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.HTTPDigest;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.SystemPhones;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.LORVENIA.Provisioning.Model.DataAnnotations;

namespace RenviLix.Security.WCF
{
    public class LorveniaProvisioningAuthenticationManager : ServiceAuthenticationManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PowerCloud,
            typeof(LorveniaProvisioningAuthenticationManager));

        /// <summary>
        /// A success stores the principal in message.Properties["Principal"] and calls
        /// base.Authenticate. A refusal sets the HTTP status and returns an empty policy collection
        /// without throwing. Unexpected exceptions are traced and rethrown unchanged.
        /// </summary>
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            // The null-conditional operators keep this trace from failing before the null check on
            // WebOperationContext.Current below.
            ClassTrace.Trace(nameof(Authenticate),
                $"Headers count: {message.Headers.Count}, Uri: {WebOperationContext.Current?.IncomingRequest.UriTemplateMatch?.RequestUri}");
            try
            {
                // Every later step reads request headers and writes the response through
                // WebOperationContext.Current. Without an HTTP context the request fails here, and
                // the outer catch traces and rethrows.
                if (WebOperationContext.Current == null)
                    throw new InvalidOperationException("No Web Operation");

                // UriTemplateMatch.Data is compared against the two help-page operation names.
                // These pages skip authentication and run under an anonymous principal.
                if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null && ("GetHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data) || "GetOperationHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data)))
                {
                    message.Properties["Principal"] = new SAnonymousPrincipal();
                    return base.Authenticate(authPolicy, listenUri, ref message);
                }

                var requestHeaders = WebOperationContext.Current.IncomingRequest.Headers;

                // This must run before any User-Agent read below, because it overwrites the
                // User-Agent header that MAC parsing and vendor detection rely on.
                ApplyUserAgentXHeader(requestHeaders);
                // Reads Auth_Enabled from the LORVENIA Provisioning section, with a default of 1.
                // The "as int?" cast gives null for a non-int value, and null is not 0, so only an
                // explicit 0 turns authentication off.
                var authEnabled = new SWConfigDataLib.Datamanager.DMGlobalConfig().ReadGlobalConfigItem("LORVENIA", "Provisioning", "Auth_Enabled", 1, false) as int?;
                if (authEnabled == 0) // Authentication disabled
                {
                    var normalizedMacAddress = GetNormalizedMacAddressFromUserAgent(WebOperationContext.Current);

                    // An empty result means User-Agent held no MAC address, or held one that did
                    // not parse.
                    if (string.IsNullOrEmpty(normalizedMacAddress))
                    {
                        ClassTrace.Trace("No mac address given in user agent of http request ->  send 403 forbidden!");
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                        return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                    }
                    try
                    {
                        // With authentication off, the MAC address alone identifies the device.
                        // SLoginManager reports a rejected device by throwing SSecurityException,
                        // which is answered with 403.
                        var principal = SLoginManager.VerifyDeviceMacAddress(normalizedMacAddress);
                        message.Properties["Principal"] = principal;
                        // do nothing & continue
                        return base.Authenticate(authPolicy, listenUri, ref message);
                    }
                    catch (SWConfigDataSharedLib.Exceptions.SSecurityException ex)
                    {
                        ClassTrace.TraceError("Authenticate", "Verifying mac address failed {0}", ex.Message);
                        ClassTrace.TraceException(ex);
                        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                        return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                    }
                }

                //Authentication on
                var authHeader = requestHeaders[HttpRequestHeader.Authorization];

                // This try covers only the redirect check. A failure there gives a 500 with no
                // body instead of reaching the outer catch.
                try
                {
                    // Check if vendor phone supports mTLS. If so, respond with redirect to LORVENIA mTls endpoint
                    if (string.IsNullOrWhiteSpace(authHeader) && WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null)
                    {
                        string detectedVendor;
                        VendorDeviceInfo includedVendorDeviceInfo;
                        SipUserAgentRegExpression includedSipUserAgentRegExpression;
                        // The vendor is detected from User-Agent. On success,
                        // includedVendorDeviceInfo says whether the device model supports mTLS. On
                        // failure, the request falls through to the Digest checks.
                        if (Provisioning.TryParseSipUipUserAgentString(
                            WebOperationContext.Current.IncomingRequest.UserAgent,
                            out includedSipUserAgentRegExpression, out detectedVendor, out includedVendorDeviceInfo))
                        {
                            if (includedVendorDeviceInfo.Supports_mTls)
                            {
                                var mTlsProvisioningEndpoint =
                                    new UriBuilder(Provisioning.GetProvisioningUrl4mTls());
                                var requestUri = new UriBuilder(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
                                // Keeps the part of the request path after "provision/", so
                                // "/x/provision/cfg/a.xml" gives IndexOf 3, plus 10, which is
                                // "cfg/a.xml". This is appended to the mTLS endpoint path with no
                                // separator added.
                                var path = requestUri.Path.Substring(
                                    requestUri.Path.IndexOf("provision/") + "provision/".Length);
                                mTlsProvisioningEndpoint.Path = mTlsProvisioningEndpoint.Path + path;
                                ClassTrace.Trace(nameof(Authenticate), includedVendorDeviceInfo.DeviceTypeName +
                                                                       " support MTLS Redirect to " + mTlsProvisioningEndpoint.Uri.AbsoluteUri);
                                // A 302 Found with a Location header and no body sends the phone
                                // to the mTLS endpoint. The empty policy list ends authentication
                                // for this request.
                                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
                                WebOperationContext.Current.OutgoingResponse.Headers.Add("Location",
                                    mTlsProvisioningEndpoint.Uri.AbsoluteUri);
                                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                                return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                            }
                            ClassTrace.Trace(nameof(Authenticate), includedVendorDeviceInfo.DeviceTypeName + " is not supporting MTLS");
                        }
                        else
                        {
                            ClassTrace.Trace(nameof(Authenticate), "No device info found for " + WebOperationContext.Current.IncomingRequest.UserAgent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError(nameof(Authenticate), "Failed Redirect: {0}", ex.Message);
                    ClassTrace.TraceException(ex);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }

                // Check authentication
                if (string.IsNullOrWhiteSpace(authHeader))
                {
                    // No authorization header found -> send www authentication header for Digest Authentication and send 401 unauthorized
                    ClassTrace.Trace("No authorization header found -> add WWW-Authenticate digest header to response");
                    // Answers with 401 and the header named by
                    // DigestHeader.DigestAuthenticationHeaderName, for realm
                    // "LORVENIAProvisioning" with qop auth. The phone can then retry with Digest
                    // credentials.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    var digestHeader = new DigestHeaderMacAddress("LORVENIAProvisioning", DigestQop.Auth);
                    WebOperationContext.Current.OutgoingResponse.Headers.Add(DigestHeader.DigestAuthenticationHeaderName,
                        digestHeader.GetUnauthorizedHeader());
                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }

                // Only Authorization values that start with the Digest prefix are accepted,
                // compared case-insensitively. Any other scheme gets a bare 401 without a
                // challenge header.
                if (!authHeader.StartsWith(DigestHeader.DigestAutorizationHeaderStart, StringComparison.OrdinalIgnoreCase))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }

                ClassTrace.Trace(nameof(Authenticate),
                    "Digest authorization header found -> authenticate against username and digest nonce");
                try
                {
                    // The HTTP method is passed along with the header because a Digest response is
                    // computed over the request method.
                    var digestHeader = new DigestHeaderMacAddress(WebOperationContext.Current.IncomingRequest.Method,
                        authHeader);

                    string normalizedMacAddress;
                    // A Digest user name that parses as a hex MAC address is used directly.
                    // Otherwise the MAC address comes from User-Agent, which can be an empty
                    // string.
                    if (MacAddress.TryParseFromHexString(digestHeader.Username, out normalizedMacAddress))
                    {
                        digestHeader.MacAddress = normalizedMacAddress;

                    }
                    else // Username does not represent a mac address, take mac address from user agent
                    {
                        ClassTrace.TraceVerbose(nameof(Authenticate),
                            "Username in authorization header does not represent mac address -> Take mac address from user agent");
                        var macAddressFromUserAgent = GetNormalizedMacAddressFromUserAgent(WebOperationContext.Current);

                        digestHeader.MacAddress = macAddressFromUserAgent;
                    }

                    // verify header values with external database
                    var principal = SLoginManager.VerifyDeviceMacAddressPin(digestHeader);

                    // This is set only after VerifyDeviceMacAddressPin returns. A failed check
                    // throws SSecurityException, which is answered with 401 and no body.
                    message.Properties["Principal"] = principal;
                }
                catch (SWConfigDataSharedLib.Exceptions.SSecurityException ex)
                {
                    ClassTrace.TraceError("Digest authentication failed {0}", ex.Message);
                    ClassTrace.TraceException(ex);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }
            }
            catch (Exception ex)
            {
                // Anything not handled above is traced and rethrown for WCF to handle. This
                // includes the missing-context exception.
                ClassTrace.TraceError(nameof(Authenticate), "Failed: {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw;
            }

            // Reached only after Digest verification has stored a principal.
            return base.Authenticate(authPolicy, listenUri, ref message);
        }

        /// <summary>
        /// When an X-User-Agent header is present, its value replaces User-Agent in the same header
        /// collection, so later reads see it. A missing or empty X-User-Agent leaves the headers
        /// untouched.
        /// </summary>
        internal static void ApplyUserAgentXHeader(WebHeaderCollection headers)
        {
            var xUserAgent = headers["X-User-Agent"];
            if (string.IsNullOrEmpty(xUserAgent))
            {
                return;
            }

            ClassTrace.TraceVerbose(nameof(Authenticate),
                "Swagger UserAgent: '" + xUserAgent + "'");
            ClassTrace.TraceVerbose(nameof(Authenticate),
                "Original UserAgent: '" + headers[HttpRequestHeader.UserAgent] + "'");
            headers.Set(HttpRequestHeader.UserAgent, xUserAgent);
            ClassTrace.Trace(nameof(Authenticate),
                "UserAgent set by x-header: '" + headers[HttpRequestHeader.UserAgent] + "'");
        }

        /// <summary>
        /// Returns the MAC address from User-Agent in the form produced by
        /// MacAddress.TryParseFromHexString. Returns an empty string when User-Agent holds no MAC
        /// address or it does not parse.
        /// </summary>
        private static string GetNormalizedMacAddressFromUserAgent(WebOperationContext currentWebOperationContext)
        {
            ClassTrace.TraceVerbose(nameof(GetNormalizedMacAddressFromUserAgent), "() userAgent: " + currentWebOperationContext.IncomingRequest.UserAgent, string.Empty);

            var macAddress = Provisioning.GetMacAddressFromHttpUserAgentString(new VendorLogger(ClassTrace), currentWebOperationContext.IncomingRequest.UserAgent);

            if (string.IsNullOrEmpty(macAddress))
            {
                return string.Empty;
            }
            else
            {
                ClassTrace.TraceVerbose("MAC address of user agent is " + macAddress);

                       string normalizedMac;
                if (!IpPbx.LORVENIA.Provisioning.Model.DataAnnotations.MacAddress.TryParseFromHexString(macAddress,
                    out normalizedMac))
                {
                    return string.Empty;
                }
                return normalizedMac;
            }
        }
    }
}
