/*
 * Builds a presence-configuration routing entry whose inherited fields are set directly from the
 * constructor arguments. The assignment order differs from the parameter order, which has no
 * effect.
 */
namespace RenviLix.PresMgr.Transport
{
    class TRoutingServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TRouting
    {
        public TRoutingServerImpl(int iDestinationSiteID, int iRoutingSiteID, int iRoutingPortID, int iHopCount, string callbackIpAddress)
        {
            m_iDestinationSiteID = iDestinationSiteID;
            m_iRoutingSiteID = iRoutingSiteID;
            m_iHopCount = iHopCount;
            m_iRoutingPortID = iRoutingPortID;
            m_sCallbackIpAddress = callbackIpAddress;
        }
    }
}
