/*
 * Builds a presence-configuration trunk entry by copying each constructor argument into the
 * matching inherited field.
 */
using IpPbxCDSSharedServiceLib.Interfaces.Infrastructure;

namespace RenviLix.PresMgr.Transport
{
    class TTrunkServerImpl : IpPbxCDSSharedServiceLib.CDS.DataContracts.TPresenceConfiguration.TTrunk
    {
        public TTrunkServerImpl(int iPortID,
                                string sName,
                                string sMaster,
                                string sStandBy,
                                bool bUseForPresenceData,
                                bool bUseForSendingAvatarBitmaps
                                )
        {
            m_iPortID = iPortID;
            m_sRemoteMaster = sMaster;
            m_sRemoteStandby = sStandBy;
            m_sName = sName;
            m_bUseForPresenceData = bUseForPresenceData;
            // Parameter and field names differ here. The avatar-bitmap flag goes into
            // m_bUseUpdateBitmaps, and sMaster and sStandBy go into the remote master and remote
            // standby fields.
            m_bUseUpdateBitmaps = bUseForSendingAvatarBitmaps;
        }
    }
}
