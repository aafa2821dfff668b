using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using IpPbxPresMgr.WCFPresMgrFacade;
using IpPbxPresMgr.WCFPresenceSyncFacade;

namespace IpPbxPresMgr.SyncManagement
{
    /// <summary>
    /// Creates the WCF clients of the presence manager: the presence manager facade of the local
    /// configuration data store, and the presence sync facade of the presence manager of another
    /// site. The caller owns a client and closes it.
    /// </summary>
    internal class ConnectionFactory
    {
        /// <summary>The TCP port the presence managers host their facades on (see WCFManager).</summary>
        internal const int PresMgrTcpPort = 9093;

        /// <summary>
        /// Address of the data store's presence manager facade: the setting
        /// CDSPresenceManagerFacadeAddress, else the data store's named pipe. A net.tcp address
        /// (as under Mono, which cannot use named pipes) is reached over TCP.
        /// </summary>
        internal static string CDSPresenceManagerFacadeAddress =>
            ConfigurationManager.AppSettings["CDSPresenceManagerFacadeAddress"] ?? "net.pipe://localhost/ConfigDatastore/WCFPresenceManagerFacadeImpl";

        public static WCFPresenceManagerFacadeClient GetPresencePresMgrFacadeFromCDS()
        {
            return GetPresencePresMgrFacadeFromCDS(false);
        }

        /// <summary>With bShortTimeout the calls give up after a few seconds (for best-effort notifications).</summary>
        public static WCFPresenceManagerFacadeClient GetPresencePresMgrFacadeFromCDS(bool bShortTimeout)
        {
            string sAddress = CDSPresenceManagerFacadeAddress;
            Binding binding;
            if (sAddress.StartsWith("net.pipe:", StringComparison.OrdinalIgnoreCase))
            {
                binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = 134217728, ReaderQuotas = { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue } };
            }
            else
            {
                binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 134217728, ReaderQuotas = { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue } };
            }
            if (bShortTimeout)
            {
                binding.OpenTimeout = binding.SendTimeout = TimeSpan.FromSeconds(5);
            }
            WCFPresenceManagerFacadeClient client = new WCFPresenceManagerFacadeClient(binding, new EndpointAddress(sAddress));
            foreach (OperationDescription op in client.Endpoint.Contract.Operations)
            {
                DataContractSerializerOperationBehavior behavior = op.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (behavior != null)
                {
                    behavior.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
            return client;
        }

        /// <summary>Channel to the presence sync facade of the presence manager on the given host.</summary>
        internal static IWCFPresenceSyncFacade GetPresenceSyncFacade(string sHost)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 134217728, ReaderQuotas = { MaxStringContentLength = int.MaxValue, MaxArrayLength = int.MaxValue } };
            return ChannelFactory<IWCFPresenceSyncFacade>.CreateChannel(binding,
                new EndpointAddress(string.Format("net.tcp://{0}:{1}/IpPbxSrv/WCFPresenceSyncFacadeImpl", sHost, PresMgrTcpPort)));
        }

        internal static void Close(object channel)
        {
            ICommunicationObject communication = channel as ICommunicationObject;
            if (communication == null)
            {
                return;
            }
            try
            {
                communication.Close();
            }
            catch (Exception)
            {
                communication.Abort();
            }
        }
    }
}
