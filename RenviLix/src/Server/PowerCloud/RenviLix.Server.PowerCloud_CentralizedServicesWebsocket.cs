/*
 * Keeps a WebSocket to the central service open for this tenant instance, authenticated by a
 * client certificate and a bearer token. It raises OnNotifyCallback for each JSON event it
 * receives and sends events back through SendEvent. ConnectAsync owns the connection loop: it
 * acquires a token, opens a socket, stores it in the shared webSocket field, and runs Receive
 * until the socket closes. It then decides whether to reconnect. SendEvent, Disconnect, CloseAsync
 * and the ping timer all act on whatever socket that field holds, so between connections none of
 * them can send. CloseAsync sets the closed flag that ends the reconnect loop; Disconnect does
 * not.
 */
using IpPbx.Cloud.RegistrationApi;
using IpPbx.Cloud.RegistrationApi.Model.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace RenviLix.Server.PowerCloud
{
    public class CentralizedServicesWebsocket
    {
        // Size of the buffer. 256 is recommended by MS. We have small messages so we should use 256 bytes.
        private const int SendChunkSize = 256;
        private const int ReceiveChunkSize = 256;

        // Logger Class
        private static readonly SWConfigDataSharedLib.Tracing.STraceInfo logger = new SWConfigDataSharedLib.Tracing.STraceInfo(TraceModules.CloudCommunications, typeof(CentralizedServicesWebsocket));

        private static readonly UTF8Encoding Encoder = new UTF8Encoding();

        /// <summary>
        /// Has the wss scheme, no path and no trailing slash; ConnectAsync appends the socket path
        /// and query to it.
        /// </summary>
        private readonly string baseUri;

        // Ping all connections each 29 minutes
        // To prevent issues due to intransparent proxies or load balancers.
        private readonly Timer pingTimer;

        /// <summary>
        /// Shared by ConnectAsync, Receive, SendEvent, Disconnect, CloseAsync and the ping handler,
        /// which runs on a thread-pool thread.
        /// </summary>
        private ClientWebSocket webSocket;
        private readonly X509Certificate2 clientCertificate;

        /// <summary>
        /// Set through the out parameter of AcquireToken on each connection attempt and read by
        /// TokenIsValid.
        /// </summary>
        private DateTime? tokenValidTo;
        /// <summary>
        /// Cleared at the start of ConnectAsync and set by CloseAsync; once it is set, the loop
        /// stops after its current socket ends instead of reconnecting.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Incremented by every ConnectAsync call, and a loop reconnects only while its own number
        /// is still the latest. For example, two calls numbered 1 and 2 leave the counter at 2, so
        /// loop 1 stops after its socket ends.
        /// </summary>
        private int connectionCount = 0;

        public CentralizedServicesWebsocket(string baseUri, X509Certificate2 clientCertificate)
        {
            var uriBuilder = new UriBuilder(baseUri);

            if (uriBuilder.Scheme != "wss" )
            {
                uriBuilder.Scheme = "wss";    
            }
            uriBuilder.Path = "";

            this.baseUri = uriBuilder.Uri.AbsoluteUri;
            if (this.baseUri.EndsWith("/"))
            {
                this.baseUri = this.baseUri.Substring(0, this.baseUri.Length - 1);
            }

            logger.Trace("BaseAddress", "Address: " + this.baseUri);

            // The timer starts before any connection exists; until ConnectAsync opens a socket,
            // each tick only logs and returns.
            this.pingTimer = new Timer {AutoReset = true, Enabled = true, Interval = TimeSpan.FromMinutes(29).TotalMilliseconds};

            this.pingTimer.Elapsed += this.PingTimer_Elapsed;

            this.pingTimer.Start();

            this.clientCertificate = clientCertificate;
        }

        public delegate void NotifyCallback(object source, CentralizedServicesEvent notification);

        public event NotifyCallback OnNotifyCallback;

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            // Reset so that a ConnectAsync call made after CloseAsync can loop again.
            this.closed = false;

            var connectionNumber = Interlocked.Increment(ref connectionCount);
            // The loop repeats only while not closed, not cancelled, at least one transcription is
            // pending and no newer ConnectAsync call has started. When these hold, a normal end of
            // Receive reconnects at once, while a refused or reset connection first waits 20
            // seconds.
            do
            {
                ClientWebSocket socket = null;
                try
                {
                    logger.Trace("ConnectAsync", $"WebSocket {connectionNumber} Connecting to {baseUri}...");

                    // A fresh token is acquired on every attempt, including reconnects, and is
                    // sent below as the bearer Authorization header.
                    var authenticationResult = PbxRegisterApi.AcquireToken(out this.tokenValidTo);

                    // Build Uri
                    var uri = new Uri(this.baseUri + "/cirrus/uctenantsocket" + "?TenantInstanceId=" + LicenseManager.InstanceId);

                    socket = new ClientWebSocket();
                    this.webSocket = socket;
                    socket.Options.SetBuffer(ReceiveChunkSize, SendChunkSize);
                    socket.Options.ClientCertificates.Add(this.clientCertificate);

                    socket.Options.SetRequestHeader("Authorization", $"bearer {authenticationResult.AccessToken}");

                    await socket.ConnectAsync(uri, cancellationToken);

                    logger.Trace("ConnectAsync", $"WebSocket {connectionNumber} Connected. Token is valid until UTC:{this.tokenValidTo}");

                    // Receive reads the field itself, so it runs only if the field still holds
                    // this socket; if the field was replaced meanwhile, this attempt goes straight
                    // to disposal.
                    if (this.webSocket == socket)
                    {
                        await Task.WhenAll(Receive( cancellationToken));
                    }

                    logger.Trace("ConnectAsync", "Cancelled");
                }
                catch (OperationCanceledException e)
                {
                    logger.Trace("ConnectAsync", "Task canceled: " + e.Message);
                }
                catch (Exception exception)
                {
                    var innerException = exception;

                    while (innerException.InnerException != null)
                    {
                        innerException = innerException.InnerException;
                    }

                    // Only a SocketException at the innermost level with ConnectionReset or
                    // ConnectionRefused leads to a retry; any other failure is logged and the
                    // break ends the loop.
                    if (innerException is SocketException socketException)
                    {
                        if (socketException.SocketErrorCode == SocketError.ConnectionReset || 
                            socketException.SocketErrorCode == SocketError.ConnectionRefused)
                        {
                            logger.TraceInfo("ConnectAsync", "WebSocket connection reset. Reconnecting in 20 seconds. " + exception.Message);
                            try
                            {
                                // If the token is cancelled during the wait, continue still jumps
                                // to the loop condition, which then sees the cancellation and
                                // ends.
                                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
                                continue;
                            }
                            catch (TaskCanceledException)
                            {
                                logger.Trace("ConnectAsync", "Delay Task canceled");
                                continue;
                            }
                        }
                    }

                    logger.TraceError("ConnectAsync", "Connect Async Failed: " + innerException.Message);
                    logger.TraceException(innerException);

                    break;
                }
                finally
                {
                    socket?.Dispose();
                    // Runs for every outcome, including the continue paths; the field is cleared
                    // only while it still holds this attempt's socket.
                    Interlocked.CompareExchange(ref this.webSocket, null, socket);
                    logger.Trace("ConnectAsync", $"WebSocket {connectionNumber} disposed, Closed: {true}");
                }
            } while (!this.closed && !cancellationToken.IsCancellationRequested && GetNumberOfPendingTranscriptions() > 0 &&  connectionNumber == connectionCount); // try to reconnect until websocket is not closed (no further reconnect)
        }

        /// <summary>
        /// Reconnecting depends on this count; a failed lookup returns 0, which ends the loop just
        /// as an empty count does.
        /// </summary>
        private int GetNumberOfPendingTranscriptions()
        {
            try
            {
                var dataAdapter = new VoiceMessageDataAdapter();
                return dataAdapter.GetNumberOfPendingTranscriptions();
            }
            catch (Exception e)
            {
                logger.TraceError("GetNumberOfPendingTranscriptions", "Failed " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Closes only an open socket and leaves closed unset, so the ConnectAsync loop may
        /// reconnect afterwards if its other conditions hold.
        /// </summary>
        public async Task Disconnect()
        {
            if (this.webSocket != null && this.webSocket.State == WebSocketState.Open)
            {
                await this.webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Done", CancellationToken.None);
            }
        }


        /// <summary>
        /// As an async void timer handler, it catches every exception so that none escapes onto the
        /// timer's thread.
        /// </summary>
        private async void PingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                logger.Trace("Ping", $"WebSocket Ping: {this.webSocket?.State}");

                if (this.webSocket == null || this.webSocket.State != WebSocketState.Open)
                {
                    return;
                }

                await this.webSocket.SendAsync(new ArraySegment<byte>(new byte[]{42}), WebSocketMessageType.Text, true , CancellationToken.None);
            }
            catch (Exception exception)
            {
                logger.Trace("Ping", "WebSocket Ping failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Decodes length bytes as UTF-8 and deserializes them into an event. Malformed JSON is
        /// logged and dropped, and a null result is dropped. Handlers run synchronously inside the
        /// receive loop, so the next frame is not read until they return.
        /// </summary>
        private void ReceivedMessage(byte[] buffer, int length)
        {
            var received = Encoder.GetString(buffer, 0, length);

            CentralizedServicesEvent notification = null;
            try
            {
                notification = JsonConvert.DeserializeObject<CentralizedServicesEvent>(received);
            }
            catch (Exception e)
            {
                logger.TraceError("ReceivedMessage", "Failure on deserialization of event " + e.Message);
            }

            if (notification == null)
            {
                return;
            }

            // Fire callback when valid notification is received.
            this.OnNotifyCallback?.Invoke(this, notification);
        }

        /// <summary>
        /// Uses the socket captured at entry, so a later change of the field does not redirect this
        /// loop; a Close frame is answered and ends the loop.
        /// </summary>
        private async Task Receive(CancellationToken token)
        {
            using (var messageBuffer = new MemoryStream())
            {
                var buffer = new byte[256];
                var socket = this.webSocket;

                while (socket?.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    logger.Trace("Receive", $"Websocket Receive: {result.MessageType}, {result.CloseStatus}, {result.EndOfMessage}");
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        // The field is cleared only while it still holds this socket, so a
                        // newer connection's socket stays in place.
                        Interlocked.CompareExchange(ref this.webSocket, null, socket);
                        break;
                    }

                    // Text and binary frames are handled alike and passed on for reassembly.
                    ReceiveMessage(messageBuffer, buffer, result);
                }
            }
        }

        /// <summary>
        /// A message that arrives in one final frame is decoded straight from the receive buffer;
        /// otherwise fragments collect in messageBuffer. For example, a 600-byte message arriving
        /// as 256, 256 and 88 bytes is written in three parts and decoded as 600 bytes, then the
        /// stream is emptied.
        /// </summary>
        private void ReceiveMessage(MemoryStream messageBuffer, byte[] buffer, WebSocketReceiveResult result)
        {
            if (result.EndOfMessage)
            {
                if (messageBuffer.Length == 0)
                {
                    this.ReceivedMessage(buffer, result.Count);
                }
                else
                {
                    messageBuffer.Write(buffer, 0, result.Count);
                    // GetBuffer returns the stream's backing array, which can be longer than the
                    // data, so the length limits decoding.
                    this.ReceivedMessage(messageBuffer.GetBuffer(), (int)messageBuffer.Length);
                    messageBuffer.SetLength(0);
                }
            }
            else
            {
                messageBuffer.Write(buffer, 0, result.Count);
            }
        }

        /// <summary>
        /// Returns true only after the serialized event was sent as one complete text frame;
        /// returns false when no socket is open or sending throws.
        /// </summary>
        public async Task<bool> SendEvent(CentralizedServicesEvent centralizedServicesEvent)
        {
            try
            {
                if (this.webSocket != null && this.webSocket.State == WebSocketState.Open)
                {
                    var serialized = JsonConvert.SerializeObject(centralizedServicesEvent);

                    await this.webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(serialized)), WebSocketMessageType.Text, true, CancellationToken.None);

                    logger.Trace("SendEvent", $"SendEvent: {centralizedServicesEvent.EventType}/{centralizedServicesEvent.ConversationId}");
                    return true;
                }
            }
            catch (Exception exception)
            {
                logger.TraceError("SendEvent", $"SendEvent {centralizedServicesEvent.EventType}/{centralizedServicesEvent.ConversationId} failed with {exception.Message}");
            }

            return false;
        }

        /// <summary>
        /// Setting closed stops the ConnectAsync loop from reconnecting, also when the socket can't
        /// be closed; if webSocket is null the call throws inside the try, is logged and returns false.
        /// </summary>
        public async Task<bool> CloseAsync()
        {
            try
            {
                this.closed = true;
                await this.webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                this.webSocket = null;
                return true;
            }
            catch (Exception exception)
            {
                logger.TraceInfo("Close", "SendEvent failed with " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// True only when a connection attempt stored an expiry later than the current UTC time;
        /// false before the first attempt.
        /// </summary>
        public bool TokenIsValid => this.tokenValidTo != null && this.tokenValidTo > DateTime.UtcNow;
    }
}
