/*
 * Defines a task that imports fax jobs. Its constructor passes the library manager, CDS facade and
 * fax server configuration straight to the FaxConfigProgress.Task base constructor. The class also
 * keeps its own counters and references, but the constructor assigns none of these fields itself.
 */
using System.Linq;
using SWConfigDataClientLib.Proxies.FaxServerConfig;
using SWConfigDataClientLib.Proxies.FaxServer;

/// <summary>
/// Imports faxjob files from old to new folders.
/// </summary>
class Task_ImportFaxJobs : FaxConfigProgress.Task
{
    #region Construction/Destruction

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="libMgr">Contains references to the SWConfigDataClientLib.</param>
    /// <param name="facadeFaxServer">Used to call into the CDS.</param>
    /// <param name="entryFaxConfig">Fax server configuration.</param>
    public Task_ImportFaxJobs(SWConfigDataClientLib.LibManager libMgr, FaxServerFacade facadeFaxServer,
        FaxServerConfigEntry entryFaxConfig)
        : base(libMgr, facadeFaxServer, entryFaxConfig)
    {
    }

    #endregion

    #region Member Variables

    /// <summary>
    /// Both counters start at zero, because C# sets int fields to 0 and the constructor leaves them
    /// unchanged.
    /// </summary>
    int m_iFaxJobs; // faxjobs imported
    int m_iIgnoredFaxJobs; // faxjobs ignored
    SWConfigDataClientLib.LibManager m_libMgr; // contains all references to the SWConfigDataClientLib
    FaxServerConfigEntry m_entryFaxConfig; // fax server configuration
    FaxServerFacade m_facadeFaxServer; // used to call into the CDS
    string m_strQueuePath;

    #endregion
}
