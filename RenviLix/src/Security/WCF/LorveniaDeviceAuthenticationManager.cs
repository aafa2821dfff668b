/*
 * Authenticates web device requests by HTTP Digest before the operation runs. Help-page operations
 * get an anonymous principal; every other request first has its User-Agent replaced by
 * X-User-Agent when that header is sent, then must carry a Digest Authorization header. A missing
 * header produces a 401 with a digest challenge, a non-Digest header a plain 401, and a digest
 * that SLoginManager verifies is stored as the message's "Principal" property before the base
 * manager runs.
 */
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using IpPbx.LORVENIA.Provisioning.Model.DataAnnotations;

namespace RenviLix.Security.WCF
{
    using SWConfigDataSharedLib.Security.HTTPDigest;
    public class LorveniaDeviceAuthenticationManager : ServiceAuthenticationManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.WSSECURITY,
                typeof(LorveniaDeviceAuthenticationManager));

        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            ClassTrace.TraceInfo("Authenticate", "Headers count: {0}", message.Headers.Count);

            try
            {
                // All later steps read and write HTTP headers through WebOperationContext, so a
                // call without it fails here and is traced and rethrown by the outer catch.
                if (WebOperationContext.Current == null)
                {
                    throw new InvalidOperationException("No Web Operation");
                }

                // The two help-page operations, identified by UriTemplateMatch.Data, are served
                // without credentials.
                if (WebOperationContext.Current.IncomingRequest.UriTemplateMatch != null &&
                    ("GetHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data)
                     || "GetOperationHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data)))
                {
                    message.Properties["Principal"] = new SAnonymousPrincipal();
                    return base.Authenticate(authPolicy, listenUri, ref message);
                }

                WebHeaderCollection incomingRequestHeaders = WebOperationContext.Current.IncomingRequest.Headers;


                // Runs before the credential checks so later reads of User-Agent in this request
                // see the override.
                ApplyUserAgentXHeader(incomingRequestHeaders);

                string authHeader = incomingRequestHeaders[HttpRequestHeader.Authorization];

                // If no authorization header found then send 401 and exit
                if (String.IsNullOrWhiteSpace(authHeader))
                {
                    // An empty policy collection with no "Principal" property ends authentication
                    // for this request; the response carries only the 401 status and the digest
                    // challenge.
                    ClassTrace.Trace("No authorization header found -> add WWW-Authenticate digest header to response");

                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    DigestHeaderInternal digestHeaderInternal = new DigestHeaderInternal("LORVENIAProvisioning", DigestQop.Auth);
                    WebOperationContext.Current.OutgoingResponse.Headers.Add(DigestHeader.DigestAuthenticationHeaderName, digestHeaderInternal.GetUnauthorizedHeader());

                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }

                if (!authHeader.StartsWith(DigestHeader.DigestAutorizationHeaderStart, StringComparison.OrdinalIgnoreCase))
                {
                    // invalid authorization header, return 401 and exit
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    // Non-Digest schemes get a 401 without a challenge header, and the entity body
                    // is not suppressed here.
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }

                ClassTrace.Trace("Digest authorization header found -> authenticate against username and digest nonce");
                try
                {
                    // The request method is passed because a digest response is computed over the
                    // method and URI as well as the credentials.
                    DigestHeaderInternal digestInternal = new DigestHeaderInternal(WebOperationContext.Current.IncomingRequest.Method, authHeader);
                    // The digest user name doubles as the internal number, e.g. a username of 1234
                    // is verified as internal number 1234.
                    digestInternal.InternalNumber = digestInternal.Username; 
                    // A failed verification surfaces as SSecurityException and becomes a 401
                    // below; any other exception reaches the outer catch and is rethrown.
                    SPrincipal p = SLoginManager.VerifyDeviceUserInternalPin(digestInternal);
                    message.Properties["Principal"] = p;
                }
                catch (SSecurityException excp)
                {
                    ClassTrace.TraceError("Digest authentication failed {0}", excp.Message);
                    ClassTrace.TraceException(excp);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    WebOperationContext.Current.OutgoingResponse.SuppressEntityBody = true;
                    return new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>());
                }
            }
            catch (Exception excp)
            {
                ClassTrace.TraceError("Authenticate", "Failed: {0}", excp.Message);
                ClassTrace.TraceException(excp);
                throw;
            }

            // Reached only after a principal has been attached; the base manager then produces the
            // returned policies.
            return base.Authenticate(authPolicy, listenUri, ref message);
        }

        /// <summary>
        /// Overwrites User-Agent in the given header collection with X-User-Agent; an absent or
        /// empty X-User-Agent leaves the headers untouched.
        /// </summary>
        internal static void ApplyUserAgentXHeader(WebHeaderCollection headers)
        {

            string xagent = headers["X-User-Agent"];
            if (String.IsNullOrEmpty(xagent))
                return;

            ClassTrace.TraceVerbose("Authenticate", "Swagger UserAgent: '" + xagent + "'");
            ClassTrace.TraceVerbose("Authenticate", "Original UserAgent: '" + headers[HttpRequestHeader.UserAgent] + "'");
            headers.Set(HttpRequestHeader.UserAgent, xagent);
            ClassTrace.Trace("Authenticate", "UserAgent set by x-header: '" + headers[HttpRequestHeader.UserAgent] + "'");
        }

        private static String GetNormalizedMacAddressFromUserAgent(WebOperationContext currentWebOperationContext)
        {
            ClassTrace.TraceVerbose("GetNormalizedMacAddressFromUserAgent", "()", String.Empty);

            if (String.IsNullOrEmpty(currentWebOperationContext.IncomingRequest.UserAgent))
            {
                return String.Empty;
            }

            String[] splitUserAgent = currentWebOperationContext.IncomingRequest.UserAgent.Split(' ');
            if (splitUserAgent.Length != 4)
            {
                return String.Empty;
            }

            string providedMacAddress = splitUserAgent[3].Trim();
            ClassTrace.TraceVerbose("MAC address of user agent is " + providedMacAddress);

            String normalizedMacAddress;
            if (MacAddress.TryParseFromHexString(providedMacAddress, out normalizedMacAddress))
            {
                return normalizedMacAddress;
            }

            return String.Empty;
        }
    }
}
