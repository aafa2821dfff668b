/*
 * Command objects that capture a presentity context plus the arguments of one operation, so that
 * the operation runs later when PerformAction is called. PerformAction forwards to a synchronous
 * method on the context, or on a site manager for the status-broadcast action. Publication-derived
 * actions inherit a stored expiration date. The device, mobile-device and speaking-state actions
 * pass DateTime.MaxValue to it and override PerformAction without reading it. Nothing is computed
 * at construction; every argument is stored as given and used only when PerformAction runs.
 */
using System;

namespace IpPbxPresMgr.PresentityManagement.ActionItems
{
    internal abstract class SiteManagerActionItem : ActionItem
    {
        /// <summary>
        /// Stores the context that derived PerformAction overrides call into. It may be null,
        /// because SendAllStatusInformationAction passes null here.
        /// </summary>
        protected SiteManagerActionItem(PresentitiyContext presentityContext)
        {
            m_PresentityContext = presentityContext;
        }

        /// <summary>
        /// Runs the captured operation. Each shown override makes one synchronous call per
        /// invocation.
        /// </summary>
        internal abstract void PerformAction();
        protected PresentitiyContext m_PresentityContext;
    }

    internal class SubscribeAction : SiteManagerActionItem
    {
        private Subscription m_Subscription;

        public SubscribeAction(PresentitiyContext presentityContext,
                               Subscription subscription)
                               : base(presentityContext)
        {
            m_Subscription = subscription;
        }

        internal override void PerformAction()
        {
            m_PresentityContext.SubscribeSync(m_Subscription);
        }
    }

    internal class RemoveInvalidSubscriptionsAction : SiteManagerActionItem
    {
        private long m_lSubsID;
        /// <summary>
        /// Chooses between removing one subscription by ID and removing every invalid subscription.
        /// Only the constructor sets it, so one instance always performs the same kind of removal.
        /// </summary>
        private bool m_bSingleSub;
        public RemoveInvalidSubscriptionsAction(PresentitiyContext presentityContext,
            long lSubsID)
            : base(presentityContext)
        {
            m_lSubsID = lSubsID;
            // Single-ID mode: PerformAction passes m_lSubsID to RemoveInvalidSubscriptionSync.
            m_bSingleSub = true;
        }

        public RemoveInvalidSubscriptionsAction(PresentitiyContext presentityContext)
            : base(presentityContext)
        {
            // m_lSubsID is not read when m_bSingleSub is false, so this value never reaches the
            // context. Subscription IDs start at Int64.MinValue + 1 after the first
            // Interlocked.Increment, so it also differs from every issued ID until that counter
            // wraps.
            m_lSubsID = Int64.MinValue;
            m_bSingleSub = false;
        }
        internal override void PerformAction()
        {
            if (m_bSingleSub)
            {
                m_PresentityContext.RemoveInvalidSubscriptionSync(m_lSubsID);
            }
            else
            {
                m_PresentityContext.RemoveInvalidSubscriptionsSync();
            }
        }
    }

    internal class SendAllStatusInformationAction : SiteManagerActionItem
    {
        private int m_iPortID;
        private PresentitiySiteManager m_cSiteManager;

        /// <summary>
        /// The base receives null, so m_PresentityContext is null in this class. PerformAction
        /// relies only on the site manager and the port ID.
        /// </summary>
        public SendAllStatusInformationAction(PresentitiySiteManager cSiteManager,
                               int iPortID)
            : base(null)
        {
            m_iPortID = iPortID;
            m_cSiteManager = cSiteManager;
        }

        internal override void PerformAction()
        {
            m_cSiteManager.SendInterSiteStatusOfAllUsersSync(m_iPortID);
        }
    }

    internal class NotifyAction : SiteManagerActionItem
    {
        private Subscription m_cSubscription;

        /// <summary>
        /// Leaves the subscription null, so NotifySync receives null. What the context does with
        /// null is decided there.
        /// </summary>
        public NotifyAction(PresentitiyContext presentityContext)
            : base(presentityContext)
        {
            m_cSubscription = null;
        }

        public NotifyAction(PresentitiyContext presentityContext, Subscription cSubscription)
            : base(presentityContext)
        {
            m_cSubscription = cSubscription;
        }
        
        internal override void PerformAction()
        {
            m_PresentityContext.NotifySync(m_cSubscription);
        }
    }

    internal class UnSubscribeAction : SiteManagerActionItem
    {
        private Subscription m_Subscription;

        public UnSubscribeAction(PresentitiyContext presentityContext,
                               Subscription subscription)
                               : base(presentityContext)
        {
            m_Subscription = subscription;
        }

