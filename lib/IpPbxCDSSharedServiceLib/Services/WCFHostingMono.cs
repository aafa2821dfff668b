// Adapters of WCFHosting that do the host's part Mono's WCF lacks (used only under Mono):
// - TcpPortSharing: the Windows Net.Tcp Port Sharing service. Mono's net.tcp listener takes a port for one
//   service, so each service listens on a private loopback port and the shared port hands each connection on
//   by the via address of its framing preamble. Mono's listener at times takes a connection and never opens its
//   channel, and a client's Open waits for the answer without end: the whole preamble is handed on, and where the
//   service doesn't acknowledge it within a few seconds, it goes to a new connection.
// - MonoNetTcpDispatch: Mono's formatters fill their serializer cache without a lock, and concurrent first
//   calls of an operation corrupt it: each operation's serializers are made once, in order, after Open().
//   Its per-session instance contexts are kept in a dictionary without a lock, and sessions opened at the
//   same time corrupt it: they are kept in a concurrent one.
// - MonoCredentialsAdapter: Mono's WCF calls no authentication plug-in (no ServiceAuthenticationManager,
//   validators never called, no security context). The adapter reads the caller's credentials (bearer
//   token, Basic, the access token header), calls the validators set on WCFHosting and sets the security
//   context the services read. On the desk phones' endpoints it runs WCFHosting.DeviceAuthentication (their
//   managers' part) where WCF would run their manager, after the operation is selected and before the body is
//   read, with the request's template match (Mono's formatter sets it as it reads the body) and the client
//   certificate of the request: Mono's WCF hands on none, its HttpListener keeps only the TLS connection's.
// - RestErrorHandler: a request body Mono's WebHttp cannot map, or a fault it writes without SOAP
//   version, ends the process; the content type mapper and this error handler answer such requests instead.
//   Its message encoder fails on a POST without content type or body (a device's logon) while the request is
//   received, which also ends the process: BodyEncoding reads such a request as an empty raw body.
//   Mono's formatter fails on an empty body where WCF reads no value, and its channel and dispatcher drop a
//   request whose body is no well-formed JSON (an XmlException) without an answer: BodyEncoding and
//   RequestFormatter read an empty body as no value and answer a body they cannot read with 400. Mono's
//   WebHttp answers an address that no template matches with 404 (EndpointNotFoundException), as WCF does;
//   the error handler keeps that status.
//   (The error handler also answers the faults with an HTTP status on every runtime.)
// - MonoPatchRequests: Mono's WCF takes only POST, PUT, GET, DELETE and OPTIONS requests and leaves any other
//   one unanswered; a PATCH is handed to it as a PUT that carries its method, which the operation selection reads.
// - MonoUriTemplates: Mono's WebHttp selects the first template that matches in contract order, where WCF prefers
//   literal path segments to variables; and it matches a template that begins with '?' only when the address ends
//   with a slash. Its templates are ordered as WCF prefers them, and the address is read with the slash.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.WCFUtils;

