/*
 * Keeps a push-notification web socket to the CDS open until the stopping token is cancelled. Each
 * round gets a token from ICdsRestApiAccess, connects, sends "subscribe", then reads whole
 * messages, deserializes each into CdsRestApiNotificationEvent and raises OnNotifyCallback for
 * those with a Type. When a round ends, by close or by error, the loop waits and starts over.
 */
namespace Velvodex.Core.PresenceSync.Cds
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Microsoft.Extensions.Logging;

    using Newtonsoft.Json;

    using Velvodex.Core.CdsRestClient;
    using Velvodex.Core.PresenceSync.Contracts.Model;

    public delegate void CdsNotifyCallback(CdsWebSockets sender, CdsRestApiNotificationEvent notify);

    /// <summary>
    /// The push-notification socket of the CDS. The CDS takes the token from the accessToken query
    /// parameter and the wanted types from data, and subscribes on the first message it receives.
    /// A dropped connection is opened again after ReconnectSeconds, with a fresh token.
    /// </summary>
    public class CdsWebSockets
    {
        private const int ReconnectSeconds = 10;

        private const string SubscribedTypes = "ServiceSetting[]|PresenceSyncServiceConfiguration|UserPresence|ServerStatus";

        private readonly ILogger logger;

        private readonly Uri uri;

        private readonly ICdsRestApiAccess cdsRestApiAccess;

        public CdsWebSockets(ILogger logger, Uri uri, ICdsRestApiAccess cdsRestApiAccess)
        {
            this.logger = logger;
            this.uri = uri;
            this.cdsRestApiAccess = cdsRestApiAccess;
        }

        /// <summary>
        /// Raised synchronously inside the receive loop, so the next message is not read until
        /// every handler returns; it is raised only for events whose Type is set.
        /// </summary>
        public event CdsNotifyCallback OnNotifyCallback;

        public async Task ConnectAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var token = await this.cdsRestApiAccess.RetrieveTokenAsync().ConfigureAwait(false);
                    using (var socket = new ClientWebSocket())
                    {
                        // Both the token and the pipe-separated type list go through
                        // EscapeDataString so the "|" separators and any reserved token characters
                        // reach the server intact.
                        await socket.ConnectAsync(new Uri($"{this.uri}?accessToken={Uri.EscapeDataString(token.AccessToken)}&data={Uri.EscapeDataString(SubscribedTypes)}"), stoppingToken).ConfigureAwait(false);
                        this.logger.LogInformation("CDS websocket connected: " + this.uri);
                        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("subscribe")), WebSocketMessageType.Text, true, stoppingToken).ConfigureAwait(false);
                        await this.ReceiveAsync(socket, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during token retrieval, connect or receive ends the loop at
                    // once, without logging or resetting the token.
                    break;
                }
                catch (Exception e)
                {
                    this.logger.LogWarning($"CDS websocket failed: {e.Message}");
                    // Only a failed round resets the token; after a normal close the loop waits
                    // and retrieves a token again without resetting it.
                    this.cdsRestApiAccess.ResetToken();
                }

                try
                {
                    // The wait follows every round, even a clean close, and takes the stopping
                    // token so a stop during the wait ends the loop immediately.
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectSeconds), stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken stoppingToken)
        {
            // Messages larger than this 8 KB buffer arrive in several reads and are assembled in
            // the MemoryStream.
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open)
            {
                using (var message = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stoppingToken).ConfigureAwait(false);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        this.logger.LogInformation($"CDS websocket closed: {result.CloseStatusDescription}");
                        return;
                    }

                    // Malformed JSON throws out of ReceiveAsync and is handled in ConnectAsync
                    // like any other failure: logged, token reset, reconnect after the delay.
                    var notify = JsonConvert.DeserializeObject<CdsRestApiNotificationEvent>(Encoding.UTF8.GetString(message.ToArray()));
                    if (notify?.Type != null)
                    {
                        this.OnNotifyCallback?.Invoke(this, notify);
                    }
                }
            }
        }
    }
}
