/*
 * Intercepts reads of server-wide configuration values and answers the remote connector,
 * authentication and certificate settings from the remote connector configuration model.
 * RedirectReadToModel first asks IsRemoteConnectorConfig whether the section and subsection belong
 * to that model. If they do, ReadRemoteConnectorConfig loads the whole configuration and maps the
 * key to one of its properties. A false return tells the caller to read the value from its usual
 * store instead.
 */
using System;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using RenviLix.Security;
using IpPbx.Configuration.Controller.Exceptions;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    public static class GlobalConfigItemRedirect
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.Web, typeof(GlobalConfigItemRedirect));
        /// <summary>
        /// Key and subsection names matched against caller input; the subsection names also gate
        /// IsRemoteConnectorConfig.
        /// </summary>
        private static readonly string _enabled = "EnableRemoteAccess";
        private static readonly string _authentication = "Authentication";
        private static readonly string _remoteconnector = "RemoteConnector";
        private static readonly string _certificates = "Certificates";
        private static readonly string _mode = "Mode";
        private static readonly string _serverThumbprint = "ServerThumbprint";
        private static readonly string _rootThumbprint = "RootThumbprint";
        private static readonly string _clientThumbprint = "ClientThumbprint";
        private static readonly string _endPoint = "Endpoint";
        private static readonly string _port = "Port";
        private static readonly string _fallbackendPoint = "FallbackEndpoint";
        private static readonly string _fallbackport = "Fallbackport";


        /// <summary>
        /// Returns true with result set whenever the subsection belongs to the model, even when the
        /// key is unknown and result is null, so true means handled rather than found; otherwise
        /// returns false with result null.
        /// </summary>
        public static bool RedirectReadToModel(SPrincipal principal, string section, string subsection, string key, out object result)
        {
            if (IsRemoteConnectorConfig(section,subsection))
            {
                result = ReadRemoteConnectorConfig(principal, subsection, key);
                return true;
            }

            result = null;
            return false;
        }

        public static bool IsRemoteConnectorConfig(string section, string subsection)
        {
            // Section matches "server" in any case, e.g. "Server" or "SERVER".
            if (!string.Equals(section, "server", StringComparison.OrdinalIgnoreCase))
                return false;

            // Subsection comparison here is ordinal and case-sensitive, so "Authentication" passes
            // but "authentication" does not, although the key lookup afterwards ignores case.
            if (string.Equals(subsection, _authentication) || string.Equals(subsection, _remoteconnector) || string.Equals(subsection, _certificates))
                return true;

            return false;
        }

        private static object ReadRemoteConnectorConfig(SPrincipal principal, string subsection, string name)
        {
            // principal must not be null: it is dereferenced for the trace before any lookup.
            ClassTrace.Trace("ReadRemoteConnectorConfig", $"{principal.GetIpPbxUserName()} is reading subsection: {subsection}, key: {name}");
            // Each call builds a new adapter and loads the full configuration, even to return one
            // key.
            var config = new RemoteConnectorDataAdapter().GetRemoteConnectorConfig();
            // Enabled is reported as an integer flag: 1 when it equals true, 0 otherwise.
            if (string.Equals(subsection, _remoteconnector, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _enabled, StringComparison.OrdinalIgnoreCase))
                return config.Enabled == true ? 1 : 0;

            if (string.Equals(subsection, _certificates, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _mode, StringComparison.OrdinalIgnoreCase))
                return config.CertificateMode.ToString();

            if (string.Equals(subsection, _certificates, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _rootThumbprint, StringComparison.OrdinalIgnoreCase))
                return config.RootCertificateThumbprint;
            
            if (string.Equals(subsection, _certificates, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _serverThumbprint, StringComparison.OrdinalIgnoreCase))
                return config.ServerCertificateThumbprint;
            
            if (string.Equals(subsection, _certificates, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _clientThumbprint, StringComparison.OrdinalIgnoreCase))
                return config.ClientCertificateThumbprint;


            // Endpoint reads use null-conditional access, so a missing endpoint yields null
            // instead of throwing; the connector and authentication subsections share the port and
            // host key names and are told apart only by subsection.
            if (string.Equals(subsection, _remoteconnector, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _port, StringComparison.OrdinalIgnoreCase))
                return config.ConnectorEndpoint?.Port;

            if (string.Equals(subsection, _remoteconnector, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _endPoint, StringComparison.OrdinalIgnoreCase))
                return config.ConnectorEndpoint?.Host;


            if (string.Equals(subsection, _authentication, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _port, StringComparison.OrdinalIgnoreCase))
                return config.AuthenticationEndpoint?.Port;

            if (string.Equals(subsection, _authentication, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _endPoint, StringComparison.OrdinalIgnoreCase))
                return config.AuthenticationEndpoint?.Host;

            // Fallback keys are matched ignoring case, so "FallbackPort" also finds the
            // "Fallbackport" entry.
            if (string.Equals(subsection, _remoteconnector, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _fallbackport, StringComparison.OrdinalIgnoreCase))
                return config.ConnectorFallbackEndpoint?.Port;

            if (string.Equals(subsection, _remoteconnector, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _fallbackendPoint, StringComparison.OrdinalIgnoreCase))
                return config.ConnectorFallbackEndpoint?.Host;

            if (string.Equals(subsection, _authentication, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _fallbackport, StringComparison.OrdinalIgnoreCase))
                return config.AuthenticationFallbackEndpoint?.Port;

            if (string.Equals(subsection, _authentication, StringComparison.OrdinalIgnoreCase) && string.Equals(name, _fallbackendPoint, StringComparison.OrdinalIgnoreCase))
                return config.AuthenticationFallbackEndpoint?.Host;

            // Unknown key in a recognised subsection: null, which RedirectReadToModel still
            // reports as handled.
            return null;

        }
    }
}
