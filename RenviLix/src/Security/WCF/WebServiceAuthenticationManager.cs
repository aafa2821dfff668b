/*
 * Authenticates each WCF web request from its Authorization header. It strips an optional "Bearer
 * " prefix and requires a token that parses as a JSON Web Token. It chooses an SPrincipal factory
 * by the token's issuer and stores the result in the message property "Principal" before handing
 * over to the base manager. Help page requests without a header get an anonymous principal
 * instead. Every failure is traced and rethrown, so the request does not proceed.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens.Jwt;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Security.OpenIdConnect;

namespace RenviLix.Security.WCF
{
    /// <summary>
    /// An authentication manager that authenticates every request with an Bearer JSON WebToken
    /// </summary>
    public class WebServiceAuthenticationManager : ServiceAuthenticationManager
    {
        private static readonly STraceInfo ClassTrace =
            new STraceInfo(TraceModules.WebServiceTrace, typeof(WebServiceAuthenticationManager));

        /// <summary>
        /// Authenticates the Authorization header with a Bearer JSON WebToken
        /// </summary>
        /// <param name="authPolicy">The current authorization policy.</param>
        /// <param name="listenUri">The current URI at which to listen.</param>
        /// <param name="message">The WCF Message where the authorization header is stored.</param>
        /// <returns>An updated authorization policy.</returns>
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {
            ClassTrace.TraceInfo("Authenticate", "Headers count: {0}", message.Headers.Count);
            string name = null;
            try
            {
                // Outside an HTTP web operation there are no request headers to read; the
                // exception is traced by the general catch below and rethrown.
                if (WebOperationContext.Current == null)
                {
                    throw new InvalidOperationException("No Web Operation");
                }

                var authHeader = WebOperationContext.Current.IncomingRequest.Headers[System.Net.HttpRequestHeader.Authorization];
                if (string.IsNullOrWhiteSpace(authHeader))
                {
                    // Only the two help operations, identified by the matched URI template's data,
                    // are let through without a header.
                    if ("GetHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data) || "GetOperationHelpPage".Equals(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.Data))
                    {
                        //if no Authorization header and it is a help/docs request then no authorization is necessary
                        message.Properties["Principal"] = new SAnonymousPrincipal();
                        return base.Authenticate(authPolicy, listenUri, ref message);
                    }

                    // Any other request without a header is rejected.
                    throw new InvalidMessageContractException("No message authorization");
                }

                // The prefix match ignores case; a header without the prefix is used as the token
                // unchanged.
                if (authHeader.StartsWith("Bearer ", System.StringComparison.OrdinalIgnoreCase))
                {
                    // 7 is the length of "Bearer " including the space.
                    authHeader = authHeader.Substring(7);
                }

                authHeader = authHeader.Trim();

                var jwt = new JwtSecurityTokenHandler();
                // Rejects headers that are not in JSON Web Token compact form.
                if (!jwt.CanReadToken(authHeader))
                {
                    throw new InvalidMessageContractException("Only Json Web Tokens allowed authorization header");
                }

                // ReadToken only parses the token; it does not check its signature or lifetime.
                var t = jwt.ReadToken(authHeader) as JwtSecurityToken;
                // Sets name, which the warning trace below uses when a security exception occurs.
                var clientId = OpenIdValidation.GetOid(t, out name);
                SPrincipal principal;
                // Factory choice by issuer: no issuer gives the plain OpenID principal from the
                // raw token, "PowerCloud.STS" the Power Cloud principal, and any other issuer a
                // federated principal keyed by clientId.
                if (t == null || t.Issuer == null)
                {
                    principal = SPrincipal.GetOpenIdPrincipal(authHeader);
                }
                else if (t.Issuer.Equals("PowerCloud.STS"))
                {
                    principal = SPrincipal.GetFederatedPowerCloudPrincipal(name, authHeader);
                }
                else
                {
                    principal = SPrincipal.GetFederatedPrincipal(name, clientId, authHeader);
                }

                ClassTrace.TraceInfo("Authenticate", $"Authenticated: {principal.Identity?.Name} ,IsAuthenticated: {principal.Identity?.IsAuthenticated}");
                // Stored under "Principal" before base.Authenticate runs.
                message.Properties["Principal"] = principal;
            }
            catch (SSecurityAccessException ex)
            {
                // Access failures are traced as warnings, with the user name when GetOid produced
                // one.
                if (!string.IsNullOrEmpty(name))
                {
                    ClassTrace.TraceWarning("Authenticate", "User " + name + ", Failed: " + ex.Message);
                }
                else
                {
                    ClassTrace.TraceWarning("Authenticate", "Failed: {0}", ex.Message);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is traced as an error together with the full exception, then
                // rethrown unchanged.
                ClassTrace.TraceError("Authenticate", "Failed: {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw;
            }

            // Reached only after a principal has been stored for the message.
            return base.Authenticate(authPolicy, listenUri, ref message);
        }
    }
}
