using System;
using Microsoft.Extensions.Configuration;

namespace Velvodex.Core.CdsRestClient
{
    /// <summary>
    /// Builds the addresses of the CDS client REST API and of its push-notification socket from
    /// the settings file: scheme (https unless set), port (9201 unless set), socket port (the REST
    /// port unless set) and socket path.
    /// </summary>
    public class CdsRestApiConfiguration
    {
        private const string KeyCdsRestApiScheme = "CdsRestApiScheme";
        private const string KeyCdsRestApiPort = "CdsRestApiPort";
        private const string KeyCdsWebSocketPort = "CdsWebSocketPort";
        private const string KeyCdsWebSocketPath = "CdsWebSocketPath";
        private const string ClientApiPath = "ippbx/client/v1.0/";

        private readonly string scheme;
        private readonly int port;
        private readonly int webSocketPort;
        private readonly string webSocketPath;

        public CdsRestApiConfiguration(IConfiguration configuration)
        {
            scheme = configuration.GetValue(KeyCdsRestApiScheme, "https");
            port = configuration.GetValue(KeyCdsRestApiPort, 9201);
            webSocketPort = configuration.GetValue(KeyCdsWebSocketPort, port);
            webSocketPath = configuration.GetValue(KeyCdsWebSocketPath, ClientApiPath + "pushnotification");
        }

        public string GetBaseUri(string server) => $"{scheme}://{server}:{port}/{ClientApiPath}";

        public Uri GetUriWebSocket(string server) =>
            new Uri($"{(scheme == "https" ? "wss" : "ws")}://{server}:{webSocketPort}/{webSocketPath.TrimStart('/')}");
    }
}
