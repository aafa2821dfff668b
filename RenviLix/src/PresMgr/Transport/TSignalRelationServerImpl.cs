using SWConfigDataLib.Datamanager;

namespace RenviLix.PresMgr.Transport
{
    /// <summary>
    /// Server-side signal relation contract, filled from a signal relation of the sync manager's data set;
    /// a source or target that is no user (group) stays null.
    /// </summary>
    class TSignalRelationServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TSignalRelation
    {
        public TSignalRelationServerImpl(DataSetSyncManager.SignalRelationsRow row)
        {
            m_iSiteID = row.SiteId;
            m_iUserID = row.IsUserIdNull() ? (int?)null : row.UserId;
            m_iGroupID = row.IsGroupIdNull() ? (int?)null : row.GroupId;
            m_iType = row.Type;
            m_iSignalToSiteID = row.SignalToSiteId;
            m_iSignalToUserID = row.IsSignalToUserIdNull() ? (int?)null : row.SignalToUserId;
            m_iSignalToGroupID = row.IsSignalToGroupIdNull() ? (int?)null : row.SignalToGroupId;
        }
    }
}
