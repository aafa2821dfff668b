using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.WCFUtils;

namespace SWConfigDataClientLib
{
    /// <summary>
    /// Entry point of the client library: hands out the proxies of the configuration data store's
    /// SOAP facades. They are reached over net.tcp at
    /// net.tcp://{WSBaseUrl}:{port}/ConfigDatastore/{facade class}; the host and port come from the
    /// application settings "ConfigDataStoreHost" and "ConfigDataStoreTcpPort" (default
    /// localhost:9094, the store's TCP port). The proxies call with the access token the store's
    /// login facade gives for the account (UsernamePassword, Simple) or, trusted, for the Windows
    /// identity of the process; the settings "ConfigDataStoreUserName" and
    /// "ConfigDataStorePassword" give the account where the program sets none.
    /// </summary>
    public partial class LibManager : IDisposable
    {
        private const string ServiceBaseName = "ConfigDatastore";
        private const int DefaultTcpPort = 9094;

        private readonly Binding binding;
        private AdminFacade adminFacade;
        private GlobalConfigEnum globalConfigEnum;
        private string accessToken;

        public LibManager()
        {
            WSBaseUrl = ConfigurationManager.AppSettings["ConfigDataStoreHost"] ?? "localhost";
            TcpPort = int.TryParse(ConfigurationManager.AppSettings["ConfigDataStoreTcpPort"], out var port) ? port : DefaultTcpPort;
            Username = ConfigurationManager.AppSettings["ConfigDataStoreUserName"];
            Password = ConfigurationManager.AppSettings["ConfigDataStorePassword"];
            AuthenticationMode = string.IsNullOrEmpty(Username) ? SProxyObject.AuthenticationMode.WindowsTrusted : SProxyObject.AuthenticationMode.UsernamePassword;
            binding = NewBinding(SecurityMode.None);
        }

        /// <summary>Host name of the configuration data store.</summary>
        public string WSBaseUrl { get; set; }

        public int TcpPort { get; set; }

        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }

        public AdminFacade GetAdminFacade()
        {
            return adminFacade ?? (adminFacade = Connect(new AdminFacade(binding, CreateAddress("CAdminFacadeImpl")), p => p.Endpoint));
        }

        public GlobalConfigEnum GetGlobalConfigEnum()
        {
            return globalConfigEnum ?? (globalConfigEnum = Connect(new GlobalConfigEnum(binding, CreateAddress("CGlobalConfigEnumImpl")), p => p.Endpoint));
        }

        public GlobalConfigItems GetGlobalConfigItems()
        {
            var serverFacade = Connect(new IppbxServerFacade(binding, CreateAddress("CIppbxServerFacadeImpl")), p => p.Endpoint);
            try
            {
                return new GlobalConfigItems(serverFacade.GetCurrentServerType()) { Store = GetGlobalConfigEnum() };
            }
            finally
            {
                Close(serverFacade);
            }
        }

        public void Dispose()
        {
            Close(adminFacade);
            Close(globalConfigEnum);
            adminFacade = null;
            globalConfigEnum = null;
        }

        internal static void Close(ICommunicationObject proxy)
        {
            if (proxy == null)
            {
                return;
            }

            // Only an open channel is closed; a faulted one, or one that never connected, is
            // aborted.
            if (proxy.State != CommunicationState.Opened)
            {
                proxy.Abort();
                return;
            }

            try
            {
                proxy.Close();
            }
            catch (CommunicationException)
            {
                proxy.Abort();
            }
            catch (TimeoutException)
            {
                proxy.Abort();
            }
        }

        /// <summary>The access token of this client's login, logged in on first use.</summary>
        internal string AccessToken => accessToken ?? (accessToken = Login());

