using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.GlobalConfig;

namespace SWConfigDataClientLib
{
    /// <summary>
    /// Entry point of the client library: hands out the proxies of the configuration data store's
    /// SOAP facades. They are reached over net.tcp at
    /// net.tcp://{WSBaseUrl}:{port}/ConfigDatastore/{facade}; the host and port come from the
    /// application settings "ConfigDataStoreHost" and "ConfigDataStoreTcpPort" (default
    /// localhost:9094, the store's TCP port).
    /// </summary>
    public partial class LibManager : IDisposable
    {
        private const string ServiceBaseName = "ConfigDatastore";
        private const int DefaultTcpPort = 9094;

        private readonly Binding binding;
        private AdminFacade adminFacade;
        private GlobalConfigEnum globalConfigEnum;

        public LibManager()
        {
            WSBaseUrl = ConfigurationManager.AppSettings["ConfigDataStoreHost"] ?? "localhost";
            TcpPort = int.TryParse(ConfigurationManager.AppSettings["ConfigDataStoreTcpPort"], out var port) ? port : DefaultTcpPort;
            AuthenticationMode = SProxyObject.AuthenticationMode.WindowsTrusted;
            binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(30)
            };
        }

        /// <summary>Host name of the configuration data store.</summary>
        public string WSBaseUrl { get; set; }

        public int TcpPort { get; set; }

        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }

        public AdminFacade GetAdminFacade()
        {
            return adminFacade ?? (adminFacade = new AdminFacade(binding, CreateAddress("AdminFacade")));
        }

        public GlobalConfigEnum GetGlobalConfigEnum()
        {
            return globalConfigEnum ?? (globalConfigEnum = new GlobalConfigEnum(binding, CreateAddress("GlobalConfigEnum")));
        }

        public GlobalConfigItems GetGlobalConfigItems()
        {
            var serverFacade = new IppbxServerFacade(binding, CreateAddress("IppbxServerFacade"));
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

        private EndpointAddress CreateAddress(string facade)
        {
            return new EndpointAddress($"net.tcp://{WSBaseUrl}:{TcpPort}/{ServiceBaseName}/{facade}");
        }
    }
}
