/*
 * Queues phonebook, call journal and user client data change notifications and delivers them to
 * WCF callback subscribers on background worker threads, so callers of the static Notify methods
 * only build an action and enqueue it. Start must run first: it creates the singleton that every
 * static Notify method dereferences and starts the workers that drain the queue. Each action gets
 * a process-wide id. The queue holds only ids, pendingUserNotifies holds the actions, and
 * userNotifyMap holds, per source entity and action type, the one pending action that a newer one
 * may replace. A worker dequeues an id and removes the action from both maps under
 * pendingUserNotifyLock. It then runs ProcessAction outside the lock, which calls each matching
 * subscription and removes a subscription when the call throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.CommonModules;
using Newtonsoft.Json;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Interfaces;
using RenviLix.Server.PhonebookManager;

namespace RenviLix.ChangeManagement
{
#pragma warning disable 1591
    /// <summary>
    /// CHANGE NOTIFICATION FOR WCF-CLIENTS
    ///
    ///	This concept is absolutely independet from the SWConfHost WCF notify concept by forerunning
    /// ST_TASK_InformAllSubscribers. The corresponding notification channel isn't connected with the ChangeNotificationQueue!
    /// Avoiding duplicate notifications is a task to be accomplished by the CtiProvider.
    ///
    /// This concept ensures the WCF-changeManagement-notifications are reliable even in a worst case scenario under
    /// high load situation triggering mass notifications which block each other. Even if PRE is under heavy load and clients
    /// drop complaints as first symptoms.
    ///
    /// Changes are put into a queue first. A worker-thread extract and pass the change in order to all
    /// matching WCF-clients.
    /// </summary>
    internal class UserNotifyQueue
    {
        /// <summary>
        /// Trace source for the queue and for the nested actions other than
        /// UserClientDataNotifyAction, which writes most of its output to its own trace source.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WEBSERVICE, typeof(UserNotifyQueue));
        /// <summary>
        /// Null until Start runs. The static Notify methods and the actions' ProcessAction read
        /// through it without a null check, so they need Start to have run first. Each Start call
        /// replaces it with a fresh instance.
        /// </summary>
        private static UserNotifyQueue ms_Singleton = null;

        /// <summary>
        /// Wakes a waiting worker after an enqueue or on Stop. Because this is an AutoResetEvent,
        /// one Set releases at most one waiting worker, which is why each stopping worker sets it
        /// again before it exits.
        /// </summary>
        protected AutoResetEvent m_WaitEvent;
        /// <summary>
        /// Holds the worker threads that _Start creates, one entry per thread.
        /// </summary>
        private List<Thread> m_WorkerThreads;
        /// <summary>
        /// Set by Stop. Each worker reads it only after finishing a whole pass of its loop, so
        /// stopping waits for the current wait or drain to end.
        /// </summary>
        private bool m_Stop;

        /// <summary>
        /// Holds only notify ids, in arrival order. Removing an action from pendingUserNotifies
        /// cancels it without touching this queue: the id stays queued, and the worker skips it
        /// when no action is found.
        /// </summary>
        private ConcurrentQueue<long> userNotifyQueue;

        /// <summary>
        /// Actions still waiting for delivery, keyed by NotifyID and guarded by
        /// pendingUserNotifyLock. An entry is removed when a worker takes the action or when a
        /// newer action replaces it.
        /// </summary>
        private Dictionary<long, UserNotifyAction> pendingUserNotifies;

        /// <summary>
        /// The write lock guards both dictionaries and the enqueue that follows the dictionary
        /// update. A worker takes this lock before looking up a dequeued id, so it always finds an
        /// action that was stored before its id was queued.
        /// </summary>
        private readonly ReaderWriterLockSlim pendingUserNotifyLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Per source entity, the pending replaceable action of each action type, keyed by the
        /// runtime type's Name. Only ReplaceObsoleteEvents adds entries, and the worker removes the
        /// entry when it takes the action, so an action already being delivered can no longer be
        /// replaced.
        /// </summary>
        private Dictionary<QualilifiedEntityID, Dictionary<string, UserNotifyAction>> userNotifyMap;

        /// <summary>
        /// Incremented once per added action. Decremented once per dequeued id that is delivered,
        /// fails during ProcessAction, or is skipped as replaced.
        /// </summary>
        private PerformanceCounter pendingUserNotifiesCount;
        /// <summary>
        /// Incremented by each nested action class once per successful callback.
        /// </summary>
        internal PerformanceCounter notifiesPerSecondCount;

        /// <summary>
        /// Counts pending actions dropped because a newer action of the same type for the same
        /// source entity replaced them.
        /// </summary>
        internal PerformanceCounter notifyDropsPerSecondCount;
        /// <summary>
        /// Average counter pair. The worker adds each action's milliseconds to the first counter
        /// and one to the base, and zeroes both at the start of every drain pass.
        /// </summary>
        internal PerformanceCounter averageQueueDurationCount, averageQueueDurationBase;

        /// <summary>
        /// Shared source of NotifyID values. Interlocked.Increment makes ids unique across threads,
        /// starting at 1 and rising in construction order.
        /// </summary>
        private static long sIdCounter = 0;

        /// <summary>
        /// Builds the empty queue, dictionaries and wait event, plus the five performance counters;
        /// _Start starts the workers separately. Every later use of a counter checks it for null
        /// first.
        /// </summary>
        private UserNotifyQueue()
        {
            userNotifyQueue = new ConcurrentQueue<long>();
            pendingUserNotifies = new Dictionary<long, UserNotifyAction>();
            userNotifyMap = new Dictionary<QualilifiedEntityID, Dictionary<string, UserNotifyAction>>();
            m_Stop = false;
            m_WaitEvent = new AutoResetEvent(false);

            m_WorkerThreads = new List<Thread>();

            pendingUserNotifiesCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.UserNotifyDelayCount, false);
            notifiesPerSecondCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.UserNotifySent, false);
            notifyDropsPerSecondCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.UserNotifyDroped, false);
            averageQueueDurationCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.UserNotifyAverageQueueDuration, false);
            averageQueueDurationBase = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.UserNotifyAverageQueueBase, false);
        }

        /// <summary>
        /// Picks the worker count and starts the threads. The default is a third of the processor
        /// count, rounded down and raised to at least 1: 8 processors give 2, and 2 processors give
        /// 0, which then becomes 1. A positive UserNotificationThreads setting overrides this, so a
        /// setting of 4 gives 4 workers on any machine; a setting of 0 or less keeps the default.
        /// </summary>
        private void _Start()
        {
            m_Stop = false;

            int workerCount = Environment.ProcessorCount / 3;
            // on single core environment a 0 threads gets configured. We need at least one!
            if (workerCount <= 0)
            {
                workerCount = 1;
            }

            if (Properties.Settings.Default.UserNotificationThreads > 0)
            {
                workerCount = Properties.Settings.Default.UserNotificationThreads;
            }

            for (int i = 0; i < workerCount; i++)
            {
                // New Thread objects are foreground threads by default, so these workers keep the
                // process alive until Stop lets their loops end.
                Thread thrdPurge = new Thread(new ThreadStart(worker));
                thrdPurge.Name = "WCFPhoneNotifyManager.Worker" + i;
                thrdPurge.Start();
                m_WorkerThreads.Add(thrdPurge);
            }

            ClassTrace.Trace("Start", "Started with {0} threads. (ProcessorCount {1}, Configured UserNotificationThreads: {2})", workerCount, Environment.ProcessorCount, Properties.Settings.Default.UserNotificationThreads);
        }

        /// <summary>
        /// Creates a fresh singleton and starts its workers. It must run before any Notify method
        /// is called.
        /// </summary>
        public static void Start()
        {
            ClassTrace.Trace("Start", "Starting...");
            ms_Singleton = new UserNotifyQueue();
            ms_Singleton._Start();
        }

        /// <summary>
        /// Asks the workers to end without waiting for them. Setting the event wakes one waiting
        /// worker; that worker drains whatever is queued, sees the flag, and sets the event again
        /// on its way out, which passes the wakeup on through all workers. If Start never ran, only
        /// the trace lines happen.
        /// </summary>
        public static void Stop()
        {
            ClassTrace.Trace("Stop", "Stopping");
            if (ms_Singleton != null)
            {
                ms_Singleton.m_Stop = true;
                if (ms_Singleton.m_WaitEvent != null)
                {
                    ms_Singleton.m_WaitEvent.Set();
                }
            }

            ClassTrace.Trace("Stop", "Stop");
        }

        /// <summary>
        /// Replaces the queue with an empty one. Workers read the field on every dequeue, so ids
        /// queued before the call are no longer dequeued once the swap is seen.
        /// </summary>
        public static void Clear()
        {
            ClassTrace.Trace("Clear", "()");
            // ugly solution: new queue instance!
            if (ms_Singleton != null)
            {
                ms_Singleton.userNotifyQueue = new ConcurrentQueue<long>();
            }
        }

        /// <summary>
        /// Stores the action, queues its id, then wakes one worker; a null action is ignored. With
        /// simpleStatusEvent true, an older pending action of the same type for the same
        /// SourceEntity is cancelled first, so only the newest state is delivered. With false,
        /// every action is queued. An exception inside the lock is traced and not rethrown to the
        /// caller.
        /// </summary>
        private void AddUserNotifyAction(UserNotifyAction action, bool simpleStatusEvent)
        {
            if (action != null)
            {
                pendingUserNotifyLock.EnterWriteLock();
                try
                {
                    if (simpleStatusEvent)
                    {
                        ReplaceObsoleteEvents(action);
                    }

                    pendingUserNotifies[action.NotifyID] = action;
                    userNotifyQueue.Enqueue(action.NotifyID);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("AddUserNotifyAction", "({0}) failed:", action);
                    ClassTrace.TraceException(ex);
                }
                finally
                {
                    pendingUserNotifyLock.ExitWriteLock();
                }

                if (pendingUserNotifiesCount != null)
                {
                    pendingUserNotifiesCount.Increment();
                }

                ClassTrace.TraceInfo("AddUserNotifyAction", "({0}) done", action);
                // Set after the lock is released, so the woken worker does not block on the lock
                // when it takes the action.
                m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// Runs under the write lock taken by AddUserNotifyAction. Example: status actions 5 and 7
        /// for the same entity arrive before a worker runs. Adding 7 removes 5 from
        /// pendingUserNotifies and records 7 in userNotifyMap, while the queue still holds both
        /// ids. The worker finds 5 missing, skips it as obsolete, and delivers 7. Only actions
        /// still in the map are replaced, so an action a worker has already taken is never
        /// affected.
        /// </summary>
        private void ReplaceObsoleteEvents(UserNotifyAction action)
        {
            Dictionary<string, UserNotifyAction> queueNotifies;
            if (userNotifyMap.TryGetValue(action.SourceEntity, out queueNotifies))
            {
                UserNotifyAction oldNotify;
                // Keyed by runtime type name, so actions of different subclasses for the same
                // entity never replace each other: a status change and a rich status change both
                // stay queued.
                if (queueNotifies.TryGetValue(action.GetType().Name, out oldNotify))
                {
                    pendingUserNotifies.Remove(oldNotify.NotifyID);

                    if (notifyDropsPerSecondCount != null)
                    {
                        notifyDropsPerSecondCount.Increment();
                    }
                }

                // The new action becomes the one that a later add of this type for this entity may
                // replace.
                queueNotifies[action.GetType().Name] = action;
            }
            else
            {
                // First replaceable action for this entity, so its per-type map is created here.
                queueNotifies = new Dictionary<string, UserNotifyAction>();
                queueNotifies[action.GetType().Name] = action;
                userNotifyMap[action.SourceEntity] = queueNotifies;
            }
        }

        /// <summary>
        /// Loop run by each worker thread. It waits until the queue may hold an id, drains the
        /// queue completely one action at a time, and repeats until m_Stop is seen at the end of a
        /// pass. With several workers, each dequeues ids on its own, so consecutive actions may be
        /// delivered at the same time by different threads.
        /// </summary>
        private void worker()
        {
            do
            {
                try
                {
                    long actionId;
                    // TryPeek only checks whether work exists without removing anything; the drain
                    // loop below takes the ids.
                    if (!userNotifyQueue.TryPeek(out actionId))
                    {
                        // wait with a timeout in case multiple workers exist and
                        // the actionId can't be processed because of exlusivity.
                        // In this case the other worker triggered the m_WaitEvent.Set()
                        // before this worker waited for that event!
                        m_WaitEvent.Reset();
                        // The wait lasts at most 100000 ms, then the loop runs again even if
                        // nothing was signalled. m_Stop is checked only at the end of each pass,
                        // so a worker that is busy or waiting finishes that first. The queue is
                        // checked again after Reset, which drops a Set that came before it.
                        if (!userNotifyQueue.TryPeek(out actionId))
                            m_WaitEvent.WaitOne(100000, false);
                    }

                    // Because both counters are zeroed here, the average covers only the actions
                    // delivered since the most recent reset by any worker.
                    if (averageQueueDurationCount != null)
                    {
                        // the base counter is a AverageCount64BucketBase which doesn't increase with
                        // incrementBy, it just counts the increments - so we want reset.
                        averageQueueDurationCount.RawValue = 0;
                    }

                    if (averageQueueDurationBase != null)
                    {
                        // the base counter is a AverageCount64BucketBase which doesn't increase with
                        // incrementBy, it just counts the increments - so we want reset.
                        averageQueueDurationBase.RawValue = 0;
                    }

                    // Drains until the queue is empty. Each id is handled in its own try, so one
                    // failing action does not stop the rest.
                    while (userNotifyQueue.TryDequeue(out actionId))
                    {
                        try
                        {
                            UserNotifyAction action = null;
                            // The write lock makes taking the action atomic with respect to
                            // AddUserNotifyAction, which could otherwise replace this action while
                            // it is being taken.
                            pendingUserNotifyLock.EnterWriteLock();
                            try
                            {
                                // A missing id means a newer action replaced this one, so it is
                                // only skipped. The pending counter is decremented here because
                                // continue jumps past the decrement at the end of the loop body;
                                // the finally block still releases the lock.
                                if (!pendingUserNotifies.TryGetValue(actionId, out action))
                                {
                                    ClassTrace.Trace("worker", $"obsolete action {actionId} skipped");
                                    if (pendingUserNotifiesCount != null)
                                    {
                                        pendingUserNotifiesCount.Decrement();
                                    }
                                    
                                    continue;
                                }

                                Dictionary<string, UserNotifyAction> queueNotifies;
                                // Clearing the map entry means a later add of this type for this
                                // entity queues a new action instead of cancelling this one, which
                                // is already being delivered.
                                if (userNotifyMap.TryGetValue(action.SourceEntity, out queueNotifies))
                                {
                                    queueNotifies.Remove(action.GetType().Name);
                                }

                                // After this, no dictionary refers to the action, so ProcessAction
                                // below runs on it without holding the lock.
                                pendingUserNotifies.Remove(actionId);
                            }
                            catch (Exception e)
                            {
                                ClassTrace.TraceError("worker", "Getting action by id failed: " + e.Message);
                                continue;
                            }
                            finally
                            {
                                pendingUserNotifyLock.ExitWriteLock();
                            }

                            // Delivery runs outside the lock, so slow or failing WCF callbacks do
                            // not block callers that are adding new actions.
                            action.ProcessAction();
                            // Stopping the watch after ProcessAction makes the measured span run
                            // from the action's construction to the end of delivery, not just the
                            // time spent queued.
                            action.enqueueTime.Stop();

                            ClassTrace.TraceInfo("worker", "Action done: {0}, Pending actions: {1}, Queue Duration: {2}", action, pendingUserNotifies.Count, action.enqueueTime.ElapsedMilliseconds);
                            if (averageQueueDurationCount != null)
                            {
                                // The elapsed milliseconds go into the numerator and the base gets
                                // one per action, which yields milliseconds per action. Example:
                                // actions of 40 ms and 60 ms give 100 over 2, an average of 50 ms.
                                averageQueueDurationCount.IncrementBy(action.enqueueTime.ElapsedMilliseconds);
                            }
                            if (averageQueueDurationBase != null)
                            {
                                averageQueueDurationBase.Increment();
                            }
                        }
                        catch (Exception ex)
                        {
                            ClassTrace.TraceError("worker", "Dequeue and process failed: {0}", ex.Message);
                            ClassTrace.TraceException(ex);
                        }

                        // Reached once for every dequeued id whose action was found, including
                        // when ProcessAction threw.
                        if (pendingUserNotifiesCount != null)
                        {
                            pendingUserNotifiesCount.Decrement();
                        }
                    }
                }
                catch (Exception oEx)
                {
                    // The error is only traced. The do-while then checks m_Stop and, if the flag
                    // is unset, starts the next pass.
                    ClassTrace.TraceError("worker", "Error in Queue management: {0}", oEx.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(oEx);
                    }
                }
            } while (false == m_Stop);

            // Let next worker also stop
            m_WaitEvent.Set();
            ClassTrace.Trace("worker", "stopped");
        }

        /// <summary>
        /// Const
        /// </summary>
        internal abstract class UserNotifyAction : ChangeManager.NotifyAction
        {
            /// <summary>
            /// Started in the constructor and stopped by the worker after delivery; its
            /// ElapsedMilliseconds feeds the average duration counter.
            /// </summary>
            internal Stopwatch enqueueTime;

            /// <summary>
            /// Unique, increasing id taken from the shared sIdCounter. It is the key in
            /// pendingUserNotifies and the value held in the queue.
            /// </summary>
            internal long NotifyID { get; private set; }

            /// <summary>
            /// The entity the change is about; together with the runtime type name it forms the key
            /// for replacing pending actions. Reload actions pass a default-constructed id, so all
            /// actions of one reload type share a key.
            /// </summary>
            internal QualilifiedEntityID SourceEntity { get; private set; }

            protected UserNotifyAction(SubscriptionType eType, QualilifiedEntityID sourceEntity)
                : base(eType)
            {
                this.NotifyID = Interlocked.Increment(ref sIdCounter);
                SourceEntity = sourceEntity;
                enqueueTime = new Stopwatch();
                enqueueTime.Start();
            }
        }

        /// <summary>
        /// Status
        /// </summary>
        internal class PhonebookStatusNotifyAction : UserNotifyAction
        {
            /// <summary>
            /// Captured when the action is built, so subscribers receive the time of the change
            /// rather than the time of delivery.
            /// </summary>
            private DateTime Changed = DateTime.UtcNow;
            private bool Deleted;
            private bool Created;
            private TPBXPhonebookStatusEntry2 status;

            public PhonebookStatusNotifyAction(TPBXPhonebookStatusEntry2 status, bool Deleted, bool Created)
                : base(SubscriptionType.PhoneBook, status.m_EntityID)
            {
                this.status = status;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            /// <summary>
            /// Calls OnNotifyPhoneBookStatusChanged on each PhoneBook subscription allowed to see
            /// this entity's status. A subscription without a UserID receives every status; one
            /// with a UserID is skipped when PhonebookManager refuses. allMatchCounter counts the
            /// permitted subscriptions and count the successful calls, both used only for the
            /// trace. Any exception inside the try, whether from the permission check or the
            /// callback, removes that subscription, and the loop moves on.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                int allMatchCounter = 0;
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        if (null != subscriptions[subscriptionId].UserID && false == PhonebookManager.IsUserAAllowedToReceivePhonebookStatusFromUserB(subscriptions[subscriptionId].UserID, status.m_EntityID))
                        {
                            continue;
                        }
                        allMatchCounter += 1;

                        subscriptions[subscriptionId].Callback.OnNotifyPhoneBookStatusChanged(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, Changed, Deleted, Created), status);
                        ClassTrace.TraceVerbose("PhonebookStatusNotifyAction", "OnNotifyPhoneBookStatusChanged({0}, {1}) succeeded", m_eNotifyType, status.m_EntityID);
                        count += 1;
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        // Read through the singleton because the counter belongs to the queue
                        // instance, not to the action.
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceInfo("PhonebookStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (Exception e)
                    {
                        ClassTrace.TraceWarning("PhonebookStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("PhonebookStatusNotifyAction", "Notify status changed to {0}/{1} subscribers with status relation succeeded. Overall subscribers: {2}", count, allMatchCounter, subscriptions.Count);
            }
        }

        /// <summary>
        /// UserEMail
        /// </summary>
        internal class PhonebookUserEMailAddressNotifyAction : UserNotifyAction
        {
            private DateTime Changed = DateTime.UtcNow;
            private bool Deleted;
            private bool Created;
            private TPBXPhonebookUserEmailAddressData data;

            /// <summary>
            /// SourceEntity is data.m_cUserID, so a newer e-mail change for the same user replaces
            /// a pending one.
            /// </summary>
            public PhonebookUserEMailAddressNotifyAction(TPBXPhonebookUserEmailAddressData data, bool Deleted, bool Created)
                : base(SubscriptionType.PhoneBook, data.m_cUserID)
            {
                this.data = data;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            /// <summary>
            /// Sends the e-mail address change to every PhoneBook subscription with no permission
            /// filter, unlike the status actions. A subscription whose call throws is removed.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        subscriptions[subscriptionId].Callback.OnNotifyPhoneBookUserEmailAddressChanged(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, Changed, Deleted, Created), data);
                        ClassTrace.TraceVerbose("PhonebookUserEMailAddressNotifyAction", "OnNotifyPhoneBookStatusChanged({0}, {1}) succeeded", m_eNotifyType, data.m_EntityID);
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        count += 1;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookUserEMailAddressNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookUserEMailAddressNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (System.Exception e)
                    {
                        ClassTrace.TraceWarning("PhonebookUserEMailAddressNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("PhonebookUserEMailAddressNotifyAction", "Notify EUserMailAddress changed to {0}/{1} subscribers succeeded", count, subscriptions.Count);
            }
        }

        /// <summary>
        /// Chat user id
        /// </summary>
        internal class PhonebookChatUserIdNotifyAction : UserNotifyAction
        {
            private readonly DateTime _changed = DateTime.UtcNow;
            private readonly bool _deleted;
            private readonly bool _created;
            private readonly TPBXPhonebookUserData _data;

            public PhonebookChatUserIdNotifyAction(TPBXPhonebookUserData data, bool deleted, bool created)
                : base(SubscriptionType.PhoneBook, data.m_EntityID)
            {
                _data = data;
                _deleted = deleted;
                _created = created;
            }

            /// <summary>
            /// Sends the chat user id change to every PhoneBook subscription with no filter. A
            /// subscription whose call throws is removed, and the loop continues with the next one.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                var subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                var count = 0;
                foreach (var subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        subscriptions[subscriptionId].Callback.OnNotifyPhoneBookChatUserIdChanged(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, _changed, _deleted, _created), _data);
                        ClassTrace.TraceVerbose("PhonebooChatUserIdNotifyAction", "PhonebooChatUserIdNotifyAction({0}, {1}) succeeded", m_eNotifyType, _data.m_EntityID);
                        count += 1;
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceVerbose("PhonebooChatUserIdNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("PhonebooChatUserIdNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (System.Exception e)
                    {
                        ClassTrace.TraceWarning("PhonebooChatUserIdNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("PhonebooChatUserIdNotifyAction", "Notify ChatUserId changed to {0}/{1} subscribers succeeded", count, subscriptions.Count);
            }
        }

        /// <summary>
        /// Status
        /// </summary>
        internal class PhonebookRichStatusNotifyAction : UserNotifyAction
        {
            private DateTime Changed = DateTime.UtcNow;
            private bool Deleted;
            private bool Created;
            private TPBXPhonebookRichStatusEntry status;

            public PhonebookRichStatusNotifyAction(TPBXPhonebookRichStatusEntry status, bool Deleted, bool Created)
                : base(SubscriptionType.PhoneBook, status.m_EntityID)
            {
                this.status = status;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            /// <summary>
            /// Uses the same permission rule as PhonebookStatusNotifyAction, but calls
            /// OnNotifyPhoneBookRichStatusChanged. Subscriptions without a UserID always receive
            /// the change; others receive it only when PhonebookManager allows that user to see
            /// this entity's status.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                int allMatchCounter = 0;
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        if (null != subscriptions[subscriptionId].UserID && false == PhonebookManager.IsUserAAllowedToReceivePhonebookStatusFromUserB(subscriptions[subscriptionId].UserID, status.m_EntityID))
                        {
                            continue;
                        }
                        allMatchCounter += 1;

                        subscriptions[subscriptionId].Callback.OnNotifyPhoneBookRichStatusChanged(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, Changed, Deleted, Created), status);
                        ClassTrace.TraceVerbose("PhonebookRichStatusNotifyAction", "OnNotifyPhoneBookRichStatusChanged({0}, {1}) succeeded", m_eNotifyType, status.m_EntityID);
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        count += 1;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookRichStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookRichStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (System.Exception e)
                    {
                        ClassTrace.TraceWarning("PhonebookRichStatusNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("PhonebookRichStatusNotifyAction", "Notify RichStatusChanged to {0}/{1} subscribers with status relation succeeded. Overall subscribers: {2}", count, allMatchCounter, subscriptions.Count);
            }
        }

        /// <summary>
        /// RELOAD NOTIFICATION
        /// </summary>
        internal class PhonebookReloadNotifyAction : UserNotifyAction
        {
            /// <summary>
            /// const
            /// </summary>
            public PhonebookReloadNotifyAction()
                : base(SubscriptionType.PhoneBook, new QualilifiedEntityID())
            {
            }

            /// <summary>
            /// Time the reload was requested. All instances of this type share the default source
            /// entity, so a burst of NotifyPhonebookReload calls collapses into the newest one
            /// before a worker takes it.
            /// </summary>
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// send changes
            /// </summary>
            public override void ProcessAction()
            {
                // Sends OnNotifyPhoneBookReload to every PhoneBook subscription; the Deleted and
                // Created flags are always false for a reload.
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        subscriptions[subscriptionId].Callback.OnNotifyPhoneBookReload(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, Changed, false, false));
                        ClassTrace.TraceVerbose("PhonebookReloadNotifyAction", "OnNotifyPhoneBookReload({0}) succeeded", m_eNotifyType);
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        count += 1;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookReloadNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("PhonebookReloadNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (System.Exception e)
                    {
                        ClassTrace.TraceWarning("PhonebookReloadNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("PhonebookReloadNotifyAction", "Notify PhonebookReload to {0}/{1} subscribers succeeded", count, subscriptions.Count);
            }
        }

        /// <summary>
        /// RELOAD NOTIFICATION
        /// </summary>
        internal class PersonalPhonebookReloadNotifyAction : UserNotifyAction
        {
            /// <summary>
            /// This is compared with the subscriber's iEntityID. The action is queued without
            /// replacement, so a pending reload for one user is never replaced by a reload for a
            /// different user.
            /// </summary>
            private int _userId;
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// const
            /// </summary>
            public PersonalPhonebookReloadNotifyAction(int userId): base(SubscriptionType.PhoneBook, new QualilifiedEntityID())
            {
                _userId = userId;
            }

            /// <summary>
            /// send changes
            /// </summary>
            public override void ProcessAction()
            {
                // Delivers only to subscriptions whose UserID.iEntityID equals _userId.
                // Subscriptions without a UserID are skipped and kept, whereas
                // CallJournalUpdateNotifyAction removes them. Example: with _userId 12 and
                // subscriptions of users 12 and 40, one callback is made.
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        if (null == subscriptions[subscriptionId].UserID)
                        {
                            ClassTrace.TraceVerbose("PersonalPhonebookReloadNotifyAction", $"Subscription {m_eNotifyType} without userid skipped");
                            continue;
                        }
                        if (subscriptions[subscriptionId].UserID.iEntityID != _userId)
                        {
                            continue;
                        }
                        subscriptions[subscriptionId].Callback.OnNotifyPersonalPhoneBookReload(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, Changed, false, false));
                        ClassTrace.TraceVerbose("PersonalPhonebookReloadNotifyAction", "OnNotifyPhoneBookReload({0}) succeeded", m_eNotifyType);
                        subscriptions[subscriptionId].OnNotifySent();  // announce tried notification
                        count += 1;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        ClassTrace.TraceVerbose("OnNotifyPersonalPhoneBookReload", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceVerbose("OnNotifyPersonalPhoneBookReload", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                    }
                    catch (System.Exception e)
                    {
                        ClassTrace.TraceWarning("OnNotifyPersonalPhoneBookReload", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                        {
                            ClassTrace.TraceException(e);
                        }
                    }
                }

                ClassTrace.TraceInfo("OnNotifyPersonalPhoneBookReload", "Notify PhonebookReload to {0}/{1} subscribers succeeded", count, subscriptions.Count);
            }
        }

        /// <summary>
        /// Queues a rich status change with replacement, so only the newest pending rich status per
        /// entity is sent.
        /// </summary>
        public static void NotifyPhonebookChanged(TPBXPhonebookRichStatusEntry status, bool Deleted, bool Created)
        {
            ClassTrace.TraceInfo("NotifyPhonebookChanged", "(RichStatus:{0}, forward:{1}, voicemail:{2}, awayText:{3})", status.m_EntityID, status.m_bUnconditionalForwarding, status.m_bUnconditionalForwardingToVoiceMail,
                status.m_sAwayText, Created);
            ms_Singleton.AddUserNotifyAction(new PhonebookRichStatusNotifyAction(status, Deleted, Created), true);
        }

        /// <summary>
        /// Queues a status change with replacement; a newer status for the same entity that arrives
        /// before delivery takes its place.
        /// </summary>
        public static void NotifyPhonebookChanged(TPBXPhonebookStatusEntry2 status, bool Deleted, bool Created)
        {
            ClassTrace.TraceInfo("NotifyPhonebookChanged", "(Status: {0},{1},{2})", status.m_EntityID, Deleted, Created);
            ms_Singleton.AddUserNotifyAction(new PhonebookStatusNotifyAction(status, Deleted, Created), true);
        }

        /// <summary>
        /// Created defaults to false. The change is queued with replacement per user id.
        /// </summary>
        public static void NotifyPhonebookChanged(TPBXPhonebookUserEmailAddressData data, bool Deleted, bool Created = false)
        {
            ClassTrace.TraceInfo("NotifyPhonebookChanged", "(UserEMail: {0},{1},{2})", data.m_EntityID, Deleted, Created);
            ms_Singleton.AddUserNotifyAction(new PhonebookUserEMailAddressNotifyAction(data, Deleted, Created), true);
        }

        /// <summary>
        /// Both flags default to false. Replacement per entity and type keeps only the newest
        /// pending chat user id change.
        /// </summary>
        public static void NotifyChatUserIdChanged(TPBXPhonebookUserData data, bool Deleted = false, bool Created = false)
        {
            ClassTrace.TraceInfo("NotifyChatUserIdChanged", "(UserEMail: {0},{1},{2})", data.m_EntityID, Deleted, Created);
            ms_Singleton.AddUserNotifyAction(new PhonebookChatUserIdNotifyAction(data, Deleted, Created), true);
        }

        /// <summary>
        /// All reload actions share one key, so repeated calls before delivery leave a single
        /// pending reload.
        /// </summary>
        public static void NotifyPhonebookReload()
        {
            ClassTrace.TraceInfo("NotifyPhonebookReload", "()");
            ms_Singleton.AddUserNotifyAction(new PhonebookReloadNotifyAction(), true);
        }

        /// <summary>
        /// Each call queues its own action, and delivery reaches only the subscriptions of that
        /// user.
        /// </summary>
        public static void NotifyPersonalPhonebookReload(int userId)
        {
            ClassTrace.TraceInfo("NotifyPersonalPhonebookReload", "()");
            // false makes every personal reload get delivered, because all personal reloads
            // share the default source entity, whatever the user.
            ms_Singleton.AddUserNotifyAction(new PersonalPhonebookReloadNotifyAction(userId), false);
        }

        /// <summary>
        /// Queues the WCF notification without replacement, so every update is delivered. It then
        /// calls PushNotificationEndpoint directly from the caller's thread rather than through the
        /// queue.
        /// </summary>
        public static void NotifyCallJournal(CallJournalUpdate callJournalUpdate)
        {
            ClassTrace.TraceInfo("NotifyCallJournal", $"(UserId: {callJournalUpdate.UserId})");
            ms_Singleton.AddUserNotifyAction(new CallJournalUpdateNotifyAction(callJournalUpdate), false);
            RenviLix.WebSockets.PushNotificationEndpoint.NotifyCallJournalUpdate(callJournalUpdate);
        }

        /// <summary>
        /// Produces three outputs per update: the queued WCF action without replacement, the push
        /// endpoint call, and a ChangeManager UserData change for the same user.
        /// </summary>
        public static void NotifyUserClientData(UserClientDataUpdate update)
        {
            ClassTrace.TraceInfo("NotifyUserClientData", $"(UserId: {update.UserId})");
            ms_Singleton.AddUserNotifyAction(new UserClientDataNotifyAction(update), false);
            RenviLix.WebSockets.PushNotificationEndpoint.NotifyUserClientData(update);

            ChangeManager.NotifyChanged(SubscriptionType.UserData, update.UserId);
        }

        internal class CallJournalUpdateNotifyAction : UserNotifyAction
        {
            private readonly CallJournalUpdate _update;
            private readonly DateTime _changed = DateTime.UtcNow;

            /// <summary>
            /// The source entity is the SyncManager side id combined with the update's user id.
            /// </summary>
            public CallJournalUpdateNotifyAction(CallJournalUpdate update)
                : base(SubscriptionType.CallJournal, new QualilifiedEntityID(sideID: RenviLix.Server.SyncManager.SyncManager.iSideID, iEntityID: update.UserId))
            {
                // Stores the result of update.Clone() rather than the caller's object, so the
                // worker delivers what Clone returned when the action was queued.
                _update = update.Clone();
            }

            /// <summary>
            /// Delivers only to CallJournal subscriptions of the update's user. A subscription
            /// without a UserID is traced as an error and removed, not just skipped. Example: an
            /// update for user 7 with subscriptions of users 7, 7 and 9 makes two callbacks, and
            /// allMatchCounter is 2; if one of them throws, count is 1 and removedCounter is 1.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                Dictionary<Guid, Subscription> subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                int count = 0;
                int allMatchCounter = 0;
                int removedCounter = 0;
                ClassTrace.TraceInfo("CallJournalUpdateNotifyAction", "Notify call journal with " + _update);
                foreach (Guid subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        // Removing the subscription here means one without a UserID is not checked
                        // again on later updates.
                        if (null == subscriptions[subscriptionId].UserID)
                        {
                            ClassTrace.TraceError("CallJournalUpdateNotifyAction", "Subscription found without userid!");
                            ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                            continue;
                        }
                        if (subscriptions[subscriptionId].UserID.iEntityID != _update.UserId)
                        {
                            continue;
                        }
                        allMatchCounter++;

                        subscriptions[subscriptionId].Callback.OnCallJournalUpdate(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, 0, _changed, false, false), _update);
                        subscriptions[subscriptionId].OnNotifySent();
                       ClassTrace.TraceVerbose("CallJournalUpdateNotifyAction", $"OnCallJournalUpdate({m_eNotifyType}) for user {_update.UserId} succeeded");
                        count++;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException e)
                    {
                        ClassTrace.Trace("CallJournalUpdateNotifyAction", $"Notify on Subscription for user {_update.UserId} failed Subscription will be removed. {e.Message}");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        removedCounter++;
                    }
                    catch (ObjectDisposedException)
                    {
                        ClassTrace.TraceWarning("CallJournalUpdateNotifyAction", $"Notify on disposed Subscription for user {_update.UserId} failed Subscription will be removed.");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        removedCounter++;
                    }
                    catch (Exception e)
                    {
                        ClassTrace.TraceWarning("CallJournalUpdateNotifyAction", $"Notify on Subscription for user {_update.UserId} failed Subscription will be removed. {e.GetType().Name}:{e.Message}");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (ClassTrace.TraceSwitch.TraceInfo)
                            ClassTrace.TraceException(e);
                        removedCounter++;
                    }
                }
                ClassTrace.TraceVerbose("CallJournalUpdateNotifyAction", $"Notify call journal to for user {_update.UserId} with {count}/{allMatchCounter} matching subscribers succeeded. TotalSubscription: {subscriptions.Count}, Removed: {removedCounter}");
            }
        }

        internal class UserClientDataNotifyAction : UserNotifyAction
        {
            /// <summary>
            /// Shared by all instances. Interlocked.Increment gives each action a distinct id that
            /// only tags this class's trace lines; it is separate from NotifyID.
            /// </summary>
            private static long _notifyCount = 0;
            private readonly UserClientDataUpdate _update;
            private long _notifyId;
            private readonly DateTime _changed = DateTime.UtcNow;
            private readonly string _name = "UserClientDataNotifyAction";
            private static STraceInfo trace = new STraceInfo(TraceModules.CHANGE_MANAGEMENT, typeof(UserClientDataNotifyAction));

            /// <summary>
            /// The JSON serialization of the update is evaluated as an argument on every
            /// construction, on the caller's thread, before WriteBlock decides what to write.
            /// </summary>
            public UserClientDataNotifyAction(UserClientDataUpdate update)
                : base(SubscriptionType.UserClientData, new QualilifiedEntityID(sideID: RenviLix.Server.SyncManager.SyncManager.iSideID, iEntityID: update.UserId))
            {
                _update = update;
                _notifyId = Interlocked.Increment(ref _notifyCount);
                trace.TraceVerbose("UserClientDataNotifyAction", $"UserClientDataNotifyAction NotifyId: {_notifyId}");
                SWConfigDataSharedLib.Tracing.STrace.WriteBlock(trace, TraceLevel.Verbose, JsonConvert.SerializeObject(_update, Newtonsoft.Json.Formatting.Indented));
            }

            /// <summary>
            /// Delivers to UserClientData subscriptions of the update's user, plus subscriptions
            /// whose UserID.iEntityID is -1. The subscription named by OriginatingSubscription is
            /// skipped, so it is not called for its own change. Subscriptions without a UserID are
            /// removed. Example: an update for user 5 from subscription A, with A (user 5), B (user
            /// 5) and C (-1), calls B and C.
            /// </summary>
            public override void ProcessAction()
            {
                // notification only if relevant
                var subscriptions = ChangeManager.GetSubscriptionList(m_eNotifyType);
                var count = 0;
                var allMatchCounter = 0;
                var removedCounter = 0;
                trace.TraceInfo("ProcessAction", $"NotifyId: {_notifyId}, User client data types:  {_update}");
                foreach (var subscriptionId in subscriptions.Keys)
                {
                    try
                    {
                        if (null == subscriptions[subscriptionId].UserID)
                        {
                            trace.TraceError("ProcessAction", $"NotifyId: {_notifyId},  Subscription found without userid! Removing subscription");
                            ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                            continue;
                        }
                        // -1 acts as a wildcard user id: a subscription with it passes this filter
                        // for any update.
                        if (subscriptions[subscriptionId].UserID.iEntityID != -1 && subscriptions[subscriptionId].UserID.iEntityID != _update.UserId)
                        {
                            continue;
                        }
                        if (subscriptionId == _update.OriginatingSubscription)
                        {
                            trace.TraceInfo("ProcessAction", $"NotifyId: {_notifyId},  Subscription with id {subscriptionId} skipped it is the originating one.");
                            continue;
                        }

                        allMatchCounter++;

                        // Unlike the other actions, the fourth TChangeInfo argument carries the
                        // user id instead of 0.
                        subscriptions[subscriptionId].Callback.OnUserClientDataUpdate(new TChangeInfo(subscriptionId, subscriptions[subscriptionId].NextNotifyId, subscriptions[subscriptionId].NotifyCount, _update.UserId, _changed, false, false), _update);
                        subscriptions[subscriptionId].OnNotifySent();
                        trace.TraceInfo("ProcessAction", $"NotifyId: {_notifyId}, callback OnUserClientDataUpdate for user {_update.UserId} succeeded");
                        count++;
                        if (ms_Singleton.notifiesPerSecondCount != null)
                        {
                            ms_Singleton.notifiesPerSecondCount.Increment();
                        }
                    }
                    catch (CommunicationObjectAbortedException e)
                    {
                        trace.Trace(_name, $"NotifyId: {_notifyId}, Notify on Subscription for user {_update.UserId} failed Subscription will be removed. {e.Message}");

                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        removedCounter++;
                    }
                    catch (ObjectDisposedException)
                    {
                        trace.TraceWarning(_name, $"NotifyId: {_notifyId}, Notify on disposed Subscription for user {_update.UserId} failed Subscription will be removed.");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        removedCounter++;
                    }
                    catch (Exception e)
                    {
                        trace.TraceWarning(_name, $"NotifyId: {_notifyId}, Notify on Subscription for user {_update.UserId} failed Subscription will be removed. {e.GetType().Name}:{e.Message}");
                        ChangeManager.RemoveSubscription(this.m_eNotifyType, subscriptionId);
                        if (trace.TraceSwitch.TraceInfo)
                            ClassTrace.TraceException(e);

                        removedCounter++;
                    }
                }
                trace.TraceVerbose(_name, $"NotifyId: {_notifyId}, ProcessAction done with {count}/{allMatchCounter} matching subscribers succeeded. TotalSubscription: {subscriptions.Count}, Removed: {removedCounter}");
            }
        }
    }
#pragma warning restore 1591
}
