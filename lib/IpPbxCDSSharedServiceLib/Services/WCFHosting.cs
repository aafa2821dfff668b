using System;
using System.Configuration;
using System.IdentityModel.Selectors;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxCDSSharedServiceLib.Services
{
    /// <summary>
    /// Hosts a set of WCF services of one process under a common name. Each service is opened on
    /// the transports its <see cref="ServiceBindConfig"/> asks for:
    /// named pipe  net.pipe://localhost/{name}/{service class},
    /// TCP         net.tcp://{machine}:{tcp port}/{name}/{service class},
    /// HTTP        http://{machine}:{http port}/{name}/{service class} (also the metadata address),
    /// REST        http(s)://{machine}:{port}/{path} (WebServiceHost),
    /// with "/NamedPipes" after the service class for the callers authenticated by the access token header.
    /// Mono's WCF opens named-pipe hosts but its clients cannot connect to them, so under Mono a
    /// service that asks for a named pipe is served on its TCP address instead; Mono's TCP
    /// transport cannot share a port between services, so there the port is shared by
    /// <see cref="TcpPortSharing"/> (the setting WCFHostingTcpPort.{service class} still gives a
    /// service its own TCP port). The authentication plug-ins are set on each host where WCF calls
    /// them; Mono's WCF calls none of them, there <see cref="MonoCredentialsAdapter"/> does.
    /// </summary>
    public class WCFHosting
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WcfCommunication, typeof(WCFHosting));

        private readonly ServiceBindConfig[] m_aConfigs;

        // Mono has no ServiceAuthenticationManager: its managers are kept as objects, so that this
        // class loads there; only the accessors and SetAuthenticationManager name the type.
        private static object ms_oServiceAuthenticationManager;
        private static object ms_oNamedPipesAuthenticationManager;
        private static object ms_oLorveniaAddressWithPinAuthenticationManager;
        private static object ms_oLorveniaCertificateAuthenticationManager;
        private static object ms_oLorveniaInternalWithUserPinAuthenticationManager;

        /// <summary>How the callers of a service are authenticated.</summary>
        public enum AuthentificationType
        {
            /// <summary>REST: bearer token (ServiceAuthenticationManager); SOAP: user name and password, or the access token header.</summary>
            Default,
            /// <summary>The access token in the custom SOAP header (NamedPipesAuthenticationManager).</summary>
            NamedPipes,
            /// <summary>No credentials (sign-in services).</summary>
            Anonymous,
            /// <summary>The caller's Windows account.</summary>
            Windows,
            /// <summary>Desk phones by address and PIN.</summary>
            LorveniaAddressWithPin,
            /// <summary>Desk phones by their client certificate (mutual TLS).</summary>
            LorveniaCertificate,
            /// <summary>Desk phones on behalf of a user with the user's PIN.</summary>
            LorveniaInternalWithUserPin
        }

        /// <summary>Receive timeout of TCP sessions (the time a session may stay idle).</summary>
        public static TimeSpan tTcpReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>Receive timeout of the TCP sessions of the administration facades.</summary>
        public static TimeSpan tTcpAdminReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>Certificate the services authenticate themselves with.</summary>
        public static X509Certificate2 ServiceCertificate { get; set; }

        /// <summary>Checks user name and password of SOAP callers.</summary>
        public static UserNamePasswordValidator UserNameValidator { get; set; }

        /// <summary>Checks a user name with a JSON web token as password.</summary>
        public static UserNamePasswordValidator JasonWebTokenValidator { get; set; }

        /// <summary>Checks the client certificates of desk phones.</summary>
        public static X509CertificateValidator LorveniaDeviceCertificateValidator { get; set; }

        public static ServiceAuthenticationManager ServiceAuthenticationManager
        {
            get => (ServiceAuthenticationManager)ms_oServiceAuthenticationManager;
            set => ms_oServiceAuthenticationManager = value;
        }

        public static ServiceAuthenticationManager NamedPipesAuthenticationManager
        {
            get => (ServiceAuthenticationManager)ms_oNamedPipesAuthenticationManager;
            set => ms_oNamedPipesAuthenticationManager = value;
        }

        public static ServiceAuthenticationManager LorveniaAddressWithPinAuthenticationManager
        {
            get => (ServiceAuthenticationManager)ms_oLorveniaAddressWithPinAuthenticationManager;
            set => ms_oLorveniaAddressWithPinAuthenticationManager = value;
        }

        public static ServiceAuthenticationManager LorveniaCertificateAuthenticationManager
        {
            get => (ServiceAuthenticationManager)ms_oLorveniaCertificateAuthenticationManager;
            set => ms_oLorveniaCertificateAuthenticationManager = value;
        }

        public static ServiceAuthenticationManager LorveniaInternalWithUserPinAuthenticationManager
        {
            get => (ServiceAuthenticationManager)ms_oLorveniaInternalWithUserPinAuthenticationManager;
            set => ms_oLorveniaInternalWithUserPinAuthenticationManager = value;
        }

        /// <summary>
        /// Where WCF lacks ServiceAuthenticationManager (Mono): the part of the desk phones' managers
        /// (LorveniaAddressWithPin, LorveniaCertificate, LorveniaInternalWithUserPin), which <see cref="MonoCredentialsAdapter"/>
        /// runs where WCF would run the manager, with the client certificate of the request (LorveniaCertificate). True:
        /// the principal is stored in the request; false: the request is answered with the status and headers set on the
        /// outgoing response. Without it their endpoints are not opened there.
        /// </summary>
        public static Func<AuthentificationType, X509Certificate2, bool> DeviceAuthentication { get; set; }

        /// <summary>True when running on Mono, whose named-pipe transport cannot be used.</summary>
        public static bool IsMono { get; } = Type.GetType("Mono.Runtime") != null;

        /// <summary>False where WCF lacks ServiceAuthenticationManager (Mono): then it calls no authentication plug-in.</summary>
        public static bool HasServiceAuthenticationManager { get; } =
            Type.GetType("System.ServiceModel.ServiceAuthenticationManager, System.ServiceModel, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089") != null;

        public WCFHosting(ServiceBindConfig[] aConfigs, string sName, int iTcpPort, int iHttpPort)
        {
            m_aConfigs = aConfigs;
            foreach (ServiceBindConfig config in aConfigs)
            {
                config.m_sHostingName = sName;
                config.m_iTcpPort = iTcpPort;
                config.m_iHttpPort = iHttpPort;
            }
        }

        /// <summary>
        /// Opens every service that is not open yet; with bTryMex also publishes metadata over HTTP where possible.
        /// A service that cannot be opened is logged and left closed; the others are opened.
        /// </summary>
        public void Start(bool bTryMex)
        {
            foreach (ServiceBindConfig config in m_aConfigs)
            {
                if (!config.IsOpened)
                {
                    try
                    {
                        config.Start(bTryMex);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceError("Start", "{0} not opened ({1}): {2}", config.ServiceName, config.Addresses, ex.Message);
                    }
                }
            }
        }

        public void Stop()
        {
            foreach (ServiceBindConfig config in m_aConfigs)
            {
                if (config.IsOpened)
                {
                    config.Stop(false);
                }
            }
        }

        private static object AuthenticationManager(AuthentificationType type)
        {
            switch (type)
            {
                case AuthentificationType.Default: return ms_oServiceAuthenticationManager;
                case AuthentificationType.NamedPipes: return ms_oNamedPipesAuthenticationManager;
                case AuthentificationType.LorveniaAddressWithPin: return ms_oLorveniaAddressWithPinAuthenticationManager;
                case AuthentificationType.LorveniaCertificate: return ms_oLorveniaCertificateAuthenticationManager;
                case AuthentificationType.LorveniaInternalWithUserPin: return ms_oLorveniaInternalWithUserPinAuthenticationManager;
                default: return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetAuthenticationManager(ServiceHostBase host, object manager)
        {
            host.Authentication.ServiceAuthenticationManager = (ServiceAuthenticationManager)manager;
        }

        /// <summary>One hosted service: its class, its contract and the transports it is served on.</summary>
        public class ServiceBindConfig
        {
            private readonly Type m_tService;
            private readonly Type m_tContract;
            private readonly bool m_bNamedPipe;
            private readonly bool m_bTcp;
            private readonly bool m_bHttp;
            private readonly TimeSpan m_tReceiveTimeout;
            private readonly string m_sRestPath;
            private readonly int m_iRestPort;
            private readonly bool m_bHttps;
            private ServiceHost m_Host;
            internal string m_sHostingName;
            internal int m_iTcpPort;
            internal int m_iHttpPort;

            public ServiceBindConfig(Type tService, Type tContract, bool bNamedPipe, bool bTcp, bool bHttp, TimeSpan tReceiveTimeout)
            {
                m_tService = tService;
                m_tContract = tContract;
                m_bNamedPipe = bNamedPipe;
                m_bTcp = bTcp;
                m_bHttp = bHttp;
                m_tReceiveTimeout = tReceiveTimeout;
                MachineName = ConfigurationManager.AppSettings["WCFHostingMachineName"] ?? Environment.MachineName;
            }

            /// <summary>A REST service (WebServiceHost) at http(s)://{machine}:{iPort}/{sPath}.</summary>
            public ServiceBindConfig(Type tService, Type tContract, string sPath, int iPort, bool bHttps, TimeSpan tReceiveTimeout)
                : this(tService, tContract, false, false, false, tReceiveTimeout)
            {
                m_sRestPath = sPath.Trim('/');
                m_iRestPort = iPort;
                m_bHttps = bHttps;
            }

            /// <summary>Host name in the TCP and HTTP addresses; the setting WCFHostingMachineName, else this machine's name.</summary>
            public string MachineName { get; set; }

            public AuthentificationType AuthentificationType { get; set; }

            /// <summary>A REST config served as a WebSocket (the push notifications) instead of REST.</summary>
            public bool WebSocket { get; set; }

            public bool IsOpened => m_Host != null && m_Host.State == CommunicationState.Opened;

            internal string ServiceName => m_tService.Name;

            /// <summary>The setting WCFHostingTcpPort.{service class}, else the TCP port of the hosting.</summary>
            public int TcpPort => int.TryParse(ConfigurationManager.AppSettings["WCFHostingTcpPort." + m_tService.Name], out int iPort) ? iPort : m_iTcpPort;

            private string ServicePath => m_sHostingName + "/" + m_tService.Name + (AuthentificationType == AuthentificationType.NamedPipes ? "/NamedPipes" : "");

            public string TcpAddress => string.Format("net.tcp://{0}:{1}/{2}", MachineName, TcpPort, ServicePath);

            public string NamedPipeAddress => "net.pipe://localhost/" + ServicePath;

            public string HttpAddress => string.Format("http://{0}:{1}/{2}", MachineName, m_iHttpPort, ServicePath);

            public string RestAddress => string.Format("{0}://{1}:{2}/{3}", m_bHttps ? "https" : "http", MachineName, m_iRestPort, m_sRestPath);

            internal string Addresses => m_sRestPath != null ? RestAddress
                : ((m_bNamedPipe && !IsMono ? NamedPipeAddress + " " : "") + (m_bTcp || (m_bNamedPipe && IsMono) ? TcpAddress + " " : "") + (m_bHttp ? HttpAddress : "")).Trim();

            public void Start()
            {
                Start(false);
            }

            internal void Start(bool bTryMex)
            {
                if (!HasServiceAuthenticationManager && AuthentificationType >= AuthentificationType.LorveniaAddressWithPin && DeviceAuthentication == null)
                {
                    ClassTrace.TraceWarning("Start", "{0} ({1}) not opened: its authentication ({2}) is a ServiceAuthenticationManager, which this runtime's WCF lacks",
                        m_tService.Name, Addresses, AuthentificationType);
                    return;
                }
                if (WebSocket && IsMono)
                {
                    ClassTrace.TraceWarning("Start", "{0} ({1}) not opened: this runtime's WCF has no WebSockets", m_tService.Name, RestAddress);
                    return;
                }

                ServiceHost host = m_sRestPath != null && !WebSocket ? new WebServiceHost(m_tService) : new ServiceHost(m_tService);
                if (m_sRestPath != null)
                {
                    ServiceEndpoint endpoint = host.AddServiceEndpoint(m_tContract, WebSocket ? WebSocketBinding() : RestBinding(), RestAddress);
                    if (!WebSocket)
                    {
                        // WebHttp's error handler first, so that this one answers after it.
                        endpoint.Behaviors.Add(new WebHttpBehavior());
                        endpoint.Behaviors.Add(new RestErrorHandler());
                        if (IsMono)
                        {
                            endpoint.Behaviors.Add(new MonoUriTemplates());
                            endpoint.Behaviors.Add(new MonoPatchRequests());
                        }
                    }
                }
                if (m_bNamedPipe && !IsMono)
                {
                    host.AddServiceEndpoint(m_tContract, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas() }, NamedPipeAddress);
                }
                if (m_bTcp || (m_bNamedPipe && IsMono))
                {
                    NetTcpBinding tcp = new NetTcpBinding(AuthentificationType == AuthentificationType.Windows && !IsMono ? SecurityMode.Transport : SecurityMode.None)
                        { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas(), ReceiveTimeout = m_tReceiveTimeout };
                    ServiceEndpoint endpoint = host.AddServiceEndpoint(m_tContract, tcp, TcpAddress);
                    if (IsMono)
                    {
                        endpoint.ListenUri = TcpPortSharing.Register(new Uri(TcpAddress));
                    }
                }
                if (m_bHttp)
                {
                    host.AddServiceEndpoint(m_tContract, new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas() }, HttpAddress);
                }
                if (bTryMex && m_sRestPath == null)
                {
                    host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true, HttpGetUrl = new Uri(HttpAddress + "/mex") });
                }
                ApplyAuthentication(host);
                System.Transactions.Transaction ambient = System.Transactions.Transaction.Current;
                try
                {
                    host.Open();
                }
                catch (Exception) when (bTryMex && m_sRestPath == null)
                {
                    // Metadata is optional: without it the service is opened on its transports alone.
                    host.Abort();
                    ReleaseTcpPort();
                    Start(false);
                    return;
                }
                catch (Exception)
                {
                    host.Abort();
                    ReleaseTcpPort();
                    throw;
                }
                finally
                {
                    // Mono's Open leaves a transaction of its own as the thread's ambient one: the next
                    // database connection of this thread would enlist in it.
                    System.Transactions.Transaction.Current = ambient;
                }
                if (IsMono && (m_bTcp || m_bNamedPipe))
                {
                    MonoNetTcpDispatch.Prepare(host);
                }
                m_Host = host;
                ClassTrace.Trace("Start", "{0} opened: {1}", m_tService.Name, Addresses);
            }

            private Binding RestBinding()
            {
                WebHttpBinding binding = new WebHttpBinding(m_bHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
                    { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas(), ReceiveTimeout = m_tReceiveTimeout };
                if (!IsMono && AuthentificationType == AuthentificationType.Windows)
                {
                    binding.Security.Mode = m_bHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.TransportCredentialOnly;
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                }
                else if (AuthentificationType == AuthentificationType.LorveniaCertificate)
                {
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                }
                if (IsMono)
                {
                    binding.ContentTypeMapper = new RestErrorHandler.JsonContentTypeMapper();
                    return RestErrorHandler.WithBodyEncoding(binding);
                }
                return binding;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private Binding WebSocketBinding()
            {
                HttpTransportBindingElement transport = m_bHttps ? new HttpsTransportBindingElement() : new HttpTransportBindingElement();
                transport.MaxReceivedMessageSize = int.MaxValue;
                transport.WebSocketSettings.TransportUsage = WebSocketTransportUsage.Always;
                transport.WebSocketSettings.CreateNotificationOnConnection = true;
                return new CustomBinding(new ByteStreamMessageEncodingBindingElement(), transport) { ReceiveTimeout = m_tReceiveTimeout };
            }

            private void ApplyAuthentication(ServiceHost host)
            {
                if (ServiceCertificate != null)
                {
                    host.Credentials.ServiceCertificate.Certificate = ServiceCertificate;
                }
                if (UserNameValidator != null)
                {
                    host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                    host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = UserNameValidator;
                }
                if (AuthentificationType == AuthentificationType.LorveniaCertificate && LorveniaDeviceCertificateValidator != null)
                {
                    host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                    host.Credentials.ClientCertificate.Authentication.CustomCertificateValidator = LorveniaDeviceCertificateValidator;
                }
                if (HasServiceAuthenticationManager)
                {
                    // The default manager reads the bearer token of REST requests; SOAP callers give user name and password.
                    object manager = m_sRestPath == null && AuthentificationType == AuthentificationType.Default ? null : AuthenticationManager(AuthentificationType);
                    if (manager != null)
                    {
                        SetAuthenticationManager(host, manager);
                    }
                    return;
                }
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    endpoint.Behaviors.Add(new MonoCredentialsAdapter(AuthentificationType, m_sRestPath != null));
                }
            }

            private void ReleaseTcpPort()
            {
                if (IsMono && (m_bTcp || m_bNamedPipe))
                {
                    TcpPortSharing.Unregister(new Uri(TcpAddress));
                }
            }

            /// <summary>Closes the service; bAbort drops open sessions at once instead of letting them end.</summary>
            public void Stop(bool bAbort)
            {
                ServiceHost host = m_Host;
                m_Host = null;
                if (host == null)
                {
                    return;
                }
                if (bAbort)
                {
                    host.Abort();
                }
                else
                {
                    host.Close();
                }
                ReleaseTcpPort();
            }

            private static System.Xml.XmlDictionaryReaderQuotas MaxQuotas()
            {
                return new System.Xml.XmlDictionaryReaderQuotas { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue, MaxBytesPerRead = int.MaxValue, MaxDepth = 128, MaxNameTableCharCount = int.MaxValue };
            }
        }
    }
}
