using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
    /// <summary>
    /// Queued action that takes a state another site sent for one of its users.
    /// </summary>
    internal class SetExternalUserStateAction : SiteManagerActionItem
    {
        private readonly TRichUserStatus m_tStatus;

        public SetExternalUserStateAction(PresentitiyContext presentityContext, TRichUserStatus tStatus)
            : base(presentityContext)
        {
            m_tStatus = tStatus;
        }

        internal override void PerformAction()
        {
            m_PresentityContext.SetExternalUserStateSync(m_tStatus);
        }
    }
}
