using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbx.Configuration.Model.Entities;

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    /// <summary>
    /// Proxy of the global configuration facade.
    /// </summary>
    public partial class GlobalConfigEnum : ClientBase<IGlobalConfigEnum>
    {
        public GlobalConfigEnum(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public RemoteConnectorConfig GetRemoteConnectorConfig() => Channel.GetRemoteConnectorConfig();

        public void SaveRemoteConnectorConfig(RemoteConnectorConfig config) => Channel.SaveRemoteConnectorConfig(config);
    }

    /// <summary>
    /// Proxy of the server facade.
    /// </summary>
    public class IppbxServerFacade : ClientBase<IIppbxServerFacade>
    {
        public IppbxServerFacade(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>The store sends the name of its server type; "Cloud" is the server licensed online (the licence server checks it).</summary>
        public ServerType GetCurrentServerType()
        {
            return Channel.GetCurrentServerType() == "Cloud" ? ServerType.SWIXOnDns : ServerType.Unknown;
        }
    }

    /// <summary>
    /// Global configuration items of the store.
    /// </summary>
    public partial class GlobalConfigItems
    {
        public GlobalConfigItems(ServerType serverType)
        {
            ServerType = serverType;
        }

        public ServerType ServerType { get; }
    }

    /// <summary>
    /// Kind of licensing the server runs with: SWIXOnDns is online licensing, which the provided
    /// DNS names need; Unknown is any other kind (licence file, hosted tenant, ...).
    /// </summary>
    public enum ServerType
    {
        Unknown,
        SWIXOnDns
    }
}
