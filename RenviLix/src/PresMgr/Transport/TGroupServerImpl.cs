namespace RenviLix.PresMgr.Transport
{
    /// <summary>
    /// Server-side group contract; the constructor only fills the inherited fields.
    /// </summary>
    class TGroupServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TGroup
    {
        public TGroupServerImpl(int iSiteID, string sName, string[] asNumbers, int iGroupID, int[] aiMembers)
        {
            m_iSiteID = iSiteID;
            m_sName = sName;
            m_asNumbers = asNumbers;
            m_iGroupID = iGroupID;
            m_aiMembers = aiMembers;
        }
    }
}
