// Adapters of WCFHosting that do the host's part Mono's WCF lacks (used only under Mono):
// - TcpPortSharing: the Windows Net.Tcp Port Sharing service. Mono's net.tcp listener takes a port for one
//   service, so each service listens on a private loopback port and the shared port hands each connection on
//   by the via address of its framing preamble.
// - MonoNetTcpDispatch: Mono's formatters fill their serializer cache without a lock, and concurrent first
//   calls of an operation corrupt it: each operation's serializers are made once, in order, after Open().
//   Its per-session instance contexts are kept in a dictionary without a lock, and sessions opened at the
//   same time corrupt it: they are kept in a concurrent one.
// - MonoCredentialsAdapter: Mono's WCF calls no authentication plug-in (no ServiceAuthenticationManager,
//   validators never called, no security context). The adapter reads the caller's credentials (bearer
//   token, Basic, the access token header), calls the validators set on WCFHosting and sets the security
//   context the services read.
// - RestErrorHandler: a request body Mono's WebHttp cannot map, or a fault it writes without SOAP
//   version, ends the process; the content type mapper and this error handler answer such requests instead.
//   (The error handler also answers the faults with an HTTP status on every runtime.)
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
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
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

            /// <summary>Reads the preamble up to the via record (version, mode, via), connects to the service of that path and relays both ways.</summary>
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
                    int iLength = 0;
                    for (int iShift = 0; ; iShift += 7)
                    {
                        byte b = (await Read(stream, preamble, 1).ConfigureAwait(false))[0];
                        iLength |= (b & 0x7f) << iShift;
                        if ((b & 0x80) == 0)
                        {
                            break;
                        }
                    }
                    Uri via = new Uri(Encoding.UTF8.GetString(await Read(stream, preamble, iLength).ConfigureAwait(false)));
                    int iPort;
                    lock (ms_Listeners)
                    {
                        if (!Routes.TryGetValue(via.AbsolutePath, out iPort))
                        {
                            throw new EndpointNotFoundException(via.ToString());
                        }
                    }
                    service = new TcpClient();
                    await service.ConnectAsync(IPAddress.Loopback, iPort).ConfigureAwait(false);
                    NetworkStream serviceStream = service.GetStream();
                    preamble.WriteTo(serviceStream);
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
            dispatcher.DispatchRuntime.MessageInspectors.Add(this);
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

        /// <summary>Credentials of a REST caller that were missing or refused (401).</summary>
        internal class AuthenticationException : Exception
        {
            internal AuthenticationException(string message, Exception inner) : base(message, inner)
            {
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
    /// status and the detail as JSON, and a refused caller with 401.
    /// </summary>
    internal class RestErrorHandler : IEndpointBehavior, IErrorHandler
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WcfCommunication, typeof(RestErrorHandler));

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
        {
            dispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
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
            if (error is MonoCredentialsAdapter.AuthenticationException)
            {
                status = HttpStatusCode.Unauthorized;
                body = error.Message;
            }
            else if (status is HttpStatusCode && detail != null)
            {
                body = detail.GetValue(error);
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
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties[HttpResponseMessageProperty.Name] = response;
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
}