        /// <summary>
        /// Logs in at the store's login facade: with the account, or trusted with the Windows identity
        /// of the process (the store's Windows login facade takes it from Windows transport security,
        /// which it leaves off where its runtime has none, as under Mono; it then finds no Windows
        /// identity and refuses).
        /// </summary>
        private string Login()
        {
            if (AuthenticationMode == SProxyObject.AuthenticationMode.WindowsTrusted)
            {
                bool mono = Type.GetType("Mono.Runtime") != null;
                WindowsAuthenticationResult trusted = Call<ILoginWindows, WindowsAuthenticationResult>(
                    NewBinding(mono ? SecurityMode.None : SecurityMode.Transport), "CLoginWindowsImpl", c => c.Login(new WindowsLoginCredentials()));
                return trusted.ResultType == WindowsAuthenticationResultType.Succeeded ? trusted.AccessToken
                    : throw new SecurityAccessDeniedException($"The configuration data store refused the Windows login: {trusted.ResultType}");
            }
            UserCredentialsAuthenticationResult result = Call<ILogin, UserCredentialsAuthenticationResult>(
                binding, "CLoginImpl", c => c.Login(new Credentials { UserName = Username, Password = Password }));
            return result.ResultType == UserCredentialsAuthenticationResultType.Success ? result.AccessToken
                : throw new SecurityAccessDeniedException($"The configuration data store refused the login of '{Username}': {result.ResultType}");
        }

        private TResult Call<TChannel, TResult>(Binding loginBinding, string facade, Func<TChannel, TResult> call)
        {
            var factory = new ChannelFactory<TChannel>(loginBinding, CreateAddress(facade));
            try
            {
                TResult result = call(factory.CreateChannel());
                factory.Close();
                return result;
            }
            finally
            {
                factory.Abort();
            }
        }

        /// <summary>
        /// Sets the proxy up for the store: its headers, and the fault every operation of the store
        /// declares (TException), so that a failed call ends in FaultException&lt;TException&gt;.
        /// </summary>
        private T Connect<T>(T proxy, Func<T, ServiceEndpoint> endpoint)
        {
            endpoint(proxy).EndpointBehaviors.Add(new StoreHeaders(this));
            foreach (OperationDescription operation in endpoint(proxy).Contract.Operations)
            {
                operation.Faults.Add(new FaultDescription(operation.Messages[0].Action + "TExceptionFault")
                    { DetailType = typeof(TException), Name = "TExceptionFault", Namespace = endpoint(proxy).Contract.Namespace });
            }
            return proxy;
        }

        /// <summary>
        /// No transaction flows to the store: under Mono the transaction flow channel factory leaves a transaction of
        /// its own as the calling thread's ambient one, which the next channel factory on that thread finds completed.
        /// </summary>
        private static Binding NewBinding(SecurityMode security)
        {
            BindingElementCollection elements = new NetTcpBinding(security)
            {
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            }.CreateBindingElements();
            elements.Remove<TransactionFlowBindingElement>();
            return new CustomBinding(elements)
            {
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(30)
            };
        }

        private EndpointAddress CreateAddress(string facade)
        {
            return new EndpointAddress($"net.tcp://{WSBaseUrl}:{TcpPort}/{ServiceBaseName}/{facade}");
        }

        [ServiceContract(Name = "ILogin", Namespace = "http://tempuri.org/")]
        private interface ILogin
        {
            [OperationContract]
            [FaultContract(typeof(TException))]
            UserCredentialsAuthenticationResult Login(Credentials credentials);
        }

        [ServiceContract(Name = "ILoginWindows", Namespace = "http://tempuri.org/")]
        private interface ILoginWindows
        {
            [OperationContract]
            [FaultContract(typeof(TException))]
            WindowsAuthenticationResult Login(WindowsLoginCredentials credentials);
        }

        /// <summary>
        /// The headers the store's facades read from each request: the caller's access token
        /// (SCustomHeader) and the version of this client ("ClientVersion"), which the store checks
        /// against the client versions it supports (those of its own build among them).
        /// </summary>
        private class StoreHeaders : IEndpointBehavior, IClientMessageInspector
        {
            private static readonly string ClientVersion = typeof(LibManager).Assembly.GetName().Version.ToString();
            private readonly LibManager manager;

            internal StoreHeaders(LibManager manager)
            {
                this.manager = manager;
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                SCustomHeader.WriteHeader(request, new SCustomHeaderData { AccessToken = manager.AccessToken });
                request.Headers.Add(MessageHeader.CreateHeader("ClientVersion", SCustomHeader.HeaderNamespace, ClientVersion));
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection parameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime runtime)
            {
                runtime.MessageInspectors.Add(this);
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher dispatcher)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }
    }
}
