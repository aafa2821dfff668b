/*
 * Checks bearer JSON Web Tokens against the single enabled federation endpoint, calls that
 * provider's userinfo endpoint, and derives the key that identifies a user from token or principal
 * claims. EnsureEndpointConfiguration loads the endpoint once and creates the shared metadata
 * manager. Each public entry point calls it first and returns null, an empty string or None when
 * federation is off. The endpoint, metadata manager and HttpClient are static and shared by all
 * requests. Reset forces federated users off the PBX and then clears that state, so the next call
 * reloads it.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server;
using RenviLix.Server.SyncManager;
using RenviLix.WCFPresMgrCDSFacade;

namespace RenviLix.Security.OpenIdConnect
{
    public class OpenIdValidation
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServiceTrace, typeof(OpenIdValidation));
        /// <summary>
        /// One permit: only one GetUserInfo request at a time uses the shared HttpClient, because
        /// each call replaces the client's Authorization header with its own token.
        /// </summary>
        private static readonly SemaphoreSlim _lockSlim = new SemaphoreSlim(1);
        /// <summary>
        /// Null means not loaded yet; after a lookup that finds nothing enabled it holds a
        /// placeholder with Enabled false, so later calls return false without asking the adapter
        /// again until Reset.
        /// </summary>
        private static FederationEndpoint _federationEndpointConfiguration = null;
        /// <summary>
        /// Created on the first userinfo call with the metadata's userinfo endpoint as base
        /// address, and kept until Reset.
        /// </summary>
        private static HttpClient _httpClient = null;
        /// <summary>
        /// Assigned only when an enabled endpoint is loaded; stays null otherwise.
        /// </summary>
        private static ConfigurationManager<OpenIdConnectConfiguration> _openIdConnectConfigurationManager;

        public static bool Configured
        {
            // Reading this property loads the endpoint on first use.
            get
            {
                return EnsureEndpointConfiguration();
            }
        }

        private static bool EnsureEndpointConfiguration()
        {
            if (_federationEndpointConfiguration != null)
            {
                // Only Enabled is tested here; AuthenticationEnabled is not consulted in this
                // class.
                return _federationEndpointConfiguration.Enabled;
            }

            _federationEndpointConfiguration = new FederationDataAdapter().GetEnabledFederationEndpoint();

            if (_federationEndpointConfiguration != null && _federationEndpointConfiguration.Enabled)
            {
                // Created once per load and reused by every validation and userinfo call until
                // Reset.
                _openIdConnectConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(_federationEndpointConfiguration.MetadataDocument,
                    new OpenIdConnectConfigurationRetriever());
                ClassTrace.Trace("OpenIdValidation", $"{_federationEndpointConfiguration.EndpointType}: AutomaticRefreshInterval: {_openIdConnectConfigurationManager.AutomaticRefreshInterval} RefreshInterval: {_openIdConnectConfigurationManager.RefreshInterval}");

                return true;
            }

            // Placeholder stored so the adapter lookup is not repeated on every call while
            // federation is off.
            _federationEndpointConfiguration = new FederationEndpoint
            {
                EndpointType = FederationEndpointType.None,
                Enabled = false
            };
            return false;
        }

        private static OpenIdConnectConfiguration GetOpenIdConnectConfiguration()
        {
            try
            {
                // Null when no enabled endpoint was loaded; callers that skip
                // EnsureEndpointConfiguration get null here.
                if (_openIdConnectConfigurationManager == null)
                {
                    return null;
                }

                //have to .Result here since this is not an async'ed method
                return _openIdConnectConfigurationManager.GetConfigurationAsync().Result;
            }
            catch (AggregateException ex)
            {
                throw ex.GetBaseException();
            }
        }

        private static HttpClient getHttpClient(string accessToken)
        {
            // The metadata is fetched on every call, but its userinfo endpoint is used only when
            // the client is first created.
            var config = GetOpenIdConnectConfiguration();
            if (_httpClient == null)
            {
                _httpClient = new HttpClient
                {
                    BaseAddress = new Uri(config.UserInfoEndpoint)
                };
            }
            // Replaces the shared default header, which is why the caller must hold _lockSlim
            // until its request finishes.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);

            return _httpClient;

        }

        internal static ClaimsPrincipal ValidateToken(JwtSecurityTokenHandler tokenHandler, string token)
        {
            // Returns null instead of a principal when federation is not configured.
            if (!EnsureEndpointConfiguration())
            {
                return null;
            }

            var config = GetOpenIdConnectConfiguration();
            // Signing keys come from the fetched metadata; Issuer and Audience choose their values
            // by endpoint type.
            var validationParameters = new TokenValidationParameters
            {
                IssuerSigningKeys = config.SigningKeys,
                ValidIssuer = Issuer(),
                ValidAudience = Audience(),
            };
            // The handler throws when the signature, issuer, audience or lifetime check fails; the
            // validated token itself is discarded.
            return tokenHandler.ValidateToken(token, validationParameters, out _);
        }

        internal static async Task<OpenIdConnectUserInfo> GetUserInfo(string token)
        {
            OpenIdConnectUserInfo info = null;
            if (!EnsureEndpointConfiguration())
            {
                return null;
            }
            ClassTrace.TraceVerbose("GetUserInfo", "(...)");

            // The lock covers only the HTTP request and the body read; deserialization and tracing
            // run after it is released.
            await _lockSlim.WaitAsync();
            string result;
            try
            {
                // An empty relative address resolves to the client's base address, so this calls
                // the userinfo endpoint with the bearer token.
                var response = await getHttpClient(token).GetAsync("");

                if (!response.IsSuccessStatusCode)
                {

                    // Returning here still runs the finally block, so the semaphore is released on
                    // this path too.
                    return null;
                }

                result = await response.Content.ReadAsStringAsync();
            }
            finally
            {
                // Released even when the request or the body read throws, so a failed call cannot
                // leave the lock held.
                _lockSlim.Release();
            }

            // Yields null when the body is the JSON literal null; missing fields keep their
            // defaults.
            info = JsonConvert.DeserializeObject<OpenIdConnectUserInfo>(result);
            ClassTrace.Trace("GetUserInfo", "Result: " + info?.EmailAddress);
            // The whole userinfo body goes to the trace at verbose level.
            STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, result);

            return info;
        }

        internal static string Issuer()
        {
            if (!EnsureEndpointConfiguration())
            {
                return string.Empty;
            }

            // Endpoints other than AzureAd take the issuer from the fetched metadata; AzureAd
            // builds it from DomainId instead.
            if (_federationEndpointConfiguration.EndpointType != FederationEndpointType.AzureAd)
            {
                return GetOpenIdConnectConfiguration().Issuer;
            }
            else
            {
                return "https://sts.windows.net/" + _federationEndpointConfiguration.DomainId + "/";
            }
        }

        internal static string Audience()
        {
            if (!EnsureEndpointConfiguration())
            {
                return string.Empty;
            }
            if (_federationEndpointConfiguration.EndpointType != FederationEndpointType.AzureAd)
            {
                return _federationEndpointConfiguration.ApplicationId;
            }
            else
            {
                return "api://" + _federationEndpointConfiguration.ApplicationId;
            }
        }

        internal static FederationEndpointType FederationEndpointType
        {
            get
            {
                // Loading happens here too, so reading this property can query the adapter.
                if (!EnsureEndpointConfiguration())
                {
                    return FederationEndpointType.None;
                }
                return _federationEndpointConfiguration.EndpointType;
            }
        }

        internal static string GetOid(JwtSecurityToken token, out string name)
        {
            // unique_name is read first because both the combined key and the final default branch
            // are built from it.
            name = token.Claims.Where(x => x.Type == "unique_name").Select(x => x.Value).FirstOrDefault();
            var endPointId = token.Claims.Where(x => x.Type == "AdminUserId").Select(x => x.Value).FirstOrDefault();
            // A numeric AdminUserId together with a non-empty unique_name selects the combined
            // key: unique_name "alice" and AdminUserId "42" return "alice#42" and set name to
            // null.
            if (int.TryParse(endPointId, out int ippbxuserid) && !string.IsNullOrEmpty(name))
            {
                // Power Cloud
                string formattedName = string.Format("{0}#{1}", name, ippbxuserid);
                name = null;
                return formattedName;
            }

            // Uses the property, so the endpoint is loaded here if needed; None falls to the
            // default branch.
            switch (FederationEndpointType)
            {
                case FederationEndpointType.AzureAd:
                    return token.Claims.Where(x => x.Type == "oid").Select(x => x.Value).FirstOrDefault();
                case FederationEndpointType.Cognitive:
                    return token.Claims.Where(x => x.Type == "email").Select(x => x.Value).FirstOrDefault();
                default:
                    // Any other type keys the user as unique_name plus "#0", e.g. "alice#0", or
                    // returns null when no name claim exists; name keeps the unique_name value in
                    // all these branches.
                    return (!string.IsNullOrEmpty(name)) ? name + "#0" : null;
            }
        }

        /// <summary>
        /// Returns an oid
        /// </summary>
        /// <param name="principal"></param>
        /// <param name="name"></param>
        /// <param name="federationEndpointType"></param>
        /// <returns></returns>
        internal static string GetOid(ClaimsPrincipal principal, out string name, out FederationEndpointType federationEndpointType)
        {
            // Same rules as the token overload, but read from a validated principal whose claims
            // carry the mapped long-form claim types; federationEndpointType stays None on the
            // combined-key path.
            federationEndpointType = FederationEndpointType.None;
            name = principal.Claims.Where(x => x.Type == ClaimTypes.Name).Select(x => x.Value).FirstOrDefault();
            var endPointId = principal.Claims.Where(x => x.Type == "AdminUserId").Select(x => x.Value).FirstOrDefault();
            if (int.TryParse(endPointId, out int ippbxuserid) && !string.IsNullOrEmpty(name))
            {
                // Power Cloud
                string formattedName = string.Format("{0}#{1}", name, ippbxuserid);
                name = null;
                return formattedName;
            }

            // Reported only for the endpoint-type path, so callers can tell the two kinds of key
            // apart.
            federationEndpointType = FederationEndpointType;
            switch (FederationEndpointType)
            {
                case FederationEndpointType.AzureAd:
                    return principal.Claims.Where(x => x.Type == "http://schemas.microsoft.com/identity/claims/objectidentifier").Select(x => x.Value).FirstOrDefault();
                case FederationEndpointType.Cognitive:
                    return principal.Claims.Where(x => x.Type == ClaimTypes.Email).Select(x => x.Value).FirstOrDefault();
                default:
                    return (!string.IsNullOrEmpty(name)) ? name + "#0" : null;
            }
        }

        internal static void Reset()
        {
            ClassTrace.Trace("Reset", "()");
            // Users are forced off before the static fields are cleared.
            ForceLogoffUsers(SLoginManager.GetAllFederatedPrincipals());
            _federationEndpointConfiguration = null;
            // Dropping the client and manager makes the next call rebuild them from freshly loaded
            // endpoint settings.
            _httpClient = null;
            _openIdConnectConfigurationManager = null;
        }

        private static void ForceLogoffUsers(System.Collections.Generic.List<SFederatedPrincipal> principals)
        {
            try
            {
                // Failures opening the PBX connection or the presence facade are caught below and
                // only traced, so Reset still goes on to clear its fields.
                using (var sclPBX = new IpPbxSrvRCW.SClPbx(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress))
                {
                    var presenceManageFacade = ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    try
                    {
                        // ForceLogoffUser catches its own errors, so one failing user does not
                        // stop the others.
                        principals.ForEach(p => ForceLogoffUser(p, sclPBX, presenceManageFacade));
                    }
                    finally
                    {
                        // The facade is closed even when the loop throws, before the PBX
                        // connection is disposed.
                        presenceManageFacade.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ForceLogoffUsers", "ForceLogoffUsers at PBX failed: " + ex.Message);
            }
        }
        private static void ForceLogoffUser(SFederatedPrincipal principal, IpPbxSrvRCW.SClPbx sclPBX, WCFCDSFacadeClient presenceManageFacade)
        {
            try
            {
                // Skips principals without a PBX user id (0) and those that did not come from an
                // external token.
                if (principal.GetIpPbxUserID() == 0 || !principal.IsExternalToken)
                {
                    return;
                }

                ClassTrace.TraceInfo("ForceLogoffUser", $"Name: {principal.GetIpPbxUserName()}, {principal.GetIpPbxUserID()}");
                // If the PBX logoff throws, the mobile device unregistration for that user is
                // skipped.
                sclPBX.ForceLogoffUser(principal.GetIpPbxUserID());
                presenceManageFacade.UnregisterAllMobileDevices(principal.GetIpPbxUserID());
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ForceLogoffUser", "{0} failed with {1}", principal.GetIpPbxUserName(), ex.Message);
            }
        }
    }
}
