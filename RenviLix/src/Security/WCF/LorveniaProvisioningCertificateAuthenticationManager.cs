/*
 * Authenticates provisioning requests that arrive over mutual TLS, using the client certificate.
 * Help pages get an anonymous principal. Otherwise the first X509 claim set yields a hardware id,
 * which is looked up as a LORVENIA device id. A known device, or any request while Auth_Enabled is
 * 0, goes to SLoginManager.VerifyDeviceMacAddress with the MAC address taken from that hardware
 * id. The resulting principal is stored in the message properties. A rejected MAC address gets
 * 403, and every other request gets 401 with no body.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Model.DataAnnotations;

namespace RenviLix.Security.WCF
{
    public class LorveniaProvisioningCertificateAuthenticationManager : ServiceAuthenticationManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PowerCloud,
            typeof(LorveniaProvisioningCertificateAuthenticationManager));

        /// <summary>
        /// Only the success path calls base.Authenticate. Refusals set the status code and return
        /// an empty policy collection. Unexpected exceptions are traced and rethrown unchanged.
        /// </summary>
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            ClassTrace.TraceInfo(nameof(Authenticate), "Headers count: {0}", message.Headers.Count);
            try
            {


                // Later steps read and write HTTP data through this context, so without it the
                // exception is traced and rethrown by the outer catch.
                if (WebOperationContext.Current == null)
                    throw new InvalidOperationException("No Web Operation");

                if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null && ("GetHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data) || "GetOperationHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data)))
                {
                    message.Properties["Principal"] = new SAnonymousPrincipal();
                    return base.Authenticate(authPolicy, listenUri, ref message);
                }

                // The override has to happen before GetDeviceId, which may read User-Agent for the
                // thumbprint-matched certificate.
                ApplyUserAgentXHeader(WebOperationContext.Current.IncomingRequest.Headers);

                // deviceId stays 0 and hardwareId stays empty unless a client certificate is
                // found. A deviceId of 0 means "no known device" in the check below.
                var deviceId = 0;
                string hardwareId = string.Empty;

                // Use certificate authorization
                if (OperationContext.Current.ServiceSecurityContext.AuthorizationContext.ClaimSets != null)
                {
                    // Only the first X509 certificate claim set is used. Any further certificates
                    // are ignored.
                    var currentCert =
                        OperationContext.Current.ServiceSecurityContext.AuthorizationContext.ClaimSets
                            .OfType<X509CertificateClaimSet>().FirstOrDefault();
                    if (currentCert != null)
                    {
                        ClassTrace.Trace(nameof(Authenticate), "Client Cert found: " + currentCert.X509Certificate.SubjectName.Name);

                        var certificate = currentCert.X509Certificate;
                        // This can be null when the thumbprint-matched certificate is used and
                        // User-Agent gives no MAC address.
                        hardwareId = GetDeviceId(certificate);

                        deviceId = new LorveniaDataAdapter().GetLorveniaDeviceId(hardwareId);
                        if (deviceId != 0)
                        {
                            ClassTrace.Trace(nameof(Authenticate), "Http authentication by certificate: HwdId: " + hardwareId);
                        }
                        else
                        {
                            ClassTrace.TraceWarning(nameof(Authenticate), "No device found: HwdId: " + hardwareId);
                        }
                    }
                    else
                    {
                        ClassTrace.TraceError(nameof(Authenticate), "No client certificate found in context");
                    }
                }

                var authEnabled = new SWConfigDataLib.Datamanager.DMGlobalConfig().ReadGlobalConfigItem("LORVENIA", "Provisioning", "Auth_Enabled", 1, false) as int?;
                // A request passes this check when authentication is disabled or a device matched
                // the certificate. With authentication disabled, it passes even without a
                // certificate.
                if (authEnabled == 0 || deviceId != 0)
                {
                    if (deviceId == 0)
                    {
                        ClassTrace.Trace(nameof(Authenticate), "Http authentication on provisioning endpoint is disabled");
                    }

                    try
                    {
                        string normalizedMacAddress;
                        // Turns the hardware id back into a MAC address for verification. A
                        // rejection by VerifyDeviceMacAddress throws SSecurityException, which is
                        // answered with 403.
                        MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out normalizedMacAddress);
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

                // Reached only with authentication enabled and no matching device, including when
                // no client certificate was presented.
                ClassTrace.TraceError(nameof(Authenticate), "certificate authentication failed");

                // send error certificate authentication failed
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(Authenticate), "Failed: {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw;
            }
        }

        /// <summary>
        /// Works like the copy in LorveniaProvisioningAuthenticationManager: a non-empty
        /// X-User-Agent replaces User-Agent in place.
        /// </summary>
        internal static void ApplyUserAgentXHeader(WebHeaderCollection headers)
        {
            var xUserAgent = headers["X-User-Agent"];
            if (string.IsNullOrEmpty(xUserAgent))
            {
                return;
            }

            ClassTrace.TraceVerbose(nameof(Authenticate), "Swagger UserAgent: '" + xUserAgent + "'");
            ClassTrace.TraceVerbose(nameof(Authenticate), "Original UserAgent: '" + headers[HttpRequestHeader.UserAgent] + "'");
            headers.Set(HttpRequestHeader.UserAgent, xUserAgent);
            ClassTrace.Trace(nameof(Authenticate), "UserAgent set by x-header: '" + headers[HttpRequestHeader.UserAgent] + "'");
        }

        /// <summary>
        /// For the one certificate matched by thumbprint (compared case-insensitively), the MAC
        /// address is read from User-Agent. For any other certificate, the subject name is taken as
        /// the MAC address. Returns null only when the thumbprint matches and User-Agent holds no
        /// usable MAC address.
        /// </summary>
        private string GetDeviceId(System.Security.Cryptography.X509Certificates.X509Certificate2 clientCertificate)
        {
            // RTX supports no client certificate, so the device is identified by the user agent header
            if (string.Compare(clientCertificate.Thumbprint, "5937a15b0cf8e4a86b6bfc7b82eb24434bec14bb", StringComparison.OrdinalIgnoreCase) == 0)
            {
                ClassTrace.Trace(nameof(GetDeviceId), "Getting deviceId from user agent of special vendor device RTX");
                var normalizedmacAddress = GetNormalizedMacAddressFromUserAgent(WebOperationContext.Current);

                if (string.IsNullOrEmpty(normalizedmacAddress))
                {
                    return null;
                }

                return MacAddressAttribute.FromMacAddressToHardwareId(normalizedmacAddress);
            }
            else // MacAddress should be included in certificate CN
            {
                // X509NameType.SimpleName returns the subject's common name, falling back to
                // another name field when there is no CN.
                var macAddress = clientCertificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                ClassTrace.Trace(nameof(GetDeviceId), "Result: " + macAddress);
                return MacAddressAttribute.FromMacAddressToHardwareId(macAddress);
            }
        }

        /// <summary>
        /// Returns an empty string when User-Agent gives no MAC address or it does not parse.
        /// GetDeviceId turns that into null.
        /// </summary>
        private static string GetNormalizedMacAddressFromUserAgent(WebOperationContext currentWebOperationContext)
        {
            ClassTrace.Trace(nameof(GetNormalizedMacAddressFromUserAgent), "() userAgent: " + currentWebOperationContext.IncomingRequest.UserAgent);

            var macAddress = Server.SystemPhones.Provisioning.GetMacAddressFromHttpUserAgentString(new Server.SystemPhones.VendorLogger(ClassTrace), currentWebOperationContext.IncomingRequest.UserAgent);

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
