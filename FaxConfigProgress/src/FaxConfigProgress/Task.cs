using SWConfigDataClientLib.Proxies.FaxServer;
using SWConfigDataClientLib.Proxies.FaxServerConfig;

namespace FaxConfigProgress
{
    /// <summary>
    /// A step of the fax configuration progress, with the client library, the fax server facade
    /// and the fax server configuration it works on.
    /// </summary>
    internal abstract class Task
    {
        protected readonly SWConfigDataClientLib.LibManager LibManager;
        protected readonly FaxServerFacade FacadeFaxServer;
        protected readonly FaxServerConfigEntry EntryFaxConfig;

        protected Task(SWConfigDataClientLib.LibManager libMgr, FaxServerFacade facadeFaxServer, FaxServerConfigEntry entryFaxConfig)
        {
            LibManager = libMgr;
            FacadeFaxServer = facadeFaxServer;
            EntryFaxConfig = entryFaxConfig;
        }
    }
}
