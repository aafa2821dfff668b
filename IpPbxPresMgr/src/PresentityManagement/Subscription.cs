/*
 * Subscriptions link a watcher, identified by SubscriberID, to a presentity context and deliver
 * state through an ISubscription COM object. Each instance takes a process-unique ID from a shared
 * counter and starts valid. Notify sends a state only while valid and only when it differs from
 * the last state sent. Unsubscribe flips validity once, informs and releases the COM object, and
 * asks the context to drop the subscription by ID. Both run under the per-instance m_Sync lock.
 * The busy-callback variant rewrites Busy to ActiveInternal while the watched user is alerting,
 * then delegates to the base Notify.
 */
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Enumerations;
using IpPbxPresMgrSubs;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace IpPbxPresMgr.PresentityManagement
{
    internal abstract class Subscription
    {
        public Subscription(PresentitiyContext PresentityContext,
                            int iTimeOutInSeconds,
                            QualilifiedEntityID SubscriberID)
        {
            m_PresentityContext = PresentityContext;
            // An absolute deadline based on local time; for example, 3600 seconds gives a date one
            // hour after construction.
            m_dTimeOutDate = DateTime.Now.AddSeconds(iTimeOutInSeconds);
            // Interlocked.Increment returns the new value, so the first ID is Int64.MinValue + 1,
            // and IDs stay unique across threads until the counter wraps.
            m_iSubscriptionID = Interlocked.Increment(ref ms_NextSubscriptionID);
            m_bValid = true;
            m_Sync = new object();
            m_SubscriberID = SubscriberID;
            m_eUnsubscribeReason = EUnsubscribeReason.Unknown;
        }

        public abstract void Notify(RichUserState status);
        public abstract bool Unsubscribe(EUnsubscribeReason reason);
        /// <summary>
        /// Write-only. Unsubscribe overwrites this field with its own argument before sending it,
        /// so a value set here is not what gets reported.
        /// </summary>
        public EUnsubscribeReason UnsubscribeReason { set { m_eUnsubscribeReason = value; } }

        public QualilifiedEntityID SubscriberID
        {
            get
            {
                return m_SubscriberID;
            }
        }
        public long ID
        {
            get
            {
                return m_iSubscriptionID;
            }
        }

        public bool IsValid
        {
            get
            {
                return m_bValid;
            }
        }

        #region static calls and attributes
        protected static long ms_NextSubscriptionID = Int64.MinValue;
        protected static STraceInfo ClassTrace = new STraceInfo(TraceModules.V_PRESENCEMANAGER, typeof(Subscription));
        #endregion
        protected DateTime m_dTimeOutDate;
        protected long m_iSubscriptionID;
        protected bool m_bValid;
        protected object m_Sync;
        protected PresentitiyContext m_PresentityContext;
        protected QualilifiedEntityID m_SubscriberID;
        protected EUnsubscribeReason m_eUnsubscribeReason;
    }

    internal class SubscriptionForSimpleState : Subscription
    {
        public SubscriptionForSimpleState(
            PresentitiyContext cPresentityContext,
            ISubscription iSubscription,
            int iTimeOutInSeconds,
            QualilifiedEntityID SubscriberID)
            : base(cPresentityContext, iTimeOutInSeconds, SubscriberID)
        {
            m_iSubscription = iSubscription;
            // Starting from UnknownState means the first Notify with any other state is always
            // sent, while a first Notify with UnknownState itself is suppressed.
            m_LastNotifiedUserState = RichUserState.UnknownState;
        }

        public override void Notify(RichUserState status)
        {
            lock (m_Sync)
            {
                if (m_bValid)
                {
                    // Suppresses repeats; for example, Busy followed by Busy produces one
                    // notification.
                    if (status != m_LastNotifiedUserState)
                    {
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceVerbose("Notify",
                                                    "User: {0}, Subs: {1:X}, new Status: {2}, old Status: {3} valid {4}",
                                                    m_PresentityContext.GetEntityID(),
                                                    m_iSubscriptionID,
                                                    status,
                                                    m_LastNotifiedUserState,
                                                    m_bValid);
                        }
                        // The counters are optional. When present, each sent notification adds 1
                        // to the notify counter and 2 to the data counter.
                        if (PresenceManager.ms_NotifyPerSecondsCounter != null)
                        {
                            PresenceManager.ms_NotifyPerSecondsCounter.Increment();
                            PresenceManager.ms_NotifyDataPerSecondsCounter.IncrementBy(2);
                        }
                        // Offline is sent as the integer 3; every other state is sent as its own
                        // enum value.
                        m_iSubscription.NotifyStatusValue(status == RichUserState.Offline ? 3 : (int)status);
                        // Recorded only after the COM call returns, so if NotifyStatusValue
                        // throws, the next Notify with the same state tries again.
                        m_LastNotifiedUserState = status;
                    }
                }
            }
        }

        public override bool Unsubscribe(EUnsubscribeReason reason)
        {
            // The unlocked pre-check skips the lock for subscriptions that are already invalid.
            // The check is repeated under m_Sync so that exactly one caller proceeds and returns
            // true; every later call returns false.
            if (m_bValid)
            {
                lock (m_Sync)
                {
                    if (m_bValid)
                    {
                        m_eUnsubscribeReason = reason;
                        m_bValid = false;
                        int refCount;
                        // Taken before the release because GetIUnknownForObject adds a reference.
                        // That keeps the native object alive until Marshal.Release below, whose
                        // return value is the remaining count that gets traced.
                        IntPtr punk = Marshal.GetIUnknownForObject(m_iSubscription);
                        ClassTrace.TraceVerbose("Unsubscribe", "{0:X}", m_iSubscriptionID);
                        try
                        {
                            // Failures here and in FinalReleaseComObject are only traced, so
                            // cleanup continues and the method still returns true.
                            m_iSubscription.UnSubscribeByNotifierWithReason((int)m_eUnsubscribeReason);
                        }
                        catch (Exception er)
                        {
                            ClassTrace.TraceWarning("Unsubscribe", string.Format("UnSubscribeByNotifierWithReason failed {0:X}: {1}", m_iSubscriptionID, er.Message));
                        }
                        try
                        {
                            Marshal.FinalReleaseComObject(m_iSubscription);
                        }
                        catch (Exception er)
                        {
                            ClassTrace.TraceWarning("Unsubscribe", string.Format("FinalReleaseComObject failed {0}: {1}", m_iSubscription.ToString(), er.Message));
                        }
                        m_iSubscription = null;
                        // Must run before the context field is nulled on the next line. From here
                        // on, Notify on this instance sends nothing because m_bValid is false.
                        m_PresentityContext.EnqueueRemoveInvalidSubscriptions(m_iSubscriptionID);
                        m_PresentityContext = null;
                        refCount = Marshal.Release(punk);
                        // The trace level depends on whether the remaining count matches what the
                        // reason expects: 3 for Unknown, and 0 for Shutdown and
                        // SubbscriberHasNoDevices. Any other reason is traced as info without a
                        // check.
                        switch (m_eUnsubscribeReason)
                        {
                            case EUnsubscribeReason.Unknown:
                                if (refCount == 3)
                                {
                                    ClassTrace.TraceInfo("Unsubscribe", "{0:X}, Reason: {1}, RefCount: {2} (should be 3), Type: {3}", m_iSubscriptionID, m_eUnsubscribeReason.ToString(), refCount, GetType().Name);
                                }
                                else
                                {
                                    ClassTrace.TraceWarning("Unsubscribe", "{0:X}, Reason: {1}, RefCount: {2} (should be 3), Type: {3}", m_iSubscriptionID, m_eUnsubscribeReason.ToString(), refCount, GetType().Name);
                                }
                                break;
                            case EUnsubscribeReason.Shutdown:
                            case EUnsubscribeReason.SubbscriberHasNoDevices:
                                if (refCount == 0)
                                {
                                    ClassTrace.TraceInfo("Unsubscribe", "{0:X}, Reason: {1}, RefCount: {2} (should be 0), Type: {3}", m_iSubscriptionID, m_eUnsubscribeReason.ToString(), refCount, GetType().Name);
                                }
                                else
                                {
                                    ClassTrace.TraceWarning("Unsubscribe", "{0:X}, Reason: {1}, RefCount: {2} (should be 0), Type: {3}", m_iSubscriptionID, m_eUnsubscribeReason.ToString(), refCount, GetType().Name);
                                }
                                break;

                            default:
                                ClassTrace.TraceInfo("Unsubscribe", "{0:X}, Reason: {1}, RefCount: {2}, Type: {3}", m_iSubscriptionID, m_eUnsubscribeReason.ToString(), refCount, GetType().Name);
                                break;
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        protected RichUserState m_LastNotifiedUserState;
        /// <summary>
        /// Set to null by Unsubscribe after FinalReleaseComObject, so it is only usable while
        /// m_bValid is true.
        /// </summary>
        protected ISubscription m_iSubscription;
    }

    internal class CallbackOnBusySubscription : SubscriptionForSimpleState
    {
        public CallbackOnBusySubscription(
            PresentitiyContext cPresentityContext,
            ISubscription iSubscription,
            int iTimeOutInSeconds,
            QualilifiedEntityID SubscriberID)
            : base(cPresentityContext, iSubscription, iTimeOutInSeconds, SubscriberID)
        {
        }

        public override void Notify(RichUserState status)
        {
            lock (m_Sync)
            {
                // The order of the && terms matters. m_PresentityContext is null after
                // Unsubscribe, but m_bValid is false by then, so the context is never read.
                if (m_bValid && status == RichUserState.Busy && m_PresentityContext.LastUserStatusInclAlerting == RichUserState.Alerting)
                {
                    ClassTrace.TraceInfo("Notify", "SubscriptionOnBusy modify status to ActiveInternal because user status is Alerting");
                    status = RichUserState.ActiveInternal;
                }
                // base.Notify takes m_Sync again. Monitor locks are reentrant, so the nested lock
                // is allowed, and the rewritten status is what base.Notify compares against the
                // last state sent.
                base.Notify(status);
            }
        }
    }

}
