using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SWConfigDataClientLib.Proxies.FaxServer
{
    /// <summary>
    /// Proxy of the store's fax server facade, through which the fax server and its setup call
    /// into the configuration data store.
    /// </summary>
    public class FaxServerFacade : ClientBase<IFaxServerFacade>
    {
        public FaxServerFacade(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public void Ping() => Channel.Ping();
    }

    [ServiceContract(ProtectionLevel = System.Net.Security.ProtectionLevel.None)]
    public interface IFaxServerFacade
    {
        [OperationContract]
        void Ping();
    }
}
