// Transport adapter of the push notifications: it does the host's part that Mono's WCF lacks.
// Mono's WCF has no WebSocket transport (NetHttpBinding throws, WebSocketMessageProperty and
// ByteStreamMessage do not exist), so where WCF WebSockets are missing this serves the push endpoint
// (PushNotificationSubscription, with the same subscription protocol) over WebSocketSharp: the client
// connects to ws://127.0.0.1:{PushNotificationWebSocketPort}/ippbx/client/v1.0/pushnotification
// ?accessToken=...&data=TypeA|TypeB, sends one text frame first and receives the {Type, Event, Data}
// frames. Where WCF WebSockets exist, the host's WCF endpoint serves PushNotificationSubscription and
// this adapter stays off.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using SWConfigDataSharedLib.Tracing;
using WebSocketSharp;
using WebSocketSharp.Server;
using SharpWebSocketState = WebSocketSharp.WebSocketState;
using WebSocket = System.Net.WebSockets.WebSocket;
using WebSocketState = System.Net.WebSockets.WebSocketState;

namespace RenviLix.WebSockets
{
    public static class PushNotificationWebSocketHost
    {
        internal const string Path = "/ippbx/client/v1.0/pushnotification";

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebSockets, typeof(PushNotificationWebSocketHost));

        private static WebSocketServer server;

        /// <summary>
        /// True where WCF has its WebSocket transport (the .NET Framework); Mono's WCF lacks its message property.
        /// </summary>
        public static bool WcfWebSocketsAvailable { get; } =
            Type.GetType("System.ServiceModel.Channels.WebSocketMessageProperty, System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089") != null;

        /// <summary>Opens the socket where WCF cannot (see above); a second start keeps the running server.</summary>
        internal static void Start(int port)
        {
            if (WcfWebSocketsAvailable || server != null)
            {
                return;
            }

            var socketServer = new WebSocketServer(IPAddress.Loopback, port, false);
            socketServer.AddWebSocketService<PushSocket>(Path);
            socketServer.Start();
            server = socketServer;
            ClassTrace.Trace("Start", "Push notifications on ws://127.0.0.1:{0}{1}", port, Path);
        }

        internal static void Stop()
        {
            var socketServer = server;
            server = null;
            socketServer?.Stop();
        }

        /// <summary>One client socket: its frames go to its subscription, as the WCF endpoint hands them on.</summary>
        private class PushSocket : WebSocketBehavior
        {
            private PushNotificationSubscription subscription;
            private SocketContext socketContext;

            protected override void OnOpen()
            {
                socketContext = new SocketContext(Context);
                subscription = new PushNotificationSubscription();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                subscription.Receive(socketContext, e.IsBinary ? WebSocketMessageType.Binary : WebSocketMessageType.Text);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                // As the WCF channel's Closed event: the subscription goes.
                socketContext.Socket.OnClosed(e.Code, e.Reason);
                PushNotificationEndpoint.DeleteSubscription(subscription);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                ClassTrace.TraceWarning("OnError", "{0}", e.Message);
            }
        }

        /// <summary>The upgrade request of a socket, as System.Net.WebSockets describes it.</summary>
        private class SocketContext : System.Net.WebSockets.WebSocketContext
        {
            private readonly WebSocketSharp.Net.WebSockets.WebSocketContext context;

            internal SocketContext(WebSocketSharp.Net.WebSockets.WebSocketContext context)
            {
                this.context = context;
                Socket = new SocketAdapter(context.WebSocket);
            }

            internal SocketAdapter Socket { get; }

            public override CookieCollection CookieCollection
            {
                get
                {
                    var cookies = new CookieCollection();
                    foreach (WebSocketSharp.Net.Cookie cookie in context.CookieCollection)
                    {
                        cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain));
                    }
                    return cookies;
                }
            }

            public override NameValueCollection Headers => context.Headers;
            public override bool IsAuthenticated => context.IsAuthenticated;
            public override bool IsLocal => context.IsLocal;
            public override bool IsSecureConnection => context.IsSecureConnection;
            public override string Origin => context.Origin;
            public override Uri RequestUri => context.RequestUri;
            public override string SecWebSocketKey => context.SecWebSocketKey;
            public override IEnumerable<string> SecWebSocketProtocols => context.SecWebSocketProtocols;
            public override string SecWebSocketVersion => context.SecWebSocketVersion;
            public override IPrincipal User => context.User;
            public override WebSocket WebSocket => Socket;
        }

        /// <summary>
        /// The socket as System.Net.WebSockets describes it, for the subscription's sends and closes; the
        /// frames of the client arrive through PushSocket.OnMessage.
        /// </summary>
        private class SocketAdapter : WebSocket
        {
            private readonly WebSocketSharp.WebSocket socket;
            private WebSocketCloseStatus? closeStatus;
            private string closeStatusDescription;

            internal SocketAdapter(WebSocketSharp.WebSocket socket)
            {
                this.socket = socket;
            }

            internal void OnClosed(ushort code, string reason)
            {
                closeStatus = (WebSocketCloseStatus)code;
                closeStatusDescription = reason;
            }

            public override WebSocketCloseStatus? CloseStatus => closeStatus;
            public override string CloseStatusDescription => closeStatusDescription;
            public override string SubProtocol => socket.Protocol;

            public override WebSocketState State
            {
                get
                {
                    switch (socket.ReadyState)
                    {
                        case SharpWebSocketState.Connecting:
                            return WebSocketState.Connecting;
                        case SharpWebSocketState.Open:
                            return WebSocketState.Open;
                        case SharpWebSocketState.Closing:
                            return WebSocketState.CloseSent;
                        default:
                            return WebSocketState.Closed;
                    }
                }
            }

            public override void Abort()
            {
                socket.Close(CloseStatusCode.Away);
            }

            /// <summary>A close reason has at most 123 bytes (WebSocketSharp refuses a longer one and leaves the socket open): it is cut to fit.</summary>
            public override Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken cancellationToken)
            {
                while (System.Text.Encoding.UTF8.GetByteCount(description ?? "") > 123)
                    description = description.Substring(0, description.Length - 1);
                socket.CloseAsync((ushort)status, description);
                return Task.FromResult(true);
            }

            public override Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken cancellationToken)
            {
                return CloseAsync(status, description, cancellationToken);
            }

            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
            {
                throw new NotSupportedException("The frames of the client arrive through the socket's message event");
            }

            public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            {
                byte[] data = new byte[buffer.Count];
                Array.Copy(buffer.Array, buffer.Offset, data, 0, buffer.Count);
                if (messageType == WebSocketMessageType.Text)
                {
                    socket.Send(System.Text.Encoding.UTF8.GetString(data));
                }
                else
                {
                    socket.Send(data);
                }
                return Task.FromResult(true);
            }

            public override void Dispose()
            {
            }
        }
    }
}