namespace IpPbxCDSSharedServiceLib.Services
{
    /// <summary>Shares a TCP port between the net.tcp services of this process (see the top of this file).</summary>
    internal static class TcpPortSharing
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WcfCommunication, typeof(TcpPortSharing));
        private static readonly Dictionary<int, PortListener> ms_Listeners = new Dictionary<int, PortListener>();

        /// <summary>Routes the address's path on its port to a new private port; returns the address the service listens on.</summary>
        internal static Uri Register(Uri address)
        {
            lock (ms_Listeners)
            {
                if (!ms_Listeners.TryGetValue(address.Port, out PortListener listener))
                {
                    IPAddress ip = address.IsLoopback ? IPAddress.Loopback : IPAddress.TryParse(address.Host, out IPAddress parsed) ? parsed : IPAddress.Any;
                    listener = new PortListener(new TcpListener(ip, address.Port));
                    listener.Socket.Start();
                    ms_Listeners.Add(address.Port, listener);
                    Task.Run(() => listener.Accept());
                }
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int iPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                listener.Routes[address.AbsolutePath] = iPort;
                return new Uri(string.Format("net.tcp://127.0.0.1:{0}{1}", iPort, address.AbsolutePath));
            }
        }

        internal static void Unregister(Uri address)
        {
            lock (ms_Listeners)
            {
                if (ms_Listeners.TryGetValue(address.Port, out PortListener listener) && listener.Routes.Remove(address.AbsolutePath) && listener.Routes.Count == 0)
                {
                    ms_Listeners.Remove(address.Port);
                    listener.Socket.Stop();
                }
            }
        }

        private class PortListener
        {
            internal readonly TcpListener Socket;
            internal readonly Dictionary<string, int> Routes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            internal PortListener(TcpListener socket)
            {
                Socket = socket;
            }

            internal async Task Accept()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await Socket.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    Task forward = Forward(client);
                }
            }

            private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);

            /// <summary>Reads the preamble (version, mode, via, encoding, end), hands it to the service of that path until the service acknowledges it, then relays both ways.</summary>
            private async Task Forward(TcpClient client)
            {
                TcpClient service = null;
                try
                {
                    NetworkStream stream = client.GetStream();
                    MemoryStream preamble = new MemoryStream();
                    byte[] head = await Read(stream, preamble, 6).ConfigureAwait(false);
                    if (head[0] != 0 || head[3] != 1 || head[5] != 2)
                    {
                        throw new InvalidDataException("not a net.tcp preamble");
                    }
                    Uri via = new Uri(Encoding.UTF8.GetString(await Read(stream, preamble, await ReadSize(stream, preamble).ConfigureAwait(false)).ConfigureAwait(false)));
                    for (byte bRecord = 0; bRecord != 0x0C;) // up to the preamble end
                    {
                        bRecord = (await Read(stream, preamble, 1).ConfigureAwait(false))[0];
                        if (bRecord == 0x03) // known encoding
                        {
                            await Read(stream, preamble, 1).ConfigureAwait(false);
                        }
                        else if (bRecord == 0x04) // extensible encoding
                        {
                            await Read(stream, preamble, await ReadSize(stream, preamble).ConfigureAwait(false)).ConfigureAwait(false);
                        }
                        else if (bRecord != 0x0C)
                        {
                            throw new InvalidDataException("not a net.tcp preamble");
                        }
                    }
                    int iPort;
                    lock (ms_Listeners)
                    {
                        if (!Routes.TryGetValue(via.AbsolutePath, out iPort))
                        {
                            throw new EndpointNotFoundException(via.ToString());
                        }
                    }
                    NetworkStream serviceStream = null;
                    byte[] ack = new byte[1];
                    for (int iAttempt = 1; serviceStream == null; iAttempt++)
                    {
                        service?.Close();
                        service = new TcpClient();
                        await service.ConnectAsync(IPAddress.Loopback, iPort).ConfigureAwait(false);
                        preamble.WriteTo(service.GetStream());
                        Task<int> read = service.GetStream().ReadAsync(ack, 0, 1);
                        if (await Task.WhenAny(read, Task.Delay(AckTimeout)).ConfigureAwait(false) == read)
                        {
                            if (await read.ConfigureAwait(false) == 0)
                            {
                                throw new EndOfStreamException();
                            }
                            serviceStream = service.GetStream();
                        }
                        else if (iAttempt == 3)
                        {
                            throw new TimeoutException(via + " did not acknowledge the preamble");
                        }
                    }
                    await stream.WriteAsync(ack, 0, 1).ConfigureAwait(false);
                    await Task.WhenAny(stream.CopyToAsync(serviceStream), serviceStream.CopyToAsync(stream)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceWarning("Forward", "net.tcp connection on port {0} dropped: {1}", ((IPEndPoint)Socket.LocalEndpoint).Port, ex.Message);
                }
                finally
                {
                    service?.Close();
                    client.Close();
                }
            }

            private static async Task<int> ReadSize(Stream stream, MemoryStream copy)
            {
                int iSize = 0;
                for (int iShift = 0; ; iShift += 7)
                {
                    byte b = (await Read(stream, copy, 1).ConfigureAwait(false))[0];
                    iSize |= (b & 0x7f) << iShift;
                    if ((b & 0x80) == 0)
                    {
                        return iSize;
                    }
                }
            }

            private static async Task<byte[]> Read(Stream stream, MemoryStream copy, int iCount)
            {
                byte[] buffer = new byte[iCount];
                for (int iRead = 0; iRead < iCount;)
                {
                    int n = await stream.ReadAsync(buffer, iRead, iCount - iRead).ConfigureAwait(false);
                    if (n == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    iRead += n;
                }
                copy.Write(buffer, 0, iCount);
                return buffer;
            }
        }
    }

    /// <summary>Prepares the dispatch of an opened net.tcp host for concurrent calls (see the top of this file).</summary>
    internal static class MonoNetTcpDispatch
    {
        internal static void Prepare(ServiceHostBase host)
        {
            foreach (ChannelDispatcher channel in host.ChannelDispatchers.OfType<ChannelDispatcher>())
            {
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                {
                    ServiceEndpoint description = host.Description.Endpoints.FirstOrDefault(e => e.Contract.Name == endpoint.ContractName && e.Contract.Namespace == endpoint.ContractNamespace);
                    if (description == null)
                    {
                        continue;
                    }
                    if (endpoint.DispatchRuntime.InstanceContextProvider?.GetType().Name == "SessionInstanceContextProvider")
                    {
                        endpoint.DispatchRuntime.InstanceContextProvider = new SessionInstanceContexts();
                    }
                    MessageVersion version = description.Binding.MessageVersion;
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                    {
                        OperationDescription od = description.Contract.Operations.Find(operation.Name);
                        if (od == null || operation.Formatter == null)
                        {
                            continue;
                        }
                        try
                        {
                            (operation.Formatter as IClientMessageFormatter)?.SerializeRequest(version, Defaults(od.Messages[0].Body.Parts));
                        }
                        catch (Exception)
                        {
                            // The serializers are made before the values are written.
                        }
                        if (!od.IsOneWay && od.Messages.Count > 1)
                        {
                            try
                            {
                                MessagePartDescription ret = od.Messages[1].Body.ReturnValue;
                                operation.Formatter.SerializeReply(version, Defaults(od.Messages[1].Body.Parts), ret == null ? null : Default(ret.Type));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
        }

        private static object[] Defaults(MessagePartDescriptionCollection parts) => parts.Select(p => Default(p.Type)).ToArray();

        private static object Default(Type type) => type != null && type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;

        /// <summary>One instance context per session, as Mono's provider keeps them.</summary>
        private class SessionInstanceContexts : IInstanceContextProvider
        {
            private readonly ConcurrentDictionary<string, InstanceContext> m_Sessions = new ConcurrentDictionary<string, InstanceContext>();

            public InstanceContext GetExistingInstanceContext(Message message, IContextChannel channel) =>
                m_Sessions.TryGetValue(channel.SessionId ?? "", out InstanceContext context) ? context : null;

            public void InitializeInstanceContext(InstanceContext instanceContext, Message message, IContextChannel channel)
            {
                string key = channel.SessionId ?? "";
                m_Sessions[key] = instanceContext;
                channel.Closed += (sender, e) => m_Sessions.TryRemove(key, out _);
            }

            public bool IsIdle(InstanceContext instanceContext) => false;

            public void NotifyIdle(InstanceContextIdleCallback callback, InstanceContext instanceContext)
            {
            }
        }
    }

    /// <summary>Authenticates the callers of one endpoint with WCFHosting's validators (see the top of this file).</summary>
    internal class MonoCredentialsAdapter : IEndpointBehavior, IDispatchMessageInspector
    {
        private static readonly FieldInfo ms_PrimaryIdentity = typeof(ServiceSecurityContext).GetField("primary_identity", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly WCFHosting.AuthentificationType m_Type;
        private readonly bool m_bRest;

        static MonoCredentialsAdapter()
        {
            // Mono's ServiceSecurityContext.Current is a static that nothing sets: it answers anonymous, not null.
            typeof(ServiceSecurityContext).GetField("current", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, SecurityContext(null));
        }

        internal MonoCredentialsAdapter(WCFHosting.AuthentificationType type, bool bRest)
        {
            m_Type = type;
            m_bRest = bRest;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            if (m_Type < WCFHosting.AuthentificationType.LorveniaAddressWithPin)
            {
                dispatcher.DispatchRuntime.MessageInspectors.Add(this);
                return;
            }
            foreach (DispatchOperation operation in dispatcher.DispatchRuntime.Operations)
            {
                OperationDescription od = endpoint.Contract.Operations.Find(operation.Name);
                string template = od?.Behaviors.Find<WebGetAttribute>()?.UriTemplate ?? od?.Behaviors.Find<WebInvokeAttribute>()?.UriTemplate;
                operation.Formatter = new DeviceAuthenticationFormatter(operation.Formatter, m_Type, template == null ? null : new UriTemplate(template), endpoint.Address.Uri);
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            string authorization = request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object http)
                ? ((HttpRequestMessageProperty)http).Headers[HttpRequestHeader.Authorization] : null;
            IIdentity identity;
            try
            {
                identity = Authenticate(authorization, m_bRest ? null : SCustomHeader.ReadHeader(request)?.AccessToken);
            }
            catch (Exception ex) when (m_bRest)
            {
                throw new AuthenticationException(ex.Message, ex);
            }
            MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
            if (properties.Security == null)
            {
                properties.Security = new SecurityMessageProperty();
            }
            properties.Security.ServiceSecurityContext = SecurityContext(identity);
            return null;
        }

        /// <summary>
        /// The security context of the identity, or an anonymous one. Mono's PrimaryIdentity does not read the
        /// policies (its anonymous context has none at all), so the field behind it is set too.
        /// </summary>
        private static ServiceSecurityContext SecurityContext(IIdentity identity)
        {
            ServiceSecurityContext context = new ServiceSecurityContext(
                (identity == null ? new List<IAuthorizationPolicy>() : new List<IAuthorizationPolicy> { new IdentityPolicy(identity) }).AsReadOnly());
            ms_PrimaryIdentity?.SetValue(context, identity ?? new GenericIdentity(""));
            return context;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        /// <summary>The identity of the caller, or null for an anonymous one.</summary>
        private IIdentity Authenticate(string authorization, string accessToken)
        {
            switch (m_Type)
            {
                case WCFHosting.AuthentificationType.Default when m_bRest:
                    if (WCFHosting.JasonWebTokenValidator == null)
                    {
                        return null;
                    }
                    if (string.IsNullOrWhiteSpace(authorization))
                    {
                        throw new InvalidMessageContractException("No message authorization");
                    }
                    string token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7) : authorization;
                    return ValidateToken(token.Trim());
                case WCFHosting.AuthentificationType.Default:
                    if (!string.IsNullOrEmpty(accessToken) && WCFHosting.JasonWebTokenValidator != null)
                    {
                        return ValidateToken(accessToken);
                    }
                    if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && WCFHosting.UserNameValidator != null)
                    {
                        string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
                        WCFHosting.UserNameValidator.Validate(credentials[0], credentials.Length > 1 ? credentials[1] : "");
                        return new GenericIdentity(credentials[0], "Basic");
                    }
                    return null;
                case WCFHosting.AuthentificationType.NamedPipes:
                    if (WCFHosting.JasonWebTokenValidator == null)
                    {
                        return null;
                    }
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        throw new InvalidMessageContractException("Missing access token");
                    }
                    return ValidateToken(accessToken);
                default:
                    return null;
            }
        }

        /// <summary>The token validator gets the token's user (claim unique_name) as user name, as a client with a token as password sends it.</summary>
        private static IIdentity ValidateToken(string token)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new InvalidMessageContractException("Only Json Web Tokens allowed authorization header");
            }
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            byte[] json = Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='));
            string name = (string)XElement.Load(JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max)).Element("unique_name") ?? "";
            WCFHosting.JasonWebTokenValidator.Validate(name, token);
            return new GenericIdentity(name, "Bearer");
        }

        /// <summary>Credentials of a REST caller that were missing or refused (401, or the status and headers of the answer).</summary>
        internal class AuthenticationException : Exception
        {
            internal AuthenticationException(string message, Exception inner) : base(message, inner)
            {
            }

            internal AuthenticationException(HttpStatusCode status, string message, WebHeaderCollection headers = null) : base(message)
            {
                Status = status;
                Headers = headers;
            }

            internal HttpStatusCode Status { get; } = HttpStatusCode.Unauthorized;

            internal WebHeaderCollection Headers { get; }
        }

        /// <summary>Authenticates a desk phone before its request's body is read (see the top of this file).</summary>
        private class DeviceAuthenticationFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter m_Inner;
            private readonly WCFHosting.AuthentificationType m_Type;
            private readonly UriTemplate m_Template;
            private readonly Uri m_BaseAddress;

            internal DeviceAuthenticationFormatter(IDispatchMessageFormatter inner, WCFHosting.AuthentificationType type, UriTemplate template, Uri baseAddress)
            {
                m_Inner = inner;
                m_Type = type;
                m_Template = template;
                m_BaseAddress = baseAddress;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // Mono's formatter matches the request's template (UriTemplateMatch) as it reads the body: the authentication reads it before.
                if (m_Template != null && message.Headers.To != null)
                {
                    WebOperationContext.Current.IncomingRequest.UriTemplateMatch = m_Template.Match(m_BaseAddress, message.Headers.To);
                }
                try
                {
                    Authenticate();
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(ex); // the exception Mono hands to the error handlers with the request's context
                }
                m_Inner.DeserializeRequest(message, parameters);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) => m_Inner.SerializeReply(messageVersion, parameters, result);

            /// <summary>
            /// A certificate the validator refuses is refused as WCF's HTTPS transport does (403); an exception of the
            /// authentication fails it, as WCF fails the authentication when its manager throws.
            /// </summary>
            private void Authenticate()
            {
                X509Certificate2 certificate = m_Type == WCFHosting.AuthentificationType.LorveniaCertificate ? ClientCertificate() : null;
                try
                {
                    if (certificate != null)
                    {
                        WCFHosting.LorveniaDeviceCertificateValidator?.Validate(certificate);
                    }
                }
                catch (Exception ex)
                {
                    throw new AuthenticationException(HttpStatusCode.Forbidden, ex.Message);
                }
                bool bAuthenticated;
                try
                {
                    bAuthenticated = WCFHosting.DeviceAuthentication(m_Type, certificate);
                }
                catch (Exception ex)
                {
                    throw new AuthenticationException(ex.Message, ex);
                }
                if (!bAuthenticated)
                {
                    OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
                    throw new AuthenticationException(response.StatusCode, response.StatusCode.ToString(), response.Headers);
                }
            }

            /// <summary>The client certificate of the request's TLS connection (Mono's HttpListenerContext, its connection's SslStream).</summary>
            private static X509Certificate2 ClientCertificate()
            {
                const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
                RequestContext request = OperationContext.Current.RequestContext;
                object context = request?.GetType().GetField("context", Private)?.GetValue(request);
                object listenerContext = context?.GetType().GetProperty("Source")?.GetValue(context);
                object connection = listenerContext?.GetType().GetProperty("Connection", Private)?.GetValue(listenerContext);
                X509Certificate certificate = (connection?.GetType().GetField("ssl_stream", Private)?.GetValue(connection) as SslStream)?.RemoteCertificate;
                return certificate == null ? null : new X509Certificate2(certificate);
            }
        }

        private class IdentityPolicy : IAuthorizationPolicy
        {
            private readonly IIdentity m_Identity;

            internal IdentityPolicy(IIdentity identity)
            {
                m_Identity = identity;
            }

            public string Id => "WCFHosting";

            public ClaimSet Issuer => ClaimSet.System;

            public bool Evaluate(EvaluationContext context, ref object state)
            {
                context.Properties["Identities"] = new List<IIdentity> { m_Identity };
                return true;
            }
        }
    }

    /// <summary>
    /// Answers the REST requests that would end the process under Mono (see the top of this file). On every
    /// runtime it answers a fault that carries an HTTP status and a detail (WebFaultException) with that
    /// status and the detail as JSON, and a refused caller with 401 or the status and headers its authentication answered.
    /// </summary>
    internal class RestErrorHandler : IEndpointBehavior, IErrorHandler
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WcfCommunication, typeof(RestErrorHandler));
        private const string EmptyBody = "RestErrorHandler.EmptyBody";
        private const string UnreadableBody = "RestErrorHandler.UnreadableBody";

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            dispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
            if (WCFHosting.IsMono)
            {
                foreach (DispatchOperation operation in dispatcher.DispatchRuntime.Operations)
                {
                    OperationDescription od = endpoint.Contract.Operations.Find(operation.Name);
                    operation.Formatter = new RequestFormatter(operation.Formatter, od != null && od.Messages[0].Body.Parts.Any(p => p.Type == typeof(Stream)));
                }
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>False: with true Mono sends no reply at all.</summary>
        public bool HandleError(Exception error) => false;

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            while (error is TargetInvocationException && error.InnerException != null)
            {
                error = error.InnerException;
            }
            object status = error.GetType().GetProperty("StatusCode")?.GetValue(error);
            PropertyInfo detail = error.GetType().GetProperty("Detail");
            object body;
            MonoCredentialsAdapter.AuthenticationException authentication = error as MonoCredentialsAdapter.AuthenticationException;
            if (authentication != null)
            {
                status = authentication.Status;
                body = error.Message;
            }
            else if (status is HttpStatusCode && detail != null)
            {
                body = detail.GetValue(error);
                if ((int)status < 100)
                {
                    // No status (the web API fault of an exception that is no system one): the status its operation
                    // set on the response, else a web fault's default.
                    HttpStatusCode set = WebOperationContext.Current?.OutgoingResponse.StatusCode ?? HttpStatusCode.OK;
                    status = (int)set >= 400 ? set : HttpStatusCode.BadRequest;
                }
            }
            else if (WCFHosting.IsMono && error is EndpointNotFoundException)
            {
                status = HttpStatusCode.NotFound; // WebHttp's answer to an address that no template matches
                body = "Endpoint not found.";
            }
            else if (WCFHosting.IsMono)
            {
                status = HttpStatusCode.InternalServerError;
                body = error is TypeLoadException || error is MissingMemberException ? "Not available on this runtime: " + error.Message : error.Message;
            }
            else
            {
                return; // WCF's own answer
            }
            ClassTrace.TraceWarning("ProvideFault", "{0}: {1}", (int)status, error.Message);
            fault = Message.CreateMessage(version, null, body, new DataContractJsonSerializer(body?.GetType() ?? typeof(string)));
            fault.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
            HttpResponseMessageProperty response = new HttpResponseMessageProperty { StatusCode = (HttpStatusCode)status };
            if (authentication?.Headers != null)
            {
                response.Headers.Add(authentication.Headers);
            }
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties[HttpResponseMessageProperty.Name] = response;
        }

        /// <summary>The binding with its message encoder wrapped in <see cref="BodyEncoding"/>.</summary>
        internal static Binding WithBodyEncoding(WebHttpBinding binding)
        {
            BindingElementCollection elements = binding.CreateBindingElements();
            MessageEncodingBindingElement encoding = elements.Find<MessageEncodingBindingElement>();
            elements[elements.IndexOf(encoding)] = new BodyEncoding(encoding);
            return new CustomBinding(elements) { ReceiveTimeout = binding.ReceiveTimeout };
        }

        /// <summary>Reads a request without content type or body as an empty raw body (see the top of this file).</summary>
        private class BodyEncoding : MessageEncodingBindingElement
        {
            private readonly MessageEncodingBindingElement m_Inner;

            internal BodyEncoding(MessageEncodingBindingElement inner)
            {
                m_Inner = inner;
            }

            public override MessageVersion MessageVersion
            {
                get => m_Inner.MessageVersion;
                set => m_Inner.MessageVersion = value;
            }

            public override BindingElement Clone() => new BodyEncoding((MessageEncodingBindingElement)m_Inner.Clone());

            public override MessageEncoderFactory CreateMessageEncoderFactory() => new Factory(m_Inner.CreateMessageEncoderFactory());

            public override T GetProperty<T>(BindingContext context) => m_Inner.GetProperty<T>(context);

            public override bool CanBuildChannelListener<TChannel>(BindingContext context) => context.CanBuildInnerChannelListener<TChannel>();

            public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
            {
                context.BindingParameters.Add(this);
                return context.BuildInnerChannelListener<TChannel>();
            }

            private class Factory : MessageEncoderFactory
            {
                private readonly MessageEncoderFactory m_Inner;

                internal Factory(MessageEncoderFactory inner)
                {
                    m_Inner = inner;
                }

                public override MessageEncoder Encoder => new Encoder(m_Inner.Encoder);

                public override MessageVersion MessageVersion => m_Inner.MessageVersion;
            }

            private class Encoder : MessageEncoder
            {
                private readonly MessageEncoder m_Inner;

                internal Encoder(MessageEncoder inner)
                {
                    m_Inner = inner;
                }

                public override string ContentType => m_Inner.ContentType;

                public override string MediaType => m_Inner.MediaType;

                public override MessageVersion MessageVersion => m_Inner.MessageVersion;

                public override bool IsContentTypeSupported(string contentType) => contentType == null || m_Inner.IsContentTypeSupported(contentType);

                /// <summary>Without content type the inner encoder reads the body as raw bytes.</summary>
                public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType) =>
                    Read(() => m_Inner.ReadMessage(buffer, bufferManager, buffer.Count == 0 ? null : contentType), buffer.Count == 0);

                public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
                {
                    MemoryStream body = new MemoryStream();
                    stream.CopyTo(body);
                    body.Position = 0;
                    return Read(() => m_Inner.ReadMessage(body, maxSizeOfHeaders, body.Length == 0 ? null : contentType), body.Length == 0);
                }

                /// <summary>
                /// Marks an empty body for <see cref="RequestFormatter"/>; a body the inner encoder cannot begin to read
                /// (Mono's channel drops such a request unanswered) becomes an empty message that carries the error.
                /// </summary>
                private Message Read(Func<Message> read, bool bEmpty)
                {
                    Message message;
                    try
                    {
                        message = read();
                    }
                    catch (XmlException ex)
                    {
                        message = Message.CreateMessage(MessageVersion, null);
                        message.Properties[UnreadableBody] = ex.Message;
                        return message;
                    }
                    if (bEmpty)
                    {
                        message.Properties[EmptyBody] = true;
                    }
                    return message;
                }

                public override void WriteMessage(Message message, Stream stream) => m_Inner.WriteMessage(message, stream);

                public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset) =>
                    m_Inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }
        }

        /// <summary>
        /// Reads an empty body as no value (JSON null) where the operation takes no stream, as WCF does, and answers a
        /// body that cannot be read as the operation's parameters with 400 (see the top of this file).
        /// </summary>
        private class RequestFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter m_Inner;
            private readonly bool m_bStreamBody;

            internal RequestFormatter(IDispatchMessageFormatter inner, bool bStreamBody)
            {
                m_Inner = inner;
                m_bStreamBody = bStreamBody;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                if (message.Properties.ContainsKey(EmptyBody) && !m_bStreamBody)
                {
                    Message none = Message.CreateMessage(message.Version, null, JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes("null"), XmlDictionaryReaderQuotas.Max));
                    none.Headers.To = message.Headers.To;
                    none.Properties.CopyProperties(message.Properties);
                    none.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
                    message = none;
                }
                try
                {
                    if (message.Properties.TryGetValue(UnreadableBody, out object error))
                    {
                        throw new XmlException((string)error);
                    }
                    m_Inner.DeserializeRequest(message, parameters);
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(new HttpError(HttpStatusCode.BadRequest, ex.Message)); // the exception Mono hands to the error handlers with the request's context
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result) => m_Inner.SerializeReply(messageVersion, parameters, result);
        }

        /// <summary>A request the host refuses, answered with its status and its message as detail.</summary>
        private class HttpError : Exception
        {
            internal HttpError(HttpStatusCode status, string message) : base(message)
            {
                StatusCode = status;
            }

            public HttpStatusCode StatusCode { get; }

            public string Detail => Message;
        }

        /// <summary>Reads XML bodies as XML, files as raw bytes and everything else as JSON.</summary>
        internal class JsonContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                string type = contentType ?? "";
                return type.Contains("xml") ? WebContentFormat.Xml
                    : type.Contains("octet-stream") || type.StartsWith("multipart/") ? WebContentFormat.Raw
                    : WebContentFormat.Json;
            }
        }
    }

    /// <summary>Takes the REST PATCH requests that Mono's WCF leaves unanswered (see the top of this file).</summary>
    internal class MonoPatchRequests : IEndpointBehavior, IDispatchOperationSelector
    {
        private const string MethodHeader = "X-HTTP-Method";
        private IDispatchOperationSelector m_Inner;

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
        {
        }

        /// <summary>Selects with WebHttp's selector; once the listener is open, its requests pass through Rewrite.</summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            m_Inner = dispatcher.DispatchRuntime.OperationSelector;
            dispatcher.DispatchRuntime.OperationSelector = this;
            ChannelDispatcher channel = dispatcher.ChannelDispatcher;
            channel.Opened += (sender, e) =>
            {
                object manager = channel.Listener.GetType().GetProperty("ListenerManager", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(channel.Listener);
                if (manager?.GetType().GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(manager) is HttpListener listener)
                {
                    AuthenticationSchemeSelector select = listener.AuthenticationSchemeSelectorDelegate;
                    listener.AuthenticationSchemeSelectorDelegate = request => Rewrite(request, select, listener.AuthenticationSchemes);
                }
            };
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public string SelectOperation(ref Message message)
        {
            if (message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object value) && value is HttpRequestMessageProperty request && request.Headers[MethodHeader] == "PATCH")
            {
                request.Method = "PATCH";
            }
            return m_Inner.SelectOperation(ref message);
        }

        /// <summary>Runs before Mono's WCF sees the request (the listener's scheme selection): a PATCH becomes a PUT with its method in a header.</summary>
        private static AuthenticationSchemes Rewrite(HttpListenerRequest request, AuthenticationSchemeSelector select, AuthenticationSchemes schemes)
        {
            if (request.HttpMethod == "PATCH")
            {
                request.Headers[MethodHeader] = "PATCH";
                typeof(HttpListenerRequest).GetField("method", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(request, "PUT");
            }
            return select?.Invoke(request) ?? schemes;
        }
    }

    /// <summary>Selects the REST operations by their URI templates as WCF does (see the top of this file).</summary>
    internal class MonoUriTemplates : IEndpointBehavior, IDispatchOperationSelector
    {
        private IDispatchOperationSelector m_Inner;
        private string m_sAddressPath;

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
        {
        }

        /// <summary>Orders the templates of WebHttp's selector (a table per HTTP method) as WCF prefers them; equal ones keep the contract's order.</summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            m_Inner = dispatcher.DispatchRuntime.OperationSelector;
            dispatcher.DispatchRuntime.OperationSelector = this;
            m_sAddressPath = endpoint.Address.Uri.AbsolutePath.TrimEnd('/');
            if (m_Inner.GetType().GetField("tables", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(m_Inner) is IDictionary<string, UriTemplateTable> tables)
            {
                foreach (UriTemplateTable table in tables.Values)
                {
                    KeyValuePair<UriTemplate, object>[] ordered = table.KeyValuePairs.OrderBy(p => Preference(p.Key), StringComparer.Ordinal).ToArray();
                    table.KeyValuePairs.Clear();
                    foreach (KeyValuePair<UriTemplate, object> pair in ordered)
                    {
                        table.KeyValuePairs.Add(pair);
                    }
                }
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>The endpoint's own address is read with a trailing slash, so that the templates that begin with '?' match it.</summary>
        public string SelectOperation(ref Message message)
        {
            Uri to = message.Headers.To;
            if (to != null && to.AbsolutePath.Equals(m_sAddressPath, StringComparison.OrdinalIgnoreCase))
            {
                message.Headers.To = new Uri(to.GetLeftPart(UriPartial.Path) + "/" + to.Query);
            }
            return m_Inner.SelectOperation(ref message);
        }

        /// <summary>A character per path segment, in WCF's order of preference: literal, literal with variables, variable, wildcard.</summary>
        private static string Preference(UriTemplate template) =>
            string.Concat(template.ToString().Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(segment => segment.Contains("*") ? '3' : !segment.Contains("{") ? '0' : segment.StartsWith("{") && segment.IndexOf('}') == segment.Length - 1 ? '2' : '1'));
    }
}