        internal override void PerformAction()
        {
            m_PresentityContext.SubscribeSync(m_Subscription);
        }
    }

    internal class PublicateAction : SiteManagerActionItem
    {
        public PublicateAction(PresentitiyContext presentityContext,
                               System.DateTime expirationDate)
                               : base(presentityContext)
        {
            ExpirationDate = expirationDate;
        }

        internal override void PerformAction()
        {
            // Builds a new Publication with type None and the stored expiration date on each call,
            // so running the action twice hands two separate Publication objects to PublicateSync.
            m_PresentityContext.PublicateSync(new Publication(IpPbxCDSSharedServiceLib.Interfaces.PresMgr.ERegLessPublicationType.None, ExpirationDate));
        }

        /// <summary>
        /// Set once by the constructor and read by this class and by RegLessPublicateAction. The
        /// device and state actions below pass DateTime.MaxValue and never read it.
        /// </summary>
        protected DateTime ExpirationDate;
    }

    internal class RegLessPublicateAction : PublicateAction
    {
        public RegLessPublicateAction(PresentitiyContext presentityContext,
            System.DateTime expirationDate, IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication publication)
            : base(presentityContext, expirationDate)
        {
            _regLessPublication = publication;
        }

        internal override void PerformAction()
        {
            // Wraps the captured TRegLessPublication with the inherited expiration date instead of
            // sending the None-type publication the base builds.
            m_PresentityContext.PublicateSync(new RegLessPublication(_regLessPublication, ExpirationDate));
        }

        readonly IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts.TRegLessPublication _regLessPublication;
    }

    internal class RegisterUserDeviceAction : PublicateAction
    {
        /// <summary>
        /// Derives from PublicateAction but overrides PerformAction to add a device. The MaxValue
        /// expiration handed to the base is therefore never used.
        /// </summary>
        public RegisterUserDeviceAction(PresentitiyContext presentityContext,
            string strDeviceSessionID,
            IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TUserDevice tUserDevice)
            : base(presentityContext, System.DateTime.MaxValue)
        {
            m_sDeviceSessionID = strDeviceSessionID;
            m_tUserDevice = tUserDevice;
        }

        internal override void PerformAction()
        {
            // The session ID and TUserDevice are the objects given to the constructor, so a change
            // the caller makes to that TUserDevice before this runs is what AddUserDeviceSync
            // sees.
            m_PresentityContext.AddUserDeviceSync(m_sDeviceSessionID, m_tUserDevice, false);
        }

        private string m_sDeviceSessionID;
        private IpPbxCDSSharedServiceLib.PresMgr.DataContracts.TUserDevice m_tUserDevice;
    }

    internal class UnregisterAllMobileDevicesAction : PublicateAction
    {
        /// <summary>
        /// Captures only the context. PerformAction removes all mobile devices of that context in
        /// one call.
        /// </summary>
        public UnregisterAllMobileDevicesAction(PresentitiyContext presentityContext)
            : base(presentityContext, System.DateTime.MaxValue)
        {
        }

        internal override void PerformAction()
        {
            m_PresentityContext.RemoveAllMobileDevicesSync();
        }
    }

    internal class UnregisterUserDeviceAction : PublicateAction
    {
        public UnregisterUserDeviceAction(PresentitiyContext presentityContext,
            string strDeviceSessionID)
            : base(presentityContext, System.DateTime.MaxValue)
        {
            m_strDeviceSessionID = strDeviceSessionID;
        }

        internal override void PerformAction()
        {
            m_PresentityContext.RemoveUserDeviceSync(m_strDeviceSessionID, false);
        }

        private string m_strDeviceSessionID;
    }

    internal class SetSpeakingStateAction : PublicateAction
    {
        public SetSpeakingStateAction(PresentitiyContext presentityContext,
                            string strDeviceSessionID, IpPbxCDSSharedServiceLib.CommonModules.SimpleUserCallState eState)
            : base(presentityContext, System.DateTime.MaxValue)
        {
            m_eState = eState;
            m_strDeviceSessionID = strDeviceSessionID;
        }
        internal override void PerformAction()
        {
            // Sends the state captured at construction, so the context receives the state as it
            // was when the action was created, not when the action runs.
            m_PresentityContext.SetInternalUserStateSync(m_strDeviceSessionID, m_eState, false);
        }
        private string m_strDeviceSessionID;
        private IpPbxCDSSharedServiceLib.CommonModules.SimpleUserCallState m_eState;
    }
}
