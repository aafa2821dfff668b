/*
 * WCF session facade for clients that watch presentities, plus test helpers. A subscribe call
 * looks up the presentity context and takes the client's callback channel from the current call.
 * It wraps both in a CallbackSubscription and enqueues that on the context. The returned
 * Subscription's id goes back into the wrapper, and the subscription is registered with the
 * presence manager, so a failing callback can later find and remove it on a pool thread. The other
 * methods register a test device, check a number, and reset the presence manager.
 */
using System;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.WCFFacades.interfaces;
using IpPbxPresMgrSubs;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.WCFFacades
{
    /// <summary>
    /// The subscriber facade for WCF clients: a client subscribes for presentities and receives
    /// a PIDF document of the presentity on its callback channel at each state change.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class WCFSubscriberFacadeImpl : ISubscriberFacade
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.V_PRESENCEMANAGER, typeof(WCFSubscriberFacadeImpl));

        public void SubscribeForUserState(QualilifiedEntityID entityID)
        {
            ClassTrace.TraceInfo("SubscribeForUserState", "({0})", entityID);
            try
            {
                PresenceManager cPresMgr = PresenceManager.GetPresentitiyManager();
                PresentitiyContext cContext = cPresMgr.GetPresentityContext(entityID);
                // The callback channel can only be taken while the subscribe call is running,
                // because OperationContext.Current belongs to that call.
                INotifyCallback callback = OperationContext.Current.GetCallbackChannel<INotifyCallback>();
                CallbackSubscription cCallbackSubscription = new CallbackSubscription(entityID, cContext, callback);
                Subscription cSubscription = cContext.EnqueueSubscribe(cCallbackSubscription, int.MaxValue, new QualilifiedEntityID(0, 0, QualilifiedEntityType.None), false);
                // RefID is set only after EnqueueSubscribe has returned the subscription;
                // NotifyStatusValue later uses it to find the subscription.
                cCallbackSubscription.RefID = cSubscription.ID;
                cPresMgr.AddSubscription(cSubscription);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SubscribeForUserState", "Failed with {0}", e.Message);
                // Callers see only the message of any failure, including failures of the context
                // lookup.
                throw new FaultException(e.Message);
            }
        }

        /// <summary>A user id of a presentity registers a user device, any other id a trunk device.</summary>
        public void TestRegisterDevice(int userId, string deviceSessionId, int deviceType)
        {
            ClassTrace.TraceInfo("TestRegisterDevice", "({0},{1},{2})", userId, deviceSessionId, deviceType);
            PresenceManagerImpl cImpl = new PresenceManagerImpl();
            // Both kinds of registration get the current time as a UTC Windows file time.
            long lNow = DateTime.UtcNow.ToFileTimeUtc();
            try
            {
                // With no local site manager, or with a user id it does not contain, the id is
                // registered as a trunk device.
                if (PresentitiySiteManager.LocalPresentitySiteManager != null && PresentitiySiteManager.LocalPresentitySiteManager.Contains(userId))
                {
                    cImpl.RegisterUserDevice(userId, deviceSessionId, "Test", string.Empty, string.Empty, deviceType, string.Empty, string.Empty, false, lNow, string.Empty, string.Empty, string.Empty, string.Empty, false);
                }
                else
                {
                    cImpl.RegisterTrunkDevice(userId, deviceSessionId, string.Empty, deviceType, string.Empty, string.Empty, lNow);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("TestRegisterDevice", "Failed with {0}", e.Message);
                throw new FaultException(e.Message);
            }
        }

        public bool IsPresentity(string number)
        {
            // True when the number resolves to a presentity context; no subscription or device is
            // touched.
            return PresenceManager.GetPresentitiyManager().GetPresentityContext(number) != null;
        }

        public void Reset()
        {
            ClassTrace.TraceInfo("Reset", "()");
            PresenceManager.GetPresentitiyManager().Reset();
        }

        /// <summary>Passes the states of a subscription to the WCF client's callback channel.</summary>
        private class CallbackSubscription : ISubscription
        {
            private readonly QualilifiedEntityID m_EntityID;
            private readonly PresentitiyContext m_Context;
            private readonly INotifyCallback m_Callback;

            public CallbackSubscription(QualilifiedEntityID entityID, PresentitiyContext cContext, INotifyCallback callback)
            {
                m_EntityID = entityID;
                m_Context = cContext;
                m_Callback = callback;
            }

            public long RefID { get; set; }

            public void NotifyStatusValue(int iStatus)
            {
                try
                {
                    // The document is built from the context's state at the time of the callback.
                    m_Callback.OnNotify(m_EntityID, m_Context.CreatePresenceDoc());
                }
                catch (Exception e)
                {
                    // A client that went away ends its subscription.
                    ClassTrace.TraceWarning("NotifyStatusValue", "Callback failed: {0}", e.Message);
                    // The lookup returns null when the subscription is already gone, and then
                    // nothing more is done.
                    Subscription cSubscription = PresenceManager.GetPresentitiyManager().GetSubscription(RefID);
                    if (cSubscription != null)
                    {
                        // Removal runs on a pool thread, so this notify returns without waiting
                        // for it.
                        System.Threading.ThreadPool.QueueUserWorkItem(_ => PresenceManager.GetPresentitiyManager().RemoveSubscription(cSubscription));
                    }
                }
            }

            /// <summary>
            /// An unsubscribe started by the notifier does nothing for these clients.
            /// </summary>
            public void UnSubscribeByNotifierWithReason(int iReason)
            {
            }
        }
    }
}
