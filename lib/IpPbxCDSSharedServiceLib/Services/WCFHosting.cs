using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace IpPbxCDSSharedServiceLib.Services
{
    /// <summary>
    /// Hosts a set of WCF services of one process under a common name. Each service is opened on
    /// the transports its <see cref="ServiceBindConfig"/> asks for:
    /// named pipe  net.pipe://localhost/{name}/{service class},
    /// TCP         net.tcp://{machine}:{tcp port}/{name}/{service class},
    /// HTTP        http://{machine}:{http port}/{name}/{service class} (also the metadata address).
    /// Mono's WCF opens named-pipe hosts but its clients cannot connect to them, so under Mono a
    /// service that asks for a named pipe is served on its TCP address instead. Mono's TCP
    /// transport also cannot share a port between services: there the setting
    /// WCFHostingTcpPort.{service class} gives a service its own TCP port.
    /// </summary>
    public class WCFHosting
    {
        private readonly ServiceBindConfig[] m_aConfigs;

        /// <summary>Receive timeout of TCP sessions (the time a session may stay idle).</summary>
        public static TimeSpan tTcpReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>True when running on Mono, whose named-pipe transport cannot be used.</summary>
        public static bool IsMono { get; } = Type.GetType("Mono.Runtime") != null;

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

        /// <summary>Opens every service that is not open yet; with bTryMex also publishes metadata over HTTP where possible.</summary>
        public void Start(bool bTryMex)
        {
            foreach (ServiceBindConfig config in m_aConfigs)
            {
                if (!config.IsOpened)
                {
                    config.Start(bTryMex);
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

        /// <summary>One hosted service: its class, its contract and the transports it is served on.</summary>
        public class ServiceBindConfig
        {
            private readonly Type m_tService;
            private readonly Type m_tContract;
            private readonly bool m_bNamedPipe;
            private readonly bool m_bTcp;
            private readonly bool m_bHttp;
            private readonly TimeSpan m_tReceiveTimeout;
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

            /// <summary>Host name in the TCP and HTTP addresses; the setting WCFHostingMachineName, else this machine's name.</summary>
            public string MachineName { get; set; }

            public bool IsOpened => m_Host != null && m_Host.State == CommunicationState.Opened;

            /// <summary>The setting WCFHostingTcpPort.{service class}, else the TCP port of the hosting.</summary>
            public int TcpPort => int.TryParse(ConfigurationManager.AppSettings["WCFHostingTcpPort." + m_tService.Name], out int iPort) ? iPort : m_iTcpPort;

            public string TcpAddress => string.Format("net.tcp://{0}:{1}/{2}/{3}", MachineName, TcpPort, m_sHostingName, m_tService.Name);

            public string NamedPipeAddress => string.Format("net.pipe://localhost/{0}/{1}", m_sHostingName, m_tService.Name);

            public string HttpAddress => string.Format("http://{0}:{1}/{2}/{3}", MachineName, m_iHttpPort, m_sHostingName, m_tService.Name);

            public void Start()
            {
                Start(false);
            }

            internal void Start(bool bTryMex)
            {
                ServiceHost host = new ServiceHost(m_tService);
                if (m_bNamedPipe && !IsMono)
                {
                    host.AddServiceEndpoint(m_tContract, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas() }, NamedPipeAddress);
                }
                if (m_bTcp || (m_bNamedPipe && IsMono))
                {
                    NetTcpBinding tcp = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas(), ReceiveTimeout = m_tReceiveTimeout };
                    host.AddServiceEndpoint(m_tContract, tcp, TcpAddress);
                }
                if (m_bHttp)
                {
                    host.AddServiceEndpoint(m_tContract, new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = MaxQuotas() }, HttpAddress);
                }
                if (bTryMex)
                {
                    host.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true, HttpGetUrl = new Uri(HttpAddress + "/mex") });
                }
                try
                {
                    host.Open();
                }
                catch (Exception) when (bTryMex)
                {
                    // Metadata is optional: without it the service is opened on its transports alone.
                    host.Abort();
                    Start(false);
                    return;
                }
                m_Host = host;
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
            }

            private static System.Xml.XmlDictionaryReaderQuotas MaxQuotas()
            {
                return new System.Xml.XmlDictionaryReaderQuotas { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue, MaxBytesPerRead = int.MaxValue, MaxDepth = 128, MaxNameTableCharCount = int.MaxValue };
            }
        }
    }
}
