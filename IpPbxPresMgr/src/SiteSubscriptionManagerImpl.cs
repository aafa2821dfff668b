/*
 * Exposes the COM entry points the PBX server uses to subscribe its watchers to users' states, and
 * to pass device presence documents in. Every public method does its work inside Run, which turns
 * exceptions into COMExceptions with HRESULTs. The subscribe methods first find the presentity
 * context, by user id or by number or name, and then Subscribe either ends the COM subscription
 * with a reason or enqueues a subscription on the context. In that case it stores the
 * subscription's ID in the COM object's RefID and registers it with the PresenceManager.
 * ReSubscribe and UnSubscribe later find the subscription again through that RefID. Each operation
 * fetches the PresenceManager singleton and fails once it has stopped. The intersite methods
 * always throw.
 */
using System;
using System.Runtime.InteropServices;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxPresMgr.Config;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgrSubs;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr
{
    /// <summary>
    /// The subscriptions of the PBX server's watchers to the states of users. A watcher (a local
    /// user) gets the states of a user through the COM subscription object the server hands in,
    /// if a Status signal relation lets it receive them, or if the caller ignores the relations.
    /// Without a presentity or without a relation the subscription ends at once with that reason.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class SiteSubscriptionManagerImpl : ISiteSubscriptionManager
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.V_PRESENCEMANAGER, typeof(SiteSubscriptionManagerImpl));

        public void SubscribeByUserID(int iSubscriberUserID, int iUserID, object cSubscriptionDisp, int iTimeoutInSeconds, bool bIgnoreStatusRelation)
        {
            // The original entry point never signals the alerting state.
            SubscribeByUserID2(iSubscriberUserID, iUserID, cSubscriptionDisp, iTimeoutInSeconds, bIgnoreStatusRelation, false);
        }

        public void SubscribeByUserID2(int iSubscriberUserID, int iUserID, object cSubscriptionDisp, int iTimeoutInSeconds, bool bIgnoreStatusRelation, bool bSignalAlertingState)
        {
            ClassTrace.TraceInfo("SubscribeByUserID2", "({0},{1},{2},{3},{4})", iSubscriberUserID, iUserID, iTimeoutInSeconds, bIgnoreStatusRelation, bSignalAlertingState);
            Run("SubscribeByUserID2", () =>
            {
                ISubscription iSubscription = GetSubscription(cSubscriptionDisp);
                PresentitiyContext cContext = null;
                try
                {
                    // Guid.Empty is passed as the site, and the lookup is by user id alone. An
                    // unknown user shows up as ArgumentException; it is only traced, so cContext
                    // stays null.
                    cContext = GetPresenceManager().GetPresentityContext(Guid.Empty, iUserID);
                }
                catch (ArgumentException e)
                {
                    ClassTrace.TraceInfo("SubscribeByUserID2", e.Message);
                }
                // When cContext is null, Subscribe ends the COM subscription with
                // PresentityContextNotFound instead of failing the call.
                Subscribe(iSubscriberUserID, cContext, iSubscription, iTimeoutInSeconds, bIgnoreStatusRelation, bSignalAlertingState);
            });
        }

        public void SubscribeByNameOrNumber(int iSubscriberUserID, string sNumberOrName, object cSubscriptionDisp, int iTimeoutInSeconds, bool bIgnoreStatusRelation, out int iSubscribedUserID)
        {
            // The entity type and site id are discarded; only the entity id reaches the caller.
            SubscribeByNameOrNumber2(iSubscriberUserID, sNumberOrName, cSubscriptionDisp, iTimeoutInSeconds, bIgnoreStatusRelation, false, out int _, out int _, out iSubscribedUserID);
        }

        /// <summary>The out values name the subscribed user; they are 0 when no presentity has the number or name.</summary>
        public void SubscribeByNameOrNumber2(int iSubscriberUserID, string sNumberOrName, object cSubscriptionDisp, int iTimeoutInSeconds, bool bIgnoreStatusRelation, bool bSignalAlertingState, out int iSubscribedEntityType, out int iSubscribedSiteID, out int iSubscribedEntityID)
        {
            ClassTrace.TraceInfo("SubscribeByNameOrNumber2", "({0},{1},{2},{3},{4})", iSubscriberUserID, sNumberOrName, iTimeoutInSeconds, bIgnoreStatusRelation, bSignalAlertingState);
            // The lambda cannot capture out parameters, so the results are kept in locals and
            // copied out after Run returns. If Run throws, no out value is set because the
            // exception propagates.
            int iType = 0, iSite = 0, iEntity = 0;
            Run("SubscribeByNameOrNumber2", () =>
            {
                ISubscription iSubscription = GetSubscription(cSubscriptionDisp);
                // No exception is caught here: a null result means nothing matched, and the out
                // values then stay 0.
                PresentitiyContext cContext = GetPresenceManager().GetPresentityContext(sNumberOrName);
                if (cContext != null)
                {
                    iType = (int)QualilifiedEntityType.User;
                    iSite = cContext.iSiteID;
                    iEntity = cContext.UserID;
                }
                Subscribe(iSubscriberUserID, cContext, iSubscription, iTimeoutInSeconds, bIgnoreStatusRelation, bSignalAlertingState);
            });
            iSubscribedEntityType = iType;
            iSubscribedSiteID = iSite;
            iSubscribedEntityID = iEntity;
        }

        public void ReSubscribe(object cSubscriptionDisp)
        {
            Run("ReSubscribe", () =>
            {
                // The RefID set by Subscribe links the COM object back to the subscription held by
                // the PresenceManager.
                Subscription cSubscription = GetPresenceManager().GetSubscription(GetSubscription(cSubscriptionDisp).RefID);
                // A missing or invalid subscription becomes E_INVALIDARG through Run. Otherwise
                // the method returns without any further action here.
                if (cSubscription == null || !cSubscription.IsValid)
                {
                    throw new ArgumentException("Subscription not found");
                }
            });
        }

        public void UnSubscribe(object cSubscriptionDisp)
        {
            Run("UnSubscribe", () =>
            {
                PresenceManager cPresMgr = GetPresenceManager();
                Subscription cSubscription = cPresMgr.GetSubscription(GetSubscription(cSubscriptionDisp).RefID);
                // An unknown RefID is ignored, so unsubscribing twice does not fail.
                if (cSubscription != null)
                {
                    cPresMgr.RemoveSubscription(cSubscription);
                }
            });
        }

        public void UnSubscribeAll()
        {
            Run("UnSubscribeAll", () => GetPresenceManager().RemoveAllSubscriptions());
        }

        /// <summary>A presence document of a device goes to its user as a publication.</summary>
        public void ReceivePresencePublication(int iUserID, uint uiDeviceID, string sPresencePublicationDocument)
        {
            Run("ReceivePresencePublication", () =>
                GetPresenceManager().GetPresentityContext(Guid.Empty, iUserID).EnqueuePublication(DateTime.MaxValue, sPresencePublicationDocument));
        }

        /// <summary>Intersite presence runs over the WCF presence sync facade, not over COM subscriptions.</summary>
        public void SubscribeIntersiteSyncData(string sSourceHost, object cSubscriptionDisp, int iTimeoutInSeconds)
        {
            // All three intersite methods throw the same HRESULT. Run is not used for them, so
            // nothing is traced.
            throw new COMException("Intersite data is synchronised over the WCF presence sync facade", unchecked((int)0x80004001));
        }

        public void SubscribeIntersitePresence(Guid gAddressedSiteID, string sAddressedHost, string sSourceHost, object cIntersiteSubscriptionDisp, int iTimeoutInSeconds)
        {
            throw new COMException("Intersite presence is synchronised over the WCF presence sync facade", unchecked((int)0x80004001));
        }

        public void ReSubscribeIntersite(object cIntersiteSubscriptionDisp)
        {
            throw new COMException("Intersite presence is synchronised over the WCF presence sync facade", unchecked((int)0x80004001));
        }

        private static void Subscribe(int iSubscriberUserID, PresentitiyContext cContext, ISubscription iSubscription, int iTimeoutInSeconds, bool bIgnoreStatusRelation, bool bSignalAlertingState)
        {
            PresenceManager cPresMgr = GetPresenceManager();
            // The subscriber is always treated as a user of the local site.
            QualilifiedEntityID cSubscriberID = new QualilifiedEntityID(PresentitiySiteManager.LocalPresentitySiteManager.iSiteID, iSubscriberUserID, QualilifiedEntityType.User);
            // Each early return ends the COM subscription with a reason and registers nothing with
            // the PresenceManager.
            if (cContext == null)
            {
                iSubscription.UnSubscribeByNotifierWithReason((int)EUnsubscribeReason.PresentityContextNotFound);
                return;
            }
            // The relation is checked from the watcher's side: the subscriber must be allowed to
            // receive Status from the target user. bIgnoreStatusRelation skips this check.
            if (!bIgnoreStatusRelation && !cPresMgr.SignalRelationManager.IsUserAAllowedToReceiveStatusFromUserB(cSubscriberID, cContext.GetEntityID(), SignalType.Status))
            {
                ClassTrace.TraceInfo("Subscribe", "No Status signalling from user {0} to user {1} configured", cContext.GetEntityID(), cSubscriberID);
                iSubscription.UnSubscribeByNotifierWithReason((int)EUnsubscribeReason.NoRequiredRelationFound);
                return;
            }
            Subscription cSubscription = cContext.EnqueueSubscribe(iSubscription, iTimeoutInSeconds, cSubscriberID, bSignalAlertingState);
            // RefID is set before the subscription is registered, because ReSubscribe and
            // UnSubscribe locate the subscription only through this value.
            iSubscription.RefID = cSubscription.ID;
            cPresMgr.AddSubscription(cSubscription);
        }

        private static PresenceManager GetPresenceManager()
        {
            PresenceManager cPresMgr = PresenceManager.GetPresentitiyManager();
            // A stopped manager throws SystemException, which Run reports as E_FAIL.
            if (cPresMgr.Stopped)
                throw new SystemException("PresenceManager stopped");
            return cPresMgr;
        }

        private static ISubscription GetSubscription(object cSubscriptionDisp)
        {
            // A null argument and an object of the wrong type are both rejected. The COMException
            // passes through Run unchanged, as E_INVALIDARG.
            ISubscription iSubscription = cSubscriptionDisp as ISubscription;
            if (iSubscription == null)
            {
                throw new COMException("Argument cSubscriptionDisp is null or from invalid type", Hresult.E_INVALIDARG);
            }
            return iSubscription;
        }

        /// <summary>Same error pattern as the presence manager: ArgumentException gives E_INVALIDARG, others E_FAIL.</summary>
        private static void Run(string sMethod, Action action)
        {
            try
            {
                action();
            }
            catch (COMException)
            {
                ClassTrace.TraceError(sMethod, "Failed");
                throw;
            }
            catch (ArgumentException ex)
            {
                ClassTrace.TraceError(sMethod, "Failed with {0}", ex.Message);
                throw new COMException(ex.Message, Hresult.E_INVALIDARG);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(sMethod, "Failed with {0}", ex.Message);
                // The full exception goes to the trace only at verbose level. The COMException
                // message always carries the type, message and stack trace.
                if (ClassTrace.TraceSwitch.TraceVerbose)
                    ClassTrace.TraceException(ex, true);
                throw new COMException(string.Format("Exception: {0} with {1} at {2}", ex.GetType().Name, ex.Message, ex.StackTrace), Hresult.E_FAIL);
            }
        }
    }
}
