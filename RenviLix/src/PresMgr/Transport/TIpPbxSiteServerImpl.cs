using SWConfigDataLib.Datamanager;

namespace RenviLix.PresMgr.Transport
{
    /// <summary>
    /// Server-side site contract, filled from a connected site of the sync manager's data set.
    /// </summary>
    class TIpPbxSiteServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TIpPbxSite
    {
        public TIpPbxSiteServerImpl(DataSetSyncManager.ConnectedSitesRow siteRow)
        {
            m_gSiteID = siteRow.SiteGUID;
            m_iSiteID = siteRow.ConnectedIpPbxID;
            m_sServerHost = siteRow.MasterServer;
            m_sStandbyServerHost = siteRow.StandbyServer;
            m_sSipRealm = siteRow.SIPRealm;
        }
    }
}
