/*
 * Resolves the tenant's federation settings and the OpenID Connect metadata behind them, keeping
 * every result in static fields shared by all callers. GetTenantFederationInfo loads the enabled
 * endpoint through EnsureEndpointConfiguration, fetches the authorization endpoint through the
 * static GetOpenIdConnectConfiguration, and stores the combined result. The metadata managers are
 * kept per metadata document address, so repeated lookups reuse a manager and the document it has
 * already fetched. Reset empties all three static caches, and the next call then reloads
 * everything from the data adapter and the metadata address.
 */
using System;
using System.Collections.Concurrent;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using RenviLix.Server.UserSync;

namespace RenviLix.Security.OpenIdConnect
{
    /// <summary>
    /// This class provides configuration for OpenIdConnect
    /// </summary>
    public class OpenIdConnectConfigurationProvider
    {
        /// <summary>
        /// Bound to one metadata document address; the library's ConfigurationManager keeps the
        /// fetched document and refetches it on its own refresh schedule.
        /// </summary>
        private readonly ConfigurationManager<OpenIdConnectConfiguration> _openIdConnectConfigurationManager;
        /// <summary>
        /// Stored only after a full build succeeds; the None result for a disabled or missing
        /// endpoint is never stored here.
        /// </summary>
        private static TenantFederationInfo _federationInfo = null;
        /// <summary>
        /// Null until loaded, and still null when the adapter finds no enabled endpoint, so the
        /// adapter is queried again on the next call.
        /// </summary>
        private static FederationEndpoint _federationEndpointConfiguration;
        /// <summary>
        /// Keyed by the metadata document string, giving one provider, and so one manager, per
        /// distinct address.
        /// </summary>
        private static ConcurrentDictionary<string, OpenIdConnectConfigurationProvider> _map = new ConcurrentDictionary<string, OpenIdConnectConfigurationProvider>();

        private OpenIdConnectConfigurationProvider(string metadocument)
        {
            _openIdConnectConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(metadocument,
                new OpenIdConnectConfigurationRetriever());
        }

        private OpenIdConnectConfiguration GetOpenIdConnectConfiguration()
        {
            try
            {
                //have to .Result here since this is not an async'ed method
                return _openIdConnectConfigurationManager.GetConfigurationAsync().Result;
            }
            catch (AggregateException ex)
            {
                // GetBaseException returns the innermost exception, so callers see the real
                // retrieval or parse failure instead of the AggregateException that .Result wraps
                // it in.
                throw ex.GetBaseException();
            }
        }

        /// <summary>
        /// Static version of the configuration retrieval method
        /// </summary>
        /// <returns>OpenIdConnectConfiguration</returns>
        public static OpenIdConnectConfiguration GetOpenIdConnectConfiguration(string metaDocument)
        {

            // On a miss a provider is created and stored, so later calls with the same address
            // reuse its manager.
            if (!_map.TryGetValue(metaDocument, out var provider))
            {
                provider = new OpenIdConnectConfigurationProvider(metaDocument);
                _map[metaDocument] = provider;
            }
            // Blocks until the metadata is available or the retrieval throws.
            return provider.GetOpenIdConnectConfiguration();
        }

        /// <summary>
        /// On a cached endpoint and right after a fresh load this returns
        /// Enabled &amp;&amp; AuthenticationEnabled, and false when no endpoint is found.
        /// </summary>
        private static bool EnsureEndpointConfiguration()
        {
            // A cached endpoint is reused even when it is disabled, so the result stays false
            // until Reset clears the field.
            if (_federationEndpointConfiguration != null)
            {
                return _federationEndpointConfiguration.Enabled && _federationEndpointConfiguration.AuthenticationEnabled;
            }
            // Null when the adapter finds no enabled endpoint; the field then stays null.
            _federationEndpointConfiguration = new FederationDataAdapter().GetEnabledFederationEndpoint();
            return (_federationEndpointConfiguration != null) && _federationEndpointConfiguration.Enabled && _federationEndpointConfiguration.AuthenticationEnabled;
        }

        /// <summary>
        /// obtains federation info from config
        /// </summary>
        /// <returns></returns>
        public static TenantFederationInfo GetTenantFederationInfo()
        {
            if (_federationInfo == null)
            {
                // This can load the endpoint as a side effect even when it returns false.
                if (!EnsureEndpointConfiguration())
                {
                    // A new object on every call in this state; it is not cached, so each call
                    // repeats the endpoint check.
                    return new TenantFederationInfo
                    {
                        FederationEndpointType = FederationEndpointType.None,
                        AuthenticationProviderDisplayName = string.Empty
                    };
                }

                // The metadata fetch inside this initializer can throw, in which case
                // _federationInfo stays null and the next call tries again.
                _federationInfo = new TenantFederationInfo
                {
                    ApplicationId = _federationEndpointConfiguration.ApplicationId,
                    AuthorizationEndPoint = GetOpenIdConnectConfiguration(_federationEndpointConfiguration.MetadataDocument).AuthorizationEndpoint,
                    FederationEndpointType = _federationEndpointConfiguration.EndpointType,
                    DomainId = _federationEndpointConfiguration.DomainId,
                    AuthenticationProviderDisplayName = _federationEndpointConfiguration.DisplayName,
                    TokenType = _federationEndpointConfiguration.EndpointType == FederationEndpointType.Cognitive ? AuthorizationTokenType.JsonWebToken : AuthorizationTokenType.IdToken
                };

                // An AzureAd endpoint is reported as None while
                // FederatedIdentityImporter.FederatedAuthenticationEnabled is false; because the
                // object is already cached, it keeps None until Reset even if that flag changes
                // later.
                if (_federationInfo.FederationEndpointType == FederationEndpointType.AzureAd && !FederatedIdentityImporter.FederatedAuthenticationEnabled)
                {
                    _federationInfo.FederationEndpointType = FederationEndpointType.None;
                }
            }

            return _federationInfo;
        }
        /// <summary>
        /// Reset Static fields
        /// </summary>
        public static void Reset()
        {
            // Clearing the map drops the managers and their fetched documents, so the next lookup
            // downloads the metadata again.
            _federationInfo = null;
            _federationEndpointConfiguration = null;
            _map.Clear();
        }
    }
}
