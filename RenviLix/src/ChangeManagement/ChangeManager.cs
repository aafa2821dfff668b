/*
 * Keeps a registry of client change subscriptions and delivers change notifications to them on one
 * background worker thread. Most static Notify methods, the provider profile event and the
 * housekeeping timer build a NotifyAction and hand it to AddAction. AddAction puts it on a
 * synchronized queue and signals the worker, which dequeues actions one at a time and runs
 * ProcessAction. Most actions take a locked copy of their type's subscriptions from
 * GetSubscriptionList, filter by entity ID, call one callback per subscriber and drop any
 * subscription whose callback throws. Two dictionaries, one keyed by type and one by subscriber,
 * change together under a single lock in AddSubscription and both RemoveSubscription overloads.
 * Start must run before AddSubscription, RemoveSubscription or any Notify method, because those
 * reach the singleton and the maps without null checks.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.CommonModules;
using SWConfigDataLib.Config;
using static SWConfigDataLib.Config.DBConfig;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.ChangeManagement.Interfaces;
using RenviLix.ModelExtensions;
using RenviLix.RestServices;
using RenviLix.Server.LdapPhonebookSync;
using RenviLix.Server.SystemPhones;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Timers;

namespace RenviLix.ChangeManagement
{
    /// <summary>
    /// Static hub that keeps client subscriptions and delivers change callbacks. Notify calls only
    /// enqueue an action. One worker thread dequeues the actions and runs them in order, so
    /// callbacks never run on the caller's thread.
    /// </summary>
    public class ChangeManager
    {
        /// <summary>
        /// Trace channel for lifecycle, worker-loop and housekeeping messages; the module value
        /// passed in is used as it stands. Most per-delivery messages go to ClassTraceNotify
        /// instead, although a few catch blocks in the actions below test this channel's switch.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo((SWConfigDataSharedLib.Tracing.TraceModules)8, typeof(ChangeManager));
        /// <summary>
        /// Second trace channel. It is used by the Notify methods, by most action deliveries and by
        /// RemoveSubscription(Guid), so per-delivery info and warning lines are kept apart from the
        /// lifecycle messages in ClassTrace.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTraceNotify = new SWConfigDataSharedLib.Tracing.STraceInfo((SWConfigDataSharedLib.Tracing.TraceModules)7, typeof(ChangeManager));

        /// <summary>
        /// Auto-reset wake signal between the producers and the worker. AddAction and _Stop call
        /// Set, and the worker calls Reset and then WaitOne. A successful wait resets the event
        /// automatically, so one Set releases at most one wait.
        /// </summary>
        protected System.Threading.AutoResetEvent m_WaitEvent;

        /// <summary>
        /// Maps subscription type, then subscription ID, to the subscription. The ID from
        /// AddSubscription is the inner key.
        /// </summary>
        private static Dictionary<SubscriptionType, Dictionary<System.Guid, Subscription>> ms_cSubscriptionMap;
        /// <summary>
        /// Maps subscriber ID, then subscription ID, to the subscription. This is the per-client
        /// view that RemoveSubscription(Guid) uses to drop all of one client's subscriptions at
        /// once.
        /// </summary>
        private static Dictionary<System.Guid, Dictionary<System.Guid, Subscription>> ms_cSubscriberMap;

        /// <summary>
        /// Guards both maps. AddSubscription, both RemoveSubscription overloads and
        /// GetSubscriptionList take it, so the two maps change together.
        /// </summary>
        private static object ms_Lock = new object();

        /// <summary>
        /// Counts live subscriptions of every type that has no dedicated counter of its own.
        /// AddSubscription increments it, and both RemoveSubscription overloads decrement it,
        /// through the default branch of their switch statements.
        /// </summary>
        private System.Diagnostics.PerformanceCounter subscriptionCount;
        /// <summary>
        /// Counter for Reload subscriptions; the next three cover PhoneBook, UserClientData and
        /// CallJournal. Each one is touched only in its matching switch case in AddSubscription and
        /// the two RemoveSubscription overloads.
        /// </summary>
        private System.Diagnostics.PerformanceCounter dataCacheReloadSubscriptionCount;
        private System.Diagnostics.PerformanceCounter userPhoneBookSubscriptionCount;
        private System.Diagnostics.PerformanceCounter userClientDataSubscriptionCount;
        private System.Diagnostics.PerformanceCounter userCallJournalSubscriptionCount;

        /// <summary>
        /// Pending-notification gauge. AddAction adds one for each accepted action, and the worker
        /// subtracts one for each dequeued action after ProcessAction returns or throws. It rises
        /// while callers outpace delivery.
        /// </summary>
        private System.Diagnostics.PerformanceCounter pendingNotifiesCount;
        /// <summary>
        /// Raised once per processed action by the worker, right after the pending counter is
        /// lowered. Nothing in this class decrements it.
        /// </summary>
        private System.Diagnostics.PerformanceCounter notifiesPerSecondCount;

        /// <summary>
        /// Assigned by _Start. The thread is never joined here; _Stop only asks it to leave its
        /// loop, and the thread then ends on its own.
        /// </summary>
        private System.Threading.Thread m_WorkerThread;

        /// <summary>
        /// Stop request flag. The worker reads it before deciding to wait and again at the end of
        /// each loop pass. _Start clears it, and _Stop sets it before signalling m_WaitEvent.
        /// </summary>
        private bool m_Stop;
        /// <summary>
        /// Holds NotifyAction instances. It is wrapped as synchronized so callers on any thread can
        /// enqueue while the worker dequeues.
        /// </summary>
        private System.Collections.Queue m_Queue;

        /// <summary>
        /// The one instance that all static members use. It stays null until Start. Stop does not
        /// reset it, so Notify calls after Stop still add actions to the stopped instance's queue,
        /// which its exited worker no longer drains.
        /// </summary>
        private static ChangeManager ms_Singleton = null;
        /// <summary>
        /// System.Timers timer created in the constructor, stopped by _Stop. Its Elapsed handler
        /// only queues work and does not probe subscriptions itself.
        /// </summary>
        private Timer _houseKeepingTimer;

		/// <summary>
		/// Private, so only Start creates an instance. Builds the queue, the wake event, the
		/// counters and the housekeeping timer but no thread; _Start creates that. A configured
		/// interval of 0 or less makes the timer's Interval setter throw, so construction, and with
		/// it Start, fails.
		/// </summary>
		private ChangeManager()
        {
            // The synchronized wrapper makes Enqueue, Dequeue and Count thread-safe one call at a
            // time. The 500 is only the starting capacity; the queue grows beyond it.
            m_Queue = System.Collections.Queue.Synchronized(new System.Collections.Queue(500));
            m_Stop = false;
            // Created unsignalled. Until the first AddAction or _Stop, the worker's WaitOne can
            // return only through its timeout.
            m_WaitEvent = new System.Threading.AutoResetEvent(false);
            m_WorkerThread = null;

			// The counters are created per instance. Each Start builds a new instance and so
			// requests this whole set from SPerformanceCounterManager again.
			subscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_TOTAL_SUBSCRIPTIONS);
			dataCacheReloadSubscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_TOTAL_CACHERELOAD_SUBSCRIPTIONS);
			pendingNotifiesCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_TOTAL_PENDING_NOTIFIES);
			notifiesPerSecondCount =SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_NOTIFIES_PER_SECOND);
			userPhoneBookSubscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_USER_PHONEBOOK_SUBSCRIPTIONS);
            userCallJournalSubscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_USER_CALLJOURNAL_SUBSCRIPTIONS);
			userClientDataSubscriptionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PC_WSCHANGEMANAGER_USER_CLIENTDATA_SUBSCRIPTIONS);

            
            // The interval is read in seconds and defaults to 3600. At the default, the timer
            // fires once an hour (3600 s = 3,600,000 ms).
            int houseKeepingInterval = (int)new DMGlobalConfig().ReadGlobalConfigItem(
                "CDS",
                "ChangeManagement",
                "HouseKeepingInterval",
                3600,
                true);

            // With AutoReset true the timer fires again after every interval, not just once.
            _houseKeepingTimer = new Timer
            {
                AutoReset = true,
                Enabled = true,
                Interval = TimeSpan.FromSeconds(houseKeepingInterval).TotalMilliseconds,
            };

            // The Elapsed handler runs on a thread-pool thread. It only enqueues a
            // HouseKeepingAction, so the probing runs on the worker, in turn with the queued
            // notifications.
            _houseKeepingTimer.Elapsed += (sender, args) => StartHouseKeeping();
        }

        /// <summary>
        /// Starts the single worker thread and the housekeeping timer. Clearing m_Stop first lets a
        /// manager that was stopped run its loop again.
        /// </summary>
        private void _Start()
        {
            m_Stop = false;

            // Only one worker thread exists, so actions run one at a time in enqueue order.
            // Callbacks for two actions never overlap.
            m_WorkerThread = new System.Threading.Thread(worker);
            // The name identifies the thread in debuggers and thread dumps. The thread is not
            // marked as background, so a running worker keeps the process alive until Stop lets
            // its loop finish.
            m_WorkerThread.Name = "WCFSubsManager.Worker";
            // From this point, Set calls made by AddAction reach a live worker that can be waiting
            // on the event.
            m_WorkerThread.Start();

            // Enabled was already set to true in the constructor's initializer, so the timer has
            // been counting since construction. This call leaves it enabled, and the first
            // housekeeping run comes one interval after the timer was built.
            _houseKeepingTimer.Start();
        }

        /// <summary>
        /// Builds a fresh singleton and fresh, empty subscription maps. Calling Start again
        /// discards every existing subscription and the previous instance.
        /// </summary>
        public static void Start()
        {
            ClassTrace.Trace("Start", $"Starting...");

            // The singleton must exist before any Notify or AddSubscription call, because those
            // dereference ms_Singleton without a null check.
            ms_Singleton = new ChangeManager();
            // Replacing the outer dictionaries, rather than clearing them, drops subscriptions
            // left from an earlier Start in one step. No counter is decremented for the dropped
            // subscriptions.
            ms_cSubscriptionMap = new Dictionary<SubscriptionType, Dictionary<System.Guid, Subscription>>();
            ms_cSubscriberMap = new Dictionary<System.Guid, Dictionary<System.Guid, Subscription>>();
            // The order matters. Both maps must exist before the worker can run an action, because
            // every subscriber-facing action calls GetSubscriptionList, and that method reads
            // ms_cSubscriptionMap without a null check.
            ms_Singleton._Start();

            // Hooked after the worker is running, so a profile change raised at once already has a
            // queue and a thread to process it.
            SWConfigDataLib.Config.DBConfig.ProviderProfileManager.OnProfileChanged += ProviderProfileManager_OnProfileChanged;

            // UserNotifyQueue is started here and stopped and cleared in Stop and Clear, so its
            // lifetime follows this manager's. It is started after this worker is already running.
            UserNotifyQueue.Start();

            ClassTrace.Trace("Start", $"Started");
        }

        /// <summary>
        /// Turns a provider profile change into a notification for the matching subscription type.
        /// A null args or any other profile type is ignored.
        /// </summary>
        private static void ProviderProfileManager_OnProfileChanged(SWConfigDataLib.File.ProviderProfileManager sender, ProfileChangedEventArgs args)
        {
            // A null args is dropped here, so reading args.ChangedProfileType below cannot throw
            // on the thread that raised the event.
            if (args != null)
            {
                // Only two profile types map to subscription types. Any other value matches no
                // case and queues nothing.
                switch (args.ChangedProfileType)
                {
                    case ProfileChangedEventArgs.ProfileType.ProviderAccount:
                        // Entity ID -1 reaches subscriptions registered for entity 0 (all
                        // entities) and any registered with -1 itself.
                        NotifyChanged(SubscriptionType.ProviderProfiles, -1, false, false);
                        break;

                    // Number profile changes use the same -1 entity as provider accounts, so they
                    // reach only subscriptions registered for entity 0 or for -1.
                    case ProfileChangedEventArgs.ProfileType.NumberProfile:
                        NotifyChanged(SubscriptionType.NumberProfiles, -1, false, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Stops the timer first so no new housekeeping is queued. It then sets the stop flag and
        /// signals the event so a waiting worker wakes, sees m_Stop and leaves its loop.
        /// </summary>
        private void _Stop()
        {
            ClassTrace.Trace("_Stop", $"Stop");
            // Stopping the timer first keeps new housekeeping runs from being queued while
            // shutdown is under way.
            _houseKeepingTimer.Stop();
            // The flag is set before Set is called, so a worker that wakes on this signal sees the
            // flag and does not start another wait.
            m_Stop = true;
            // Without this Set, the worker would stay in WaitOne for up to its full 100 s timeout
            // before it noticed the stop request.
            m_WaitEvent.Set();
        }

        /// <summary>
        /// Empties every per-type and per-subscriber dictionary but keeps their keys, then stops
        /// the worker. Does nothing to the maps if Start was never called.
        /// </summary>
        public static void Stop()
        {
            ClassTrace.Trace("Stop", $"Stopping");

            // Before any Start the maps are still null, so this guard also keeps the two loops
            // below from dereferencing them.
            if (ms_Singleton != null)
            {
                // Only the inner dictionaries are cleared. Mutating their contents while iterating
                // the outer Keys is allowed because the outer dictionaries are not changed.
                foreach (SubscriptionType eType in ms_cSubscriptionMap.Keys)
                {
                    // Clearing the inner dictionaries does not touch the performance counters;
                    // they keep the values they had before Stop.
                    ms_cSubscriptionMap[eType].Clear();
                }

                foreach (System.Guid guid in ms_cSubscriberMap.Keys)
                {
                    ms_cSubscriberMap[guid].Clear();
                }

                // Called only after the maps are emptied, so any action the worker still runs
                // before leaving its loop finds empty subscription lists and makes no subscriber
                // callback.
                ms_Singleton._Stop();
            } 
            
            // Runs even when the singleton is null, so UserNotifyQueue is stopped either way.
            UserNotifyQueue.Stop();

            ClassTrace.Trace("Stop", $"Stop");
        }

        /// <summary>
        /// Drops all subscriptions and all pending actions but leaves the worker and timer running.
        /// The count in the trace adds both maps, so each subscription is counted twice (once per
        /// map).
        /// </summary>
        public static void Clear()
        {
            ClassTrace.Trace("Reset", $"Clearing");

            int iSubsCount = 0;
            int iActCount = 0;

            // Before Start the singleton is null. Only UserNotifyQueue is then cleared, and both
            // counts in the final trace read 0.
            if (ms_Singleton != null)
            {
                foreach (SubscriptionType eType in ms_cSubscriptionMap.Keys)
                {
                    // A subscription is listed in both maps, so this total, together with the
                    // subscriber-map total below, counts each subscription twice. For example, 3
                    // subscriptions trace as 6.
                    iSubsCount += ms_cSubscriptionMap[eType].Count;
                    ms_cSubscriptionMap[eType].Clear();
                }

                foreach (System.Guid guid in ms_cSubscriberMap.Keys)
                {
                    iSubsCount += ms_cSubscriberMap[guid].Count;
                    ms_cSubscriberMap[guid].Clear();
                }

                // The count is read before Clear. Actions enqueued between the two calls are
                // cleared but not counted.
                iActCount = ms_Singleton.m_Queue.Count;
                // Discarded actions never reach ProcessAction. The pending counter is not adjusted
                // here for the actions that were dropped.
                ms_Singleton.m_Queue.Clear();
            }

            UserNotifyQueue.Clear();

            ClassTrace.Trace("Clear", $"Cleared {iSubsCount} subscriptions and {iActCount} pending notifies.");
        }

        /// <summary>
        /// Overload for subscriptions with no user: it passes userID 0.
        /// </summary>
        internal static System.Guid AddSubscription(System.Guid SubscriberID, SubscriptionType eType, ICDSFacadeCallback iCallback, int iEntityID)
        {
            // Subscriptions made through this overload carry user ID 0. The other arguments pass
            // through unchanged.
            return AddSubscription(0, SubscriberID, eType, iCallback, iEntityID);
        }

        /// <summary>
        /// Creates a subscription and registers it in both maps under one lock. Returns the new
        /// subscription ID, which callers need for RemoveSubscription(type, id).
        /// </summary>
        internal static System.Guid AddSubscription(int userID, System.Guid SubscriberID, SubscriptionType eType, ICDSFacadeCallback iCallback, int iEntityID)
        {
            // The whole creation runs under the lock, so GetSubscriptionList and the removal
            // methods never see a new subscription in one map but not yet in the other.
            lock (ms_Lock)
            {
                // The Subscription constructor supplies cSubs.ID, which keys both maps.
                Subscription cSubs = new Subscription(eType, userID, SubscriberID, iCallback, iEntityID);

                // Until the first subscription of a type arrives, that type has no key in the
                // outer map at all.
                if (!ms_cSubscriptionMap.ContainsKey(eType))
                {
                    // Inner dictionaries are created lazily per type. Their initial capacity comes
                    // from GetInitialListSize.
                    ms_cSubscriptionMap[eType] = new Dictionary<System.Guid, Subscription>(GetInitialListSize(eType));
                }

                // Dictionary.Add throws on a duplicate key. It relies on each new Subscription
                // getting an ID not already present.
                ms_cSubscriptionMap[eType].Add(cSubs.ID, cSubs);

                // A client may hold many subscriptions of different types under one subscriber ID.
                // They share this inner dictionary.
                if (!ms_cSubscriberMap.ContainsKey(SubscriberID))
                {
                    // Created without a capacity hint, unlike the per-type dictionaries, which
                    // take theirs from GetInitialListSize.
                    ms_cSubscriberMap[SubscriberID] = new Dictionary<System.Guid, Subscription>();
                }

                // After this line the subscription can be found by type, for delivery, and by
                // subscriber, for bulk removal through RemoveSubscription(Guid).
                ms_cSubscriberMap[SubscriberID].Add(cSubs.ID, cSubs);

                // The format arguments are ordered type, entity, subscriber, subscription, so
                // placeholder {1} is the entity even though it is printed last.
                ClassTrace.TraceVerbose("AddSubscription", "({0}, Subscriber: {2}, Subscription: {3}, Entity: {1})",
                    eType.ToString(),
                    iEntityID,
                    SubscriberID,
                    cSubs.ID);

                // PhoneBook, CallJournal, Reload and UserClientData each have their own
                // performance counter. Every other type is counted in the general subscription
                // counter. The decrement switches in both RemoveSubscription overloads must keep
                // the same mapping, or the counters drift.
                switch(eType)
                {
                    case SubscriptionType.PhoneBook:
                        // A counter can be null when it could not be created, so every use is
                        // null-checked.
                        if (ms_Singleton.userPhoneBookSubscriptionCount != null)
                        {
                            ms_Singleton.userPhoneBookSubscriptionCount.Increment();
                        }
                        break;

                    // The null-conditional call performs the same null test as the explicit if in
                    // the PhoneBook case, in shorter form.
                    case SubscriptionType.CallJournal:
                        ms_Singleton.userCallJournalSubscriptionCount?.Increment();
                        break;
                    case SubscriptionType.Reload:
                        ms_Singleton.dataCacheReloadSubscriptionCount?.Increment();
                        break;
                    case SubscriptionType.UserClientData:
                        ms_Singleton.userClientDataSubscriptionCount?.Increment();
                        break;
                    // Every type without its own case, such as LED, UserChanged or the global
                    // configuration types, is counted here in the general counter.
                    default:
                        if (ms_Singleton.subscriptionCount != null)
                        {
                            ms_Singleton.subscriptionCount.Increment();
                        }
                        break;
                }

                // The ID is returned while the lock is still held; by then the subscription is
                // fully registered in both maps and its counter has been raised.
                return (cSubs.ID);
            }
        }

        /// <summary>
        /// Removes one subscription from both maps. Returns true only if it was present in the
        /// per-type map. An unknown type or an unknown ID returns false and leaves the counters
        /// untouched.
        /// </summary>
        public static bool RemoveSubscription(SubscriptionType eType, System.Guid gSubscriptionID)
        {
            // Takes the same lock as AddSubscription, so a removal cannot interleave with an add
            // or with GetSubscriptionList copying the map.
            lock (ms_Lock)
            {
                // Worked example: removing subscription A of type PhoneBook held by client C
                // deletes A from the PhoneBook map and from C's inner map, lowers the phonebook
                // counter by one and returns true. A second call for A finds nothing and returns
                // false.
                bool bRes = false;

                // An unknown type skips every step below and returns false.
                if (ms_cSubscriptionMap.ContainsKey(eType))
                {
                    if (ms_cSubscriptionMap[eType].ContainsKey(gSubscriptionID))
                    {
                        // Read before removal, so the subscriber ID and entity are still available
                        // for the subscriber map and the verbose trace.
                        Subscription cSubs = ms_cSubscriptionMap[eType][gSubscriptionID];

                        // The subscriber entry may already be gone, for example after
                        // RemoveSubscription(Guid). Then only the per-type map still holds the
                        // subscription.
                        if (ms_cSubscriberMap.ContainsKey(cSubs.SubscriberID))
                        {
                            ms_cSubscriberMap[cSubs.SubscriberID].Remove(gSubscriptionID);
                        }

                        ClassTrace.TraceVerbose("RemoveSubscription", "({0}, Subscriber: {2}, Subscription: {3}, Entity: {1})",
                            eType.ToString(),
                            cSubs.EntityID,
                            cSubs.SubscriberID,
                            cSubs.ID);
                    }

                    // Remove returns false when the ID is absent. The counter is then not
                    // decremented, so removing the same ID twice is harmless.
                    bRes = ms_cSubscriptionMap[eType].Remove(gSubscriptionID);

                    // Only an actual removal decrements a counter. This keeps each counter equal
                    // to its number of live subscriptions.
                    if (bRes)
                    {
                        switch (eType)
                        {
                            case SubscriptionType.PhoneBook:
                                if (ms_Singleton.userPhoneBookSubscriptionCount != null)
                                {
                                    ms_Singleton.userPhoneBookSubscriptionCount.Decrement();
                                }
                                break;

                            case SubscriptionType.CallJournal:
                                ms_Singleton.userCallJournalSubscriptionCount?.Decrement();
                                break;
                            case SubscriptionType.Reload:
                                ms_Singleton.dataCacheReloadSubscriptionCount?.Decrement();
                                break;
                            case SubscriptionType.UserClientData:
                                ms_Singleton.userClientDataSubscriptionCount?.Decrement();
                                break;
                            default:
                                if (ms_Singleton.subscriptionCount != null)
                                {
                                    ms_Singleton.subscriptionCount.Decrement();
                                }
                                break;
                        }
                    }
                }

                return bRes;
            }
        }

        /// <summary>
        /// Removes every subscription of one client from both maps and decrements the matching
        /// counter for each. Returns false if the subscriber ID is unknown.
        /// </summary>
        public static bool RemoveSubscription(System.Guid SubscriberID)
        {

            // Same lock as AddSubscription, so a concurrent add for this client cannot fall
            // between the loop and the final removal of the subscriber key.
            lock (ms_Lock)
            {
                bool bRes = false;
                int iSubs = 0;

                // An unknown subscriber leaves both maps and all counters unchanged, and the
                // method returns false.
                if (ms_cSubscriberMap.ContainsKey(SubscriberID))
                {
                    // Only the per-type map is changed inside this loop. The subscriber dictionary
                    // being enumerated is cleared after the loop, so enumeration stays valid.
                    foreach (Subscription cSubs in ms_cSubscriberMap[SubscriberID].Values)
                    {
                        Dictionary<System.Guid, Subscription> Map;

                        // TryGetValue tolerates a type whose inner dictionary is missing.
                        if (ms_cSubscriptionMap.TryGetValue(cSubs.SubsType, out Map))
                        {
                            // The counter below is decremented even if this ID was no longer in
                            // the per-type map.
                            Map.Remove(cSubs.ID);
                        }

                        // Worked example: a client holding one PhoneBook and two GlobalConfig
                        // subscriptions lowers the phonebook counter by 1 and the general counter
                        // by 2, and the trace below reports 3 removed.
                        switch (cSubs.SubsType)
                        {
                            case SubscriptionType.PhoneBook:
                                if (ms_Singleton.userPhoneBookSubscriptionCount != null)
                                {
                                    ms_Singleton.userPhoneBookSubscriptionCount.Decrement();
                                }
                                break;

                            case SubscriptionType.CallJournal:
                                ms_Singleton.userCallJournalSubscriptionCount?.Decrement();
                                break;
                            case SubscriptionType.Reload:
                                ms_Singleton.dataCacheReloadSubscriptionCount?.Decrement();
                                break;
                            case SubscriptionType.UserClientData:
                                ms_Singleton.userClientDataSubscriptionCount?.Decrement();
                                break;
                            default:
                                if (ms_Singleton.subscriptionCount != null)
                                {
                                    ms_Singleton.subscriptionCount.Decrement();
                                }
                                break;
                        }
                    }

                    // The count is read before Clear so the trace reports how many subscriptions
                    // were dropped.
                    iSubs = ms_cSubscriberMap[SubscriberID].Count;
                    ms_cSubscriberMap[SubscriberID].Clear();
                    // The subscriber key itself is removed, so a later call with the same ID
                    // returns false.
                    ms_cSubscriberMap.Remove(SubscriberID);

                    ClassTraceNotify.TraceInfo("RemoveSubscription", "(SubscriberID: {0}) {1} subscriptions removed", SubscriberID, iSubs);

                    // True means only that the subscriber key existed. It is also true when the
                    // inner dictionary was already empty, for example after Stop cleared it, and
                    // nothing was actually removed.
                    bRes = true;
                }

                return bRes;
            }
        }

        /// <summary>
        /// Called by the housekeeping timer and usable directly. It only queues a
        /// HouseKeepingAction, so the probing runs later on the worker.
        /// </summary>
        public static void StartHouseKeeping()
        {
            // Goes through AddAction like any notification, so a housekeeping run waits its turn
            // behind actions that are already queued.
            ms_Singleton.AddAction(new HouseKeepingAction());
        }

        #region Notify methods

        /// <summary>
        /// Generic change notification. Only subscribers of Type whose EntityID is 0 or equals
        /// EntityID receive it (see ChangedNotifyAction).
        /// </summary>
        public static void NotifyChanged(SubscriptionType Type, int EntityID = 0, bool Deleted = false, bool Created = false)
        {
            // Traced on the caller's thread before queuing, so this line shows when the change was
            // requested, not when it was delivered.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyChanged", "({0},{1})", Type, EntityID);
            // Deleted and Created are carried unchanged into the TChangeInfo that each matching
            // subscriber receives.
            ms_Singleton.AddAction(new ChangedNotifyAction(Type, EntityID, Deleted, Created));
        }

        /// <summary>
        /// modifiedProperties must not be null; its Count is read for the trace before the action
        /// is queued.
        /// </summary>
        public static void NotifyGlobalConfigChanged(TGlobalConfig config, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGlobalConfigChanged", "({0} Properties changed)", modifiedProperties.Count);
            // The action keeps this same list object until delivery, so changes the caller makes
            // to the list after this call are seen by the worker.
            ms_Singleton.AddAction(new GlobalChangedNotifyAction(config, modifiedProperties));
        }

        /// <summary>
        /// Reaches DefaultLocation subscribers through the generic ChangedNotifyAction path. The
        /// new default location ID is the entity they are matched on.
        /// </summary>
        public static void NotifyNewDefaultLocation(int locationID)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyNewDefaultLocation", "(locationID: {0} )", locationID);
            ms_Singleton.AddAction(new ChangedNotifyAction(SubscriptionType.DefaultLocation, locationID, false, false));
        }

        /// <summary>
        /// modifiedProperties must not be null because its Count is traced. config must not be null
        /// because the action's constructor reads config.EntryID on this thread.
        /// </summary>
        public static void NotifyGlobalMediaConfigChanged(TGlobalMediaConfig config, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGlobalMediaConfigChanged", "({0} Properties changed)", modifiedProperties.Count);
            ms_Singleton.AddAction(new GlobalMediaChangedNotifyAction(config, modifiedProperties));
        }

        /// <summary>
        /// Same preconditions as the media overload: both arguments must be non-null, for the trace
        /// and for the EntryID read in the action's constructor.
        /// </summary>
        public static void NotifyGlobalRecordingConfigChanged(TRecordingConfig config, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGlobalRecordingConfigChanged", "({0} Properties changed)", modifiedProperties.Count);
            ms_Singleton.AddAction(new GlobalRecordingChangedNotifyAction(config, modifiedProperties));
        }

        /// <summary>
        /// Queued for GlobalUserConfig subscribers. The entity they are matched on is
        /// config.EntryID, read when the action is built.
        /// </summary>
        public static void NotifyGlobalUserConfigChanged(TGlobalUserConfig config, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGlobalUserConfigChanged", "({0} Properties changed)", modifiedProperties.Count);
            ms_Singleton.AddAction(new GlobalUserConfigChangedNotifyAction(config, modifiedProperties));
        }

        /// <summary>
        /// Queued under the GlobalFirmwareFTP type. The action's entity is config.EntryID, read in
        /// its constructor on the caller's thread.
        /// </summary>
        public static void NotifyGlobalFirmwareFTPConfigChanged(TGlobalFirmware config, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGlobalFirmwareFTPConfigChanged", "({0} Properties changed)", modifiedProperties.Count);
            ms_Singleton.AddAction(new GlobalFrimwareChangedNotifyAction(config, modifiedProperties));
        }

        /// <summary>
        /// The user ID becomes the entity used for matching. Config is not dereferenced on this
        /// path; it is only stored and handed to subscribers.
        /// </summary>
        public static void NotifyForwardingChanged(int iUserID, TForwardingConfig Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyForwardingChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new ForwardingNotifyAction(iUserID, Config, Deleted, Created));
        }

        /// <summary>
        /// Same shape as NotifyForwardingChanged, for UserMediaConfig subscribers. Config is not
        /// dereferenced here or in the action.
        /// </summary>
        public static void NotifyUserMediaChanged(int iUserID, TUserMediaConfig Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserMediaChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new UserMediaNotifyAction(iUserID, Config, Deleted, Created));
        }

        /// <summary>
        /// Normalises the provisioning info before building the payload. A null info is logged and
        /// dropped without queuing anything.
        /// </summary>
        public static void NotifyUserSystemPhoneChanged(int userId, LorveniaProvisioningNotifyInfo info)            
        {
            if (info == null)
            {
                ClassTrace.TraceWarning("NotifyUserSystemPhoneChanged","LorveniaProvisioningNotifyInfo is null!");
                return;
            }

            // A missing EventType is replaced with ProvisioningEventType.None so that .Value below
            // cannot throw. The caller's info object is changed in place.
            if (info.EventType == null)
            {
                info.EventType = ProvisioningEventType.None;
            }
            // A null SIP call ID is replaced with an empty string. The info object passed in is
            // changed too.
            if (info.SipRegisterCallId == null)
            {
                info.SipRegisterCallId = String.Empty;
            }

            // Maps the provisioning info onto the TUserSystemPhone payload. The SIP register call
            // ID becomes SipSessionId, the URI becomes ProvUrl and the user ID is copied in.
            TUserSystemPhone config = new TUserSystemPhone
            {
                SipSessionId = info.SipRegisterCallId,
                EventType = info.EventType.Value,
                ProvUrl = info.Uri,
                UserID = userId,
                SipUserId = info.SipUserId
            };

            ChangeManager.ClassTraceNotify.TraceInfo(
                "NotifyUserSystemPhoneNotifyAction", 
                "(userId: {0}, SipRegisterCallId: {1}, sipUserId: {2})", userId, info.SipRegisterCallId, info.SipUserId);

            // Always reported as Modified, whatever the event type in info is.
            ms_Singleton.AddAction(new UserSystemPhoneNotifyAction(userId, config, DataModification.Modified));
        }

        /// <summary>
        /// entryID, not a user ID, is the entity that subscribers of type MIN are matched on, even
        /// though the action names its field a user ID.
        /// </summary>
        public static void NotifyMobileIdentificationNumberChanged(int entryID, TMobileIdentificationNumber Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyMobileIdentificationNumberChanged", "({0},{1},{2})", entryID, Deleted, Created);
            ms_Singleton.AddAction(new MobileIdentificationNumberNotifyAction(entryID, Config, Deleted, Created));
        }

        /// <summary>
        /// Queued for VoiceMailCounter subscribers of this user or of all users. Config is not read
        /// here.
        /// </summary>
        public static void NotifyVoiceMailCounterChanged(int iUserID, TVoicemailCounter Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyVoiceMailCounterChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new VoicemailCounterNotifyAction(iUserID, Config, Deleted, Created));
        }

        /// <summary>
        /// config is dereferenced here on the caller's thread, so a null config throws before
        /// anything is queued.
        /// </summary>
        /// <summary>An entry of the phone firmware list (CFirmwareEnumImpl) changed: subscribers of the firmware list reload it.</summary>
        public static void NotifyFirmwareChanged(int entryId, TFirmware config, bool deleted, bool created)
        {
            // config is accepted but neither read nor passed on. Subscribers get only the entry ID
            // and the two flags, through the generic OnNotifyChanged callback.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyFirmwareChanged", "({0},{1},{2})", entryId, deleted, created);
            // Uses ChangedNotifyAction under the LorveniaFirmware type, so those subscribers
            // receive OnNotifyChanged with an entity filter. NotifyLorveniaFirmwareChanged reaches
            // the same type through OnLorveniaFirmwareChanged with no filter.
            NotifyChanged(SubscriptionType.LorveniaFirmware, entryId, deleted, created);
        }

        public static void NotifyLorveniaFirmwareChanged(FirmwareLorvenia config, bool deleted = false, bool created = false)
        {
            // config.DeviceTypeId is read for the trace, so a null config throws here on the
            // caller's thread before anything is queued.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyLorveniaFirmwareChanged", "({0},{1},{2})", config.DeviceTypeId, deleted, created);
            // The action's constructor converts the record into the shared Firmware model right
            // away, on this thread, so later changes to config do not reach subscribers.
            ms_Singleton.AddAction(new LorveniaFirmwareNotifyAction(config, deleted, created));
        }

        /// <summary>
        /// RemoteInquiry subscribers are matched on the user ID. Config is stored without being
        /// inspected.
        /// </summary>
        public static void NotifyUserRemoteInquiryChanged(int iUserID, TRemoteInquiry Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserRemoteInquiryChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new RemoteInquiryNotifyAction(iUserID, Config, Deleted, Created));
        }

        /// <summary>
        /// When NotifyPhone is true, the worker also pushes the change to the user's devices after
        /// the callbacks (see UserStaticNotifyAction).
        /// </summary>
        public static void NotifyUserStaticChanged(int iUserID, TUserStatic config, bool Deleted, bool Created, bool NotifyPhone)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserStaticChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            // NotifyPhone is stored in the action and acted on only after every subscriber
            // callback has run.
            ms_Singleton.AddAction(new UserStaticNotifyAction(iUserID, config, Deleted, Created, NotifyPhone));
        }

        /// <summary>
        /// Queued for UserMeuConfig subscribers of this user or of all users. The flags pass
        /// through unchanged.
        /// </summary>
        public static void NotifyUserMeuChanged(int iUserID, TUserMeuConfig config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserMeuChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new UserMeuNotifyAction(iUserID, config, Deleted, Created));
        }

        /// <summary>
        /// Same pattern for UserMeuClientConfig subscribers, matched on the user ID.
        /// </summary>
        public static void NotifyUserMeuClientChanged(int iUserID, TUserMeuClientConfig config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserMeuClientChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new UserMeuClientNotifyAction(iUserID, config, Deleted, Created));
        }

        /// <summary>
        /// Same pattern for UserPhone subscribers. The TPhoneUser object is delivered as given.
        /// </summary>
        public static void NotifyUserPhoneChanged(int iUserID, TPhoneUser config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserPhoneChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new UserPhoneNotifyAction(iUserID, config, Deleted, Created));
        }

        /// <summary>
        /// Same pattern for UserPhoneClient subscribers, matched on the user ID.
        /// </summary>
        public static void NotifyUserPhoneClientChanged(int iUserID, TPhoneUserClient config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserPhoneClientChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            ms_Singleton.AddAction(new UserPhoneClientNotifyAction(iUserID, config, Deleted, Created));
        }

        public static void NotifyUserCertificateChanged(int iUserID, string Thumbprint, bool Deleted, bool Created)
        {
            // Only the user ID is traced. The thumbprint string, not a certificate object, is what
            // subscribers receive.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserCertificateChanged", "(UserID:{0})", iUserID);
            ms_Singleton.AddAction(new UserCertificateNotifyAction(iUserID, Thumbprint, Deleted, Created));
        }

        /// <summary>
        /// Despite the parameter name, the ID is used as the group ID that Groups subscribers are
        /// matched on and that the LDAP cache update receives.
        /// </summary>
        public static void NotifyGroupChanged(int iUserID, TGroup config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGroupChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            // Besides the subscriber callbacks, a group action also updates the LDAP phonebook
            // cache once the callbacks have run.
            ms_Singleton.AddAction(new GroupNotifyAction(iUserID, config, Deleted, Created));
        }
		/// <summary>
		/// Three overloads share this name. This one queues a PortHostEnabled action carrying a
		/// config object; the other two queue a Port action carrying property names.
		/// </summary>
		public static void NotifyPortChanged(int iPortID, TPortHostEnabled Config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPortChanged", "({0},{1},{2})", iPortID, Deleted, Created);
            ms_Singleton.AddAction(new PortHostEnabledNotifyAction(iPortID, Config, Deleted, Created));
        }

        /// <summary>
        /// modifiedProperties must not be null because its Count is traced.
        /// </summary>
        public static void NotifyPortChanged(int iPortID, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPortChanged", "({0}, ({1} properties changed)", iPortID, modifiedProperties.Count);
            // Port subscribers receive the generic OnNotifyChanged with these property names and
            // with both flags false.
            ms_Singleton.AddAction(new PortNotifyAction(iPortID, modifiedProperties));
        }

        /// <summary>
        /// Queues two actions: the internal number change itself and, for a number that belongs to
        /// a user, an InternalNumberUser change keyed by that user ID.
        /// </summary>
        public static void NotifyInternalNumberChanged(int iNumberID, TInternalNumber config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyInternalNumberChanged", "({0},{1},{2})", iNumberID, Deleted, Created);
            // The number action is queued first, so InternalNumbers subscribers are served before
            // the InternalNumberUser notice. config must not be null: it is read just after this
            // line, when the first action is already queued.
            ms_Singleton.AddAction(new InternalNumberNotifyAction(iNumberID, config, Deleted, Created));

            // Only user IDs above 0 produce the extra notification. Numbers without a user, or
            // with ID 0, are skipped.
            if (config.UserID != null && config.UserID > 0)
            {
                // Worked example: a number with UserID 42 queues a second action with entity 42
                // for InternalNumberUser subscribers. With UserID null or 0, only the first action
                // is queued.
                NotifyChanged(SubscriptionType.InternalNumberUser, config.UserID.Value, false, false);
            }
        }

        /// <summary>
        /// Public numbers are matched on the number ID. The LDAP update in the action goes through
        /// config.InternalNumberID instead.
        /// </summary>
        public static void NotifyPublicNumberChanged(int iNumberID, TPublicNumber config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPublicNumberChanged", "({0},{1},{2})",iNumberID, Deleted, Created);
            ms_Singleton.AddAction(new PublicNumberNotifyAction(iNumberID, config, Deleted, Created));
        }

        /// <summary>
        /// ParallelCalls subscribers are matched on the entry ID passed here.
        /// </summary>
        public static void NotifyParallelCallChanged(int iEntryID, TParallelCall config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyParallelCallChanged", "({0},{1},{2})", iEntryID, Deleted, Created);
            ms_Singleton.AddAction(new ParallelCallNotifyAction(iEntryID, config, Deleted, Created));
        }

        /// <summary>
        /// NTAccounts subscribers are matched on the entry ID. The config is delivered without
        /// inspection.
        /// </summary>
        public static void NotifyUserNTAccountChanged(int iEntryID, TUserNTAccount config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserNTAccountChanged", "({0},{1},{2})", iEntryID, Deleted, Created);
            ms_Singleton.AddAction(new UserNTAccountNotifyAction(iEntryID, config, Deleted, Created));
        }

        /// <summary>
        /// SubstituteNumbers subscribers are matched on the number ID passed here.
        /// </summary>
        public static void NotifySubstituteNumberChanged(int iNumberID, TSubstitutedNumber config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifySubstituteNumberChanged", "({0},{1},{2})", iNumberID, Deleted, Created);
            ms_Singleton.AddAction(new SubstituteNumberNotifyAction(iNumberID, config, Deleted, Created));
        }

        /// <summary>
        /// Single-property form of NotifyPortChanged. It wraps the name in a one-element list.
        /// </summary>
        public static void NotifyPortChanged(int iPortID, string modifiedProperty)
        {
            // This trace prints the property name where the list overload prints a count, so the
            // wording "properties changed" follows a name here.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPortChanged", "({0}, ({1} properties changed)", iPortID, modifiedProperty);
            // A capacity of 1 fits the single name exactly.
            List<string> modifiedProperties = new List<string>(1);
            modifiedProperties.Add(modifiedProperty);
            ms_Singleton.AddAction(new PortNotifyAction(iPortID, modifiedProperties));
        }

        /// <summary>
        /// Unlike the Port overloads, this one carries deleted and created flags.
        /// modifiedProperties must not be null because its Count is traced.
        /// </summary>
        public static void NotifyLocationChanged(int iLocationID, bool deleted, bool created, List<string> modifiedProperties)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyLocationChanged", "({0}, ({1} properties changed)", iLocationID, modifiedProperties.Count);
            ms_Singleton.AddAction(new LocationNotifyAction(iLocationID, deleted, created, modifiedProperties));
        }

        /// <summary>
        /// LocationEntry subscribers receive the TLocation record itself rather than a list of
        /// property names.
        /// </summary>
        public static void NotifyLocationEntryChanged(int iLocationID, TLocation config, bool deleted, bool created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyLocationEntryChanged", "({0})", iLocationID);
            ms_Singleton.AddAction(new LocationEntryNotifyAction(iLocationID, config, deleted, created));
        }

        /// <summary>
        /// Matched on iEntryID. The config is delivered to subscribers as given.
        /// </summary>
        public static void NotifyPublicAccessPrefixChanged(int iEntryID, TPublicAccessPrefix config, bool Deleted, bool Created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPublicAccessPrefixChanged", "({0},{1},{2})", iEntryID, Deleted, Created);
            ms_Singleton.AddAction(new PublicAccessPrefixNotifyAction(iEntryID, config, Deleted, Created));
        }

        /// <summary>
        /// The same MembershipNotifyAction serves both directions. The flag pair (groupOwner false,
        /// userOwner true) tells the client the change was seen from the user side.
        /// </summary>
        public static void NotifyUserMembershipChanged(int iUserID, TMembership config, bool Deleted, bool Created, bool UserDeleted)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserMembershipChanged", "({0},{1},{2})", iUserID, Deleted, Created);
            // Worked example: NotifyUserMembershipChanged(5, m, false, true, false) reaches
            // Membership subscribers for entity 5 or 0 with groupOwner false, userOwner true and
            // ownerDeleted false.
            ms_Singleton.AddAction(new MembershipNotifyAction(iUserID, config, Deleted, Created, false, true, UserDeleted));
        }

        /// <summary>
        /// Group-side counterpart: groupOwner true, userOwner false.
        /// </summary>
        public static void NotifyGroupMembershipChanged(int iGroupID, TMembership config, bool Deleted = false, bool Created = false, bool GroupDeleted = false)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGroupMembershipChanged", "({0},{1},{2})", iGroupID, Deleted, Created);
            // Here the group ID is the entity. Matching compares only the integer, so a group and
            // a user with the same numeric ID reach the same entity-filtered Membership
            // subscribers.
            ms_Singleton.AddAction(new MembershipNotifyAction(iGroupID, config, Deleted, Created, true, false, GroupDeleted));
        }

        public static void NotifySignalRelationChanged(int SigRelID, TSignalRelation config, bool Deleted, bool Created)
        {
            // This method traces to ClassTrace, while the neighbouring Notify methods trace to
            // ClassTraceNotify.
            ClassTrace.TraceInfo("NotifySignalRelationChanged", "({0},{1},{2})", SigRelID, Deleted, Created);
            // SignalRelation delivery has no entity filter, so the ID reaches subscribers only as
            // the entity in TChangeInfo.
            ms_Singleton.AddAction(new SignalRelationNotifyAction(SigRelID, config, Deleted, Created));
        }

        public static void NotifyUserStaticPSK(int iUserID, byte[] key)
        {
            // Only the user ID is traced. The key bytes are not written to the trace.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserStaticPSK", "({0})", iUserID);
            ms_Singleton.AddAction(new UserStaticPSKNotifyAction(iUserID, key));
        }

        /// <summary>
        /// userID is sent as the TChangeInfo entity. The devices pushed when notifyPhone is set are
        /// found through config.UserID instead.
        /// </summary>
        public static void NotifyCti(int userID, TCtiSetting config, bool deleted, bool created, bool notifyPhone)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyCti", "({0})", userID);
            ms_Singleton.AddAction(new CtiNotifyAction(userID, config, deleted, created, notifyPhone));
        }

        /// <summary>
        /// No trace is written here; the action traces each delivery.
        /// </summary>
        public static void NotifyActivatePortLed(string strHostname, int iCardID, int iCardPortID)
        {
            ms_Singleton.AddAction(new ActivatePortLedNotifyAction(strHostname, iCardID, iCardPortID));
        }

        public static void NotifyUserSipCredentialsChanged(int entryID, SipCredentials config, DataModification dataModification)
        {
            // The trace label reads NotifyUserCredentialsChanged rather than the method name, so
            // searches for this method need that label.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserCredentialsChanged", "({0})", entryID);
            // dataModification is delivered in place of the two boolean flags that most other
            // actions use.
            ms_Singleton.AddAction(new UserSipCredentialsNotifyAction(entryID, config, dataModification));
        }
        /// <summary>
        /// The device info goes to every LorveniaDeviceConfiguration subscriber with userId as the
        /// entity. A null info still queues an action, which then delivers nothing.
        /// </summary>
        public static void NotifyLorveniaDeviceConfigurationChanged(int userId, LorveniaDeviceInfo config, DataModification dataModification)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyLorveniaDeviceConfigurationChanged", "({0})", userId);
            ms_Singleton.AddAction(new LorveniaDeviceConfigurationNotifyAction(userId, config, dataModification));
        }
        /// <summary>
        /// Provisioning settings have no entity. The action sends entity 0 to every subscriber of
        /// the type.
        /// </summary>
        public static void NotifyProvisioningSettingsChanged(ProvisioningSettings provisioningSettings, DataModification dataModification)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyProvisioningSettingsChanged", "()");
            ms_Singleton.AddAction(new ProvisioningSettingsNotifyAction(provisioningSettings, dataModification));
        }
        public static void NotifyEditablePhonebookEntryChanged(int entryId, DataModification dataModification)
        {
            // Neither entryId nor the kind of change is traced here; only the method name appears.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyEditablePhonebookEntryChanged", $"()");
            ms_Singleton.AddAction(new EditablePhonebookNotifyAction(entryId, dataModification));
        }
        
        /// <summary>
        /// The entryId parameter is not used; the action is keyed by config.Id, so config must not
        /// be null.
        /// </summary>
        public static void NotifyRemoteConnectorConfigChanged(int entryId, TRemoteConnectorConfig config)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyRemoteConnectorConfigChanged", "()");
            ms_Singleton.AddAction(new RemoteConnectorNotifyAction(config.Id, config));
        }
        public static void NotifyServerSettingsChanged(ServiceSetting config)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyServerSettingsChanged", "()");
            // Deleted and Created are fixed to false. The entity is computed from
            // config.GetOwnerHash() at delivery time, not here.
            ms_Singleton.AddAction(new ServerSettingNotifyAction(config, false, false));
        }

        public static void NotifyTenantQuotaInfoChanged(TenantFileQuotaInfo quotaInfo)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyTenantQuotaInfoChanged", "()");
            // quotaInfo is not read here, so a null value still reaches the action and is handed
            // to every subscriber of the type.
            ms_Singleton.AddAction(new TenantQuotaInfoNotifyAction(quotaInfo));
        }

        /// <summary>
        /// The user filter in the action reads quotaInfo.UserId inside its try. A null quotaInfo
        /// therefore throws on each subscriber's pass, and each one is removed.
        /// </summary>
        public static void NotifyUserQuotaInfoChanged(UserFileQuotaInfo quotaInfo)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserQuotaInfoChanged", "()");
            ms_Singleton.AddAction(new UserQuotaInfoNotifyAction(quotaInfo));
        }

        /// <summary>
        /// Group quota subscribers are matched on quotaInfo.GroupId when the action runs, not at
        /// this call.
        /// </summary>
        public static void NotifyGroupQuotaInfoChanged(GroupFileQuotaInfo quotaInfo)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyGroupQuotaInfoChanged", "()");
            ms_Singleton.AddAction(new GroupQuotaInfoNotifyAction(quotaInfo));
        }

        /// <summary>
        /// The entity ID passed on comes from config.NumMessages.UserId, not from entryId, so
        /// config and NumMessages must be non-null.
        /// </summary>
        public static void NotifyMessageCountChanged(int entryId, TMessageCount config)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyMessageCountChanged", "()");
            ms_Singleton.AddAction(new MessageCountNotifyAction(config.NumMessages.UserId, config));
        }

        /// <summary>
        /// Runs synchronously on the calling thread, not through the queue. Each of the user's
        /// devices is notified, and with clearCache its cached SIP credentials are dropped.
        /// </summary>
        public static void NotifyUserLorveniaDevices(int userId, bool clearCache)
        {
            // Runs on whichever thread calls it: the caller's thread for direct calls, the worker
            // thread when UserStaticNotifyAction or CtiNotifyAction invokes it.
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserDevices", "({0})", userId);

            // A new adapter is created and the device list is fetched afresh on every call;
            // nothing is cached between calls.
            var dataAdapter = new LorveniaDataAdapter();

            var devices = dataAdapter.GetUserPhoneDevices(0, userId);
            foreach (var device in devices)
            {
                // An exception from NotifyDevice or the cache removal ends the loop, so later
                // devices are neither notified nor cleared. On the worker, that exception is then
                // logged as a failed action.
                Provisioning.NotifyDevice(device);
                if (clearCache)
                {
                    // Cached credentials are removed per hardware ID so the next request reloads
                    // them.
                    SipCredentialLorveniaCache.Instance.RemoveSipCredentials(device.HardwareId);
                }
            }
        }

        /// <summary>
        /// Packs the user/profile pairs into a FeatureChanges payload. The collection must not be
        /// null because ToArray is called on it.
        /// </summary>
        public static void NotifyUserFeatureProfileIds(ICollection<Tuple<int, int>> userFeatureProfileIds, bool reloadProfiles = false)
        {
            // ToArray takes a snapshot of the caller's collection, so later changes to that
            // collection do not affect the queued payload.
            var featureChanges = new FeatureChanges
            {
                ReloadFeatureProfiles = reloadProfiles,
                UserFeatureProfileIds = userFeatureProfileIds.ToArray()
            };

            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserFeatureProfileIds", "(...)");
            // User ID -1 means only FeatureChanged subscriptions registered for entity 0 (all) or
            // for -1 receive this.
            ms_Singleton.AddAction(new FeatureNotifyAction(-1, featureChanges, false, false));
        }

        /// <summary>
        /// Both collections must not be null. ReloadFeatureProfiles is always false in this
        /// payload, whatever reloadProfiles is.
        /// </summary>
        public static void NotifyUserAddOnFeatureIds(ICollection<Tuple<int, Guid>> userAddOnFeatureIdsAdded, ICollection<Tuple<int, Guid>> userAddOnFeatureIdsRemoved, bool reloadProfiles = false)
        {
            // Both collections are copied with ToArray at call time, so the payload is fixed from
            // here on. reloadProfiles plays no part in what is sent.
            var featureChanges = new FeatureChanges
            {
                ReloadFeatureProfiles = false,
                UserAddOnFeatureIdsAdded = userAddOnFeatureIdsAdded.ToArray(),
                UserAddOnFeatureIdsRemoved = userAddOnFeatureIdsRemoved.ToArray()
            };

            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserAddOnFeatureIds", "(...)");
            ms_Singleton.AddAction(new FeatureNotifyAction(-1, featureChanges, false, false));
        }

        /// <summary>
        /// Single-entry form: one added (user, feature) pair and no removals.
        /// </summary>
        public static void NotifyUserNewAddOnFeatureId(int userId, Guid featureId)
        {
            // The single pair goes into a one-element array. UserAddOnFeatureIdsRemoved is not set
            // and keeps whatever default FeatureChanges gives it.
            var featureChanges = new FeatureChanges
            {
                ReloadFeatureProfiles = false,
                UserAddOnFeatureIdsAdded = new[] { new Tuple<int, Guid>(userId, featureId) },
            };

            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserAddOnFeatureIds", "(...)");
            ms_Singleton.AddAction(new FeatureNotifyAction(-1, featureChanges, false, false));
        }

        /// <summary>
        /// Single-entry form: one removed (user, feature) pair and no additions.
        /// </summary>
        public static void NotifyUserRemovedAddOnFeatureId(int userId, Guid featureId)
        {
            // Mirror of NotifyUserNewAddOnFeatureId: the removed array holds one pair and the
            // added array is not set.
            var featureChanges = new FeatureChanges
            {
                ReloadFeatureProfiles = false,
                UserAddOnFeatureIdsRemoved = new[] { new Tuple<int, Guid>(userId, featureId) },
            };

            ChangeManager.ClassTraceNotify.TraceInfo("NotifyUserAddOnFeatureIds", "(...)");
            ms_Singleton.AddAction(new FeatureNotifyAction(-1, featureChanges, false, false));
        }

        public static void NotifyLdapReloadCache()
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyLdapReloadCache", "()");
            // The reload goes through the queue, so it runs after actions queued before it, such
            // as earlier editable phonebook changes.
            ms_Singleton.AddAction(new LdapReloadCacheNotifyAction());
        }
        /// <summary>
        /// Reload subscribers registered for entity 0 receive this. Entity ID 0 also matches only
        /// those subscribers.
        /// </summary>
        public static void NotifyServerCacheReload()
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyServerCacheReload", "()");
            ms_Singleton.AddAction(new ChangedNotifyAction(SubscriptionType.Reload, 0, false, false));
        }

        /// <summary>
        /// The event info is built here on the caller's thread. The transcription is included only
        /// when requested.
        /// </summary>
        public static void NotifyVoiceMessage(CallJournalUpdate callJournalUpdate, bool includeTranscription, bool deleted, bool created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyVoiceMessage", "()");
            // ToVoiceMessageEventInfo runs here on the caller's thread. callJournalUpdate must not
            // be null because its UserId is read as well.
            ms_Singleton.AddAction(new VoiceMessageNotifyAction(
                callJournalUpdate.UserId,
                callJournalUpdate.ToVoiceMessageEventInfo(includeTranscription),
                deleted,
                created));
        }

        /// <summary>
        /// Worked example: NotifyVoiceMessage(u, addVoiceMessage: true) calls the full overload
        /// with includeTranscription false, deleted false and created true. The argument order maps
        /// remove to deleted and add to created.
        /// </summary>
        public static void NotifyVoiceMessage(CallJournalUpdate callJournalUpdate, bool addVoiceMessage = false, bool removeVoiceMessage = false)
            => NotifyVoiceMessage(callJournalUpdate, false, removeVoiceMessage, addVoiceMessage);

        /// <summary>
        /// originatingSubscription lets the client that made the change be skipped when the worker
        /// delivers it.
        /// </summary>
        public static void NotifyPhoneSettings(PhoneSettingDto phoneSetting, bool deleted, bool created, Guid? originatingSubscription = null)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyPhoneSettings", "()");
            // phoneSetting.UserId is read here, so phoneSetting must not be null. That ID is the
            // entity subscribers are matched on.
            ms_Singleton.AddAction(new PhoneSettingsNotifyAction(phoneSetting.UserId, phoneSetting, deleted, created, originatingSubscription));
        }

        public static void NotifyMsTeamsDirectRoutingUser(TeamsDirectRoutingUserInfo directRoutingUser, bool deleted, bool created)
        {
            ChangeManager.ClassTraceNotify.TraceInfo("NotifyMsTeamsDirectRoutingUser", "()");
            // directRoutingUser.UserId is read on the caller's thread, so a null argument throws
            // before anything is queued.
            ms_Singleton.AddAction(new MsTeamsDirectRoutingNotifyAction(directRoutingUser.UserId, directRoutingUser, deleted, created));
        }
        
        #endregion

        /// <summary>
        /// Starting capacities per type: 4 for LED, 100 for UserChanged, 16 otherwise. This only
        /// affects the first allocation, not any limit.
        /// </summary>
        private static int GetInitialListSize(SubscriptionType eType)
        {
            switch (eType)
            {
                case SubscriptionType.LED:
                    return 4;
                case SubscriptionType.UserChanged:
                    return 100;
                default:
                    return 16;
            }
        }

        /// <summary>
        /// Returns a copy made under the lock. Actions can then enumerate it and call
        /// RemoveSubscription (which changes the real map) in the same loop without an enumeration
        /// error. An unknown type yields an empty dictionary, never null.
        /// </summary>
        internal static Dictionary<System.Guid, Subscription> GetSubscriptionList(SubscriptionType eType)
        {
            // The lock keeps the copy consistent with concurrent adds and removals. Callbacks
            // later run without holding it, so a slow client does not block AddSubscription or
            // RemoveSubscription.
            lock (ms_Lock)
            {
                if (ms_cSubscriptionMap.ContainsKey(eType))
                {
                    return new Dictionary<System.Guid, Subscription>(ms_cSubscriptionMap[eType]);
                }

                return new Dictionary<System.Guid, Subscription>(0);
            }
        }

        /// <summary>
        /// A null action is ignored. Every accepted action increments the pending counter once; the
        /// worker decrements it once after processing.
        /// </summary>
        private void AddAction(NotifyAction action)
        {
            if (action != null)
            {
                // The action is enqueued before the counter and the Set, so when the worker wakes,
                // the action is already visible in the queue.
                m_Queue.Enqueue(action);

                if (pendingNotifiesCount != null)
                {
                    pendingNotifiesCount.Increment();
                }

                // Wakes the worker if it is waiting. A signal set while the worker is busy is read
                // on its next pass.
                m_WaitEvent.Set();
            }
        }

        /// <summary>
        /// Worker loop. It waits when the queue is empty, then drains everything that is queued. An
        /// exception from one action is logged and the loop continues, so one failing action never
        /// stops delivery. The loop runs until m_Stop is set.
        /// </summary>
        private void worker()
        {
            ClassTrace.TraceInfo("worker", "starting");

            // The stop test sits at the bottom of the loop, so the body runs at least once even if
            // m_Stop is set before the thread gets going.
            do
            {
                // This outer try covers only failures outside ProcessAction, such as queue
                // operations. Action failures are handled by the inner try below.
                try
                {
                    // The wait is skipped while items remain or a stop is requested, so a Stop
                    // during a busy period exits after the current drain.
                    if (m_Queue.Count == 0 && !m_Stop)
                    {
                        m_WaitEvent.Reset();
                        // The 100000 ms timeout (100 s) bounds the wait, so the stop flag and
                        // queue are rechecked at least that often even without a Set. The queue
                        // is checked again after Reset, which drops a Set that came before it.
                        if (m_Queue.Count == 0 && !m_Stop)
                            m_WaitEvent.WaitOne(100000, false);
                    }

                    // Drains the whole queue before waiting again. Items enqueued during the drain
                    // are handled in the same pass.
                    while (m_Queue.Count > 0)
                    {
                        // Verbose trace of the queue length, written once for every item
                        // processed.
                        ClassTrace.TraceVerbose("worker", "inner loop: Queue size {0}", m_Queue.Count);

                        // Items are cast to SubsAction. AddAction accepts only NotifyAction, which
                        // derives from it.
                        SubsAction action = (SubsAction)m_Queue.Dequeue();

                        try
                        {
                            // Runs synchronously on this thread. There is no second worker, so a
                            // slow subscriber callback inside delays every action queued behind
                            // it.
                            action.ProcessAction();
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is logged, not the stack. The action has
                            // already left the queue and is not retried.
                            ClassTrace.TraceError("worker", "action failed: {0}, {1}", action.ToString(), ex.Message);
                        }

                        // Both counters update whether or not the action threw, so pending stays
                        // equal to the queue length.
                        if (pendingNotifiesCount != null)
                        {
                            pendingNotifiesCount.Decrement();
                        }

                        if (notifiesPerSecondCount != null)
                        {
                            notifiesPerSecondCount.Increment();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Example of a failure that lands here: Clear runs on another thread between
                    // the Count check and Dequeue, Dequeue throws InvalidOperationException on the
                    // now empty queue, and the loop carries on with its next pass.
                    ClassTrace.TraceError("worker", "Error in Queue management: {0}", ex.Message);

                    // The full exception is written only when verbose tracing is switched on.
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(ex, true);
                    }
                }
            } while (!m_Stop);

            // Reached once m_Stop is seen at the bottom of a pass. Actions queued after the last
            // drain stay in the queue unprocessed.
            ClassTrace.TraceInfo("worker", "stopped");
        }

        /// <summary>
        /// Base of every queued unit of work. ProcessAction runs on the worker thread.
        /// </summary>
        internal abstract class SubsAction
        {
            /// <summary>
            /// Each implementation decides for itself which subscribers to call and how to handle
            /// their failures. The worker only catches what escapes.
            /// </summary>
            public abstract void ProcessAction();
        }

        /// <summary>
        /// Action bound to one subscription type. Its ProcessAction reads the subscriber list of
        /// m_eNotifyType.
        /// </summary>
        internal abstract class NotifyAction : SubsAction
        {
            /// <summary>
            /// Set by each derived constructor. Most ProcessAction implementations pass it to
            /// GetSubscriptionList and to RemoveSubscription when a delivery fails.
            /// </summary>
            protected SubscriptionType m_eNotifyType;

            public NotifyAction(SubscriptionType eType)
            {
                m_eNotifyType = eType;
            }
        }

        /// <summary>
        /// Probes every live subscription of every type with an empty OnNotifyChanged. Any
        /// subscription whose callback throws is removed, and the affected users are logged.
        /// </summary>
        internal class HouseKeepingAction : NotifyAction
        {
            /// <summary>
            /// Unspecified only satisfies the base constructor. ProcessAction walks all enum values
            /// itself.
            /// </summary>
            public HouseKeepingAction() : base(SubscriptionType.Unspecified)
            {
            }

            /// <summary>
            /// Runs on the worker, so no other notification is delivered while the probe works
            /// through every subscription of every type.
            /// </summary>
            public override void ProcessAction()
            {
                ChangeManager.ClassTrace.Trace("HouseKeeping", $"Starting");

                // Times the whole probe for the final trace line.
                Stopwatch sw = Stopwatch.StartNew();

                bool removedSubscription = false;
                // Collects the users whose probes failed, for the summary trace at the end of the
                // run.
                var usersWithDisconnectedSubscriptions = new HashSet<QualilifiedEntityID>();

                // Every SubscriptionType value is visited, including types with no subscriptions;
                // those return an empty copy.
                foreach (SubscriptionType eType in Enum.GetValues(typeof(SubscriptionType)))
                {
                    // The list is a copy, so removing entries below does not disturb this
                    // enumeration.
                    Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(eType);
                    // Counts removals for the current type only; it starts again at 0 for each
                    // type.
                    int iSubsCount = 0;
                    foreach (var subscriptionGuid in cMap.Keys)
                    {
                        // Unlike the delivery actions, the probe has a single catch for every
                        // exception type, so any failure, not only an aborted channel, removes the
                        // subscription.
                        try
                        {
                            // The probe sends an empty GUID, zero IDs and today's date. Clients
                            // receive it like any other change notification, so they must tolerate
                            // it.
                            cMap[subscriptionGuid].Callback.OnNotifyChanged(
                                new TChangeInfo(Guid.Empty, 0, 0, 0, DateTime.Today, false, false), new List<string>());
                            // A successful probe is recorded through OnNotifySent, just as a real
                            // delivery is.
                            cMap[subscriptionGuid].OnNotifySent();
                        }
                        catch(Exception ex)
                        {
                            // remember the affected user
                            usersWithDisconnectedSubscriptions.Add(cMap[subscriptionGuid].UserID ?? new QualilifiedEntityID(1, 0, QualilifiedEntityType.EntityOther));

                            // The copy still holds the entry after removal, so reading
                            // cMap[subscriptionGuid].UserID again below still works.
                            ChangeManager.RemoveSubscription(eType, subscriptionGuid);
                            iSubsCount++;
                            removedSubscription = true;
                            // The per-subscription detail and the exception are written only when
                            // info tracing is on. The per-type removal count below is traced
                            // without that condition.
                            if (ChangeManager.ClassTrace.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTrace.Trace("HouseKeeping", $"Error testing subscription {subscriptionGuid} of type {eType} for user {cMap[subscriptionGuid].UserID ?? new IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityID(1, 0, IpPbxCDSSharedServiceLib.CommonModules.QualilifiedEntityType.EntityOther)}");
                                ChangeManager.ClassTrace.TraceException(ex, true);
                            }
                        }
                    }
                    if (iSubsCount > 0)
                    {
                        ChangeManager.ClassTrace.Trace("HouseKeeping", $"{eType}: {iSubsCount} subs removed.");
                    }
                }

                if (removedSubscription)
                {
                    // A full collection runs only after at least one subscription was dropped, to
                    // reclaim the released callback channels.
                    GC.Collect();
                }

                if (usersWithDisconnectedSubscriptions.Count > 0)
                {
                    // Each user is written in parentheses in its ToString form, separated by
                    // commas.
                    ChangeManager.ClassTrace.Trace("HouseKeeping", $"Users with disconnected subscriptions: " + string.Join(",", usersWithDisconnectedSubscriptions.Select(x => $"({x})")));
                }

                sw.Stop();

                ChangeManager.ClassTrace.Trace("HouseKeeping", $"Done in: {sw.Elapsed}");
            }
        }

        /// <summary>
        /// Forwards an editable phonebook change to the LDAP phonebook cache only. Despite the
        /// PhoneBook type, no subscriber callback is invoked.
        /// </summary>
        internal class EditablePhonebookNotifyAction : NotifyAction
        {
            private int entryId;
            private DataModification dataModification;

            /// <summary>
            /// The PhoneBook type only satisfies the base constructor; this action never reads
            /// m_eNotifyType.
            /// </summary>
            public EditablePhonebookNotifyAction(int entryId, DataModification dataModification) : base(SubscriptionType.PhoneBook)
            {
                this.entryId = entryId;
                this.dataModification = dataModification;
            }

            public override void ProcessAction()
            {
                // If the synchronizer is not ready, the change is dropped rather than retried.
                if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                {
                    ClassTraceNotify.TraceWarning("LdapNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                    return;
                }
                // Not wrapped in a try, so an exception from the cache leaves ProcessAction and
                // the worker logs it as a failed action.
                LdapGlobalPhonebookCache.Instance.ChangeManagementEditablePhonebookEntryChanged(entryId, dataModification);
                ClassTraceNotify.TraceInfo("LdapNotifyAction", "ChangeManagementEditablePhonebookEntryChanged succeeded");
            }
        }
        
        /// <summary>
        /// General change action. Notifies subscribers of the given type with the entity ID and the
        /// deleted and created flags, and sends an empty property list.
        /// </summary>
        internal class ChangedNotifyAction : NotifyAction
        {
            /// <summary>
            /// The entity sent to subscribers and compared with their EntityID. It is -1 for the
            /// provider profile cases and for feature-style calls.
            /// </summary>
            private int m_iEntityID;
            private bool Deleted;
            private bool Created;
            /// <summary>
            /// Set when the action is constructed, so clients see the enqueue time (UTC), not the
            /// delivery time.
            /// </summary>
            private DateTime Changed = DateTime.UtcNow;

            public ChangedNotifyAction(SubscriptionType Type, int EntityID, bool Deleted, bool Created)
                : base(Type)
            {
                m_iEntityID = EntityID;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            /// <summary>
            /// Worked example: with subscriptions for entities 0, 7 and 9, a change for entity 7
            /// reaches the 0 and 7 subscriptions. A change for entity -1 reaches only the 0
            /// subscription, unless one was registered for -1.
            /// </summary>
            public override void ProcessAction()
            {
                // A fresh copy is taken per run, so a subscription added after this line waits for
                // the next action of its type.
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    // Matching rule used by most actions: a subscription with EntityID 0 receives
                    // every entity, and any other value receives only that exact entity.
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            // NextNotifyId and NotifyCount are read before OnNotifySent, so each
                            // delivery carries the sequence values as they were before it was
                            // sent.
                            cMap[gSubsID].Callback.OnNotifyChanged(
                                new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iEntityID, Changed, Deleted, Created), new List<string>());
                            ChangeManager.ClassTraceNotify.TraceInfo("ChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            // Runs only after a successful callback, so the per-subscription
                            // notify sequence advances only on delivery.
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            // An aborted channel is logged at info level, without the exception.
                            // Other failures below log a warning and, with info tracing on, the
                            // exception. Both paths remove the subscription.
                            ChangeManager.ClassTraceNotify.TraceInfo("ChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            // Removal changes only the real map, not this copy, so the loop
                            // continues with the next subscriber.
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("ChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a global configuration change with the changed property names. The entity is
        /// the config's EntryID.
        /// </summary>
        internal class GlobalChangedNotifyAction : NotifyAction
        {
            /// <summary>
            /// Taken from Config.EntryID, so a subscriber can register for one global configuration
            /// entry or for 0 to get all of them.
            /// </summary>
            private int m_iEntityID;
            private TGlobalConfig Config;
            /// <summary>
            /// Stored as given and passed to each subscriber. Every subscriber in one run receives
            /// the same list object.
            /// </summary>
            private List<string> ModifiedProperties;
            private DateTime Changed = DateTime.UtcNow;

            public GlobalChangedNotifyAction(TGlobalConfig Config, List<string> ModifiedProperties)
                : base(SubscriptionType.GlobalConfig)
            {
                // Config must not be null because EntryID is read in the constructor, on the
                // caller's thread.
                m_iEntityID = Config.EntryID;
                this.Config = Config;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            // Global configuration changes are sent with deleted and created both
                            // false; this action has no flags of its own.
                            cMap[gSubsID].Callback.OnNotifyGlobalConfigChanged(new TChangeInfo(
                                gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iEntityID, Changed, false, false), Config, ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GlobalChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as GlobalChangedNotifyAction, for the global media configuration.
        /// </summary>
        internal class GlobalMediaChangedNotifyAction : NotifyAction
        {
            private int m_iEntityID;
            private TGlobalMediaConfig Config;
            private List<string> ModifiedProperties;
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// Same shape as GlobalChangedNotifyAction; only the callback and the config type
            /// differ. The entity is read from config.EntryID here, on the caller's thread.
            /// </summary>
            public GlobalMediaChangedNotifyAction(TGlobalMediaConfig Config, List<string> ModifiedProperties)
                : base(SubscriptionType.GlobalMediaConfig)
            {
                m_iEntityID = Config.EntryID;
                this.Config = Config;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            // ModifiedProperties is the same list object for every subscriber in
                            // this run.
                            cMap[gSubsID].Callback.OnNotifyGlobalMediaConfigChanged(new TChangeInfo(gSubsID
                                , cMap[gSubsID].NextNotifyId
                                , cMap[gSubsID].NotifyCount, m_iEntityID, Changed, false, false), Config, ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalMediaChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalMediaChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GlobalMediaChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, for the global firmware/FTP configuration.
        /// </summary>
        internal class GlobalFrimwareChangedNotifyAction : NotifyAction
        {
            private int m_iEntityID;
            private TGlobalFirmware Config;
            private List<string> ModifiedProperties;
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// Built only by NotifyGlobalFirmwareFTPConfigChanged in this class. It targets
            /// GlobalFirmwareFTP subscribers and matches on config.EntryID.
            /// </summary>
            public GlobalFrimwareChangedNotifyAction(TGlobalFirmware Config, List<string> ModifiedProperties)
                : base(SubscriptionType.GlobalFirmwareFTP)
            {
                m_iEntityID = Config.EntryID;
                this.Config = Config;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            // Delivered through OnNotifyGlobalFirmwareConfigChanged together with
                            // the changed property names.
                            cMap[gSubsID].Callback.OnNotifyGlobalFirmwareConfigChanged(new TChangeInfo(gSubsID
                                , cMap[gSubsID].NextNotifyId
                                , cMap[gSubsID].NotifyCount, m_iEntityID, Changed, false, false), Config, ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalFrimwareChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalFrimwareChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GlobalFrimwareChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, for the global recording configuration.
        /// </summary>
        internal class GlobalRecordingChangedNotifyAction : NotifyAction
        {
            private int m_iEntityID;
            private TRecordingConfig Config;
            private List<string> ModifiedProperties;
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// The entity is config.EntryID, as in the other global configuration actions, so
            /// config must not be null.
            /// </summary>
            public GlobalRecordingChangedNotifyAction(TRecordingConfig Config, List<string> ModifiedProperties)
                : base(SubscriptionType.GlobalRecordingConfig)
            {
                m_iEntityID = Config.EntryID;
                this.Config = Config;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyGlobalRecordingConfigChanged(new TChangeInfo(gSubsID
                                , cMap[gSubsID].NextNotifyId
                                , cMap[gSubsID].NotifyCount, m_iEntityID, Changed, false, false), Config, ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalRecordingChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalRecordingChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GlobalRecordingChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            // In this action the exception detail goes to ClassTrace and depends
                            // on that channel's switch, while the warning line above goes to
                            // ClassTraceNotify.
                            if (ChangeManager.ClassTrace.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTrace.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Same pattern, for the global user configuration.
        /// </summary>
        internal class GlobalUserConfigChangedNotifyAction : NotifyAction
        {
            private int m_iEntityID;
            private TGlobalUserConfig Config;
            private List<string> ModifiedProperties;
            private DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// Same shape as the other global actions; config.EntryID is read here, on the caller's
            /// thread.
            /// </summary>
            public GlobalUserConfigChangedNotifyAction(TGlobalUserConfig Config, List<string> ModifiedProperties)
                : base(SubscriptionType.GlobalUserConfig)
            {
                m_iEntityID = Config.EntryID;
                this.Config = Config;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iEntityID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyGlobalUserConfigChanged(new TChangeInfo(
                                gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount
                                , m_iEntityID, Changed, false, false), Config, ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalUserConfigChangedNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, m_iEntityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("GlobalUserConfigChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GlobalUserConfigChangedNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            // As in the recording action, the exception detail goes to ClassTrace
                            // and depends on that channel's switch.
                            if (ChangeManager.ClassTrace.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTrace.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's forwarding configuration to subscribers of that user or of all users.
        /// </summary>
        internal class ForwardingNotifyAction : NotifyAction
        {
            /// <summary>
            /// The user whose forwarding changed. It is used both for matching and as the
            /// TChangeInfo entity.
            /// </summary>
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TForwardingConfig Config;

            public ForwardingNotifyAction(int UserID, TForwardingConfig Config, bool Deleted, bool Created)
                : base(SubscriptionType.ForwardingConfig)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // Config is passed without inspection, whatever the deleted and
                            // created flags say.
                            cMap[gSubsID].Callback.OnNotifyUserForwardingChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("ForwardingNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("ForwardingNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("ForwardingNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's media configuration to subscribers of that user or of all users.
        /// </summary>
        internal class UserMediaNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TUserMediaConfig Config;

            public UserMediaNotifyAction(int UserID, TUserMediaConfig Config, bool Deleted, bool Created)
                : base(SubscriptionType.UserMediaConfig)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // Calls OnNotifyUserMediaChanged; the entity in TChangeInfo is the
                            // user ID.
                            cMap[gSubsID].Callback.OnNotifyUserMediaChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMediaNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMediaNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserMediaNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a system phone provisioning event. It uses the DataModification form of
        /// TChangeInfo instead of the deleted and created flags.
        /// </summary>
        internal class UserSystemPhoneNotifyAction : NotifyAction
        {
            private readonly int m_iUserID;
            private DataModification dataModification;
            DateTime Changed = DateTime.UtcNow;
            private TUserSystemPhone Config;

            /// <summary>
            /// NotifyUserSystemPhoneChanged is its only creator in this class and always passes
            /// DataModification.Modified.
            /// </summary>
            public UserSystemPhoneNotifyAction(int userId, TUserSystemPhone config, DataModification dataModification)
                : base(SubscriptionType.UserSystemPhone)
            {
                m_iUserID = userId;
                this.Config = config;
                this.dataModification = dataModification;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // Uses the TChangeInfo overload that takes a DataModification instead
                            // of the two boolean flags.
                            cMap[gSubsID].Callback.OnNotifyUserSystemPhoneChanged(
                                new TChangeInfo(
                                    gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed,
                                    dataModification), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyUserSystemPhoneChanged", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyUserSystemPhoneChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("OnNotifyUserSystemPhoneChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a mobile identification number entry. The ID passed in is matched against
        /// subscription entity IDs.
        /// </summary>
        internal class MobileIdentificationNumberNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TMobileIdentificationNumber Config;

            /// <summary>
            /// The UserID parameter receives the entryID that
            /// NotifyMobileIdentificationNumberChanged passes, so matching is on the entry ID.
            /// </summary>
            public MobileIdentificationNumberNotifyAction(int UserID, TMobileIdentificationNumber Config, bool Deleted, bool Created)
                : base(SubscriptionType.MIN)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyMobileIndentificationNumberChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("MobileIdentificationNumberNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("MobileIdentificationNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("MobileIdentificationNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's voicemail counter.
        /// </summary>
        internal class VoicemailCounterNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TVoicemailCounter Config;

            public VoicemailCounterNotifyAction(int UserID, TVoicemailCounter Config, bool Deleted, bool Created)
                : base(SubscriptionType.VoiceMailCounter)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // Delivers the counter object through OnNotifyVoiceMailCounterChanged
                            // with the user ID as the entity.
                            cMap[gSubsID].Callback.OnNotifyVoiceMailCounterChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("VoicemailCounterNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("VoicemailCounterNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("VoicemailCounterNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers LORVENIA firmware entries to every subscriber of the type. There is no entity
        /// filter, and the entity in TChangeInfo is always -1.
        /// </summary>
        internal class LorveniaFirmwareNotifyAction : NotifyAction
        {
            private readonly bool _deleted;
            private readonly bool _created;
            /// <summary>
            /// Held in the shared Firmware form; the first constructor converts into it, and the
            /// second takes it as given.
            /// </summary>
            private readonly IpPbx.Configuration.Controller.Model.Firmware _config;
            private readonly DateTime _changed = DateTime.UtcNow;

            /// <summary>
            /// Converts a LORVENIA firmware record into the shared Firmware model. The file type is
            /// always Flash and logo support is always off.
            /// </summary>
            public LorveniaFirmwareNotifyAction(FirmwareLorvenia config, bool deleted, bool created) : base(SubscriptionType.LorveniaFirmware)
            {
                _config = new IpPbx.Configuration.Controller.Model.Firmware
                {
                    Enabled = config.UpdateEnabled,
                    PhoneID = config.DeviceTypeId,
                    Version = config.FwVersion,
                    Url = config.FwUrl,
                    SupportsLogoOnDevice = false,
                    FileType = IpPbx.Configuration.Controller.Model.FirmwareFileType.Flash,
                    EntryID = config.Id
                };
                _deleted = deleted;
                _created = created;
            }

            /// <summary>
            /// Takes a shared Firmware model directly, with no conversion. A null config is stored
            /// as it is.
            /// </summary>
            public LorveniaFirmwareNotifyAction(IpPbx.Configuration.Controller.Model.Firmware config, bool deleted, bool created) : base(
                SubscriptionType.LorveniaFirmware)
            {
                _config = config;
                _deleted = deleted;
                _created = created;
            }

            
            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                // No EntityID check: every LorveniaFirmware subscription receives every firmware
                // change.
                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        cMap[gSubsID].Callback.OnLorveniaFirmwareChanged(
                            new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, -1, _changed, _deleted, _created)
                            , _config);

                        // The trace reads _config.PhoneID and Version after the callback, inside
                        // the try. With a null _config, a subscriber whose callback returned is
                        // still removed by the exception raised here.
                        ChangeManager.ClassTraceNotify.TraceInfo("LorveniaFirmwareNotifyAction", "OnLorveniaFirmwareChanged(" + _config.PhoneID + ", " + _config.Version + ") succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("LorveniaFirmwareNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("LorveniaFirmwareNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers feature and add-on changes. The Notify methods build it with user ID -1, which
        /// matches entity 0 (all) or -1 subscriptions only.
        /// </summary>
        internal class FeatureNotifyAction : NotifyAction
        {
            private readonly int _userId;
            private readonly bool _deleted;
            private readonly bool _created;
            private readonly FeatureChanges _config;
            private readonly DateTime _changed = DateTime.UtcNow;

            /// <summary>
            /// The Notify methods in this class create it with userId -1 and with false for both
            /// flags.
            /// </summary>
            public FeatureNotifyAction(int userId, FeatureChanges config, bool deleted, bool created) : base(SubscriptionType.FeatureChanged)
            {
                _userId = userId;
                _config = config;
                _deleted = deleted;
                _created = created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == _userId)
                    {
                        try
                        {
                            // The entity sent is _userId, which is -1 for every call made from
                            // this class.
                            cMap[gSubsID].Callback.OnNotifyFeatureChange(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _userId, _changed, _deleted, _created), _config);
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyLicenseAndFeatureChange", "OnNotifyChanged({0}) succeeded", _userId);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyLicenseAndFeatureChange", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("OnNotifyLicenseAndFeatureChange", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's remote inquiry settings.
        /// </summary>
        internal class RemoteInquiryNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TRemoteInquiry Config;

            public RemoteInquiryNotifyAction(int UserID, TRemoteInquiry Config, bool Deleted, bool Created)
                : base(SubscriptionType.RemoteInquiry)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyUserRemoteInquiryChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            // This success line traces the subscription ID, where the sibling
                            // actions trace the user ID.
                            ChangeManager.ClassTraceNotify.TraceInfo("RemoteInquiryNotifyAction", "OnNotifyChanged({0}) succeeded", gSubsID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("RemoteInquiryNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("RemoteInquiryNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                            // The exception detail here depends on ClassTrace's switch, not on
                            // ClassTraceNotify's.
                            if (ChangeManager.ClassTrace.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTrace.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's static data. After the callbacks it may also push the change to the
        /// user's devices and then update the LDAP phonebook cache.
        /// </summary>
        internal class UserStaticNotifyAction : NotifyAction
        {
            private readonly int m_iUserID;
            private readonly bool Deleted;
            private readonly bool Created;
            private readonly bool NotifyPhone;
            DateTime Changed = DateTime.UtcNow;
            private TUserStatic Config;

            /// <summary>
            /// NotifyPhone is the only extra flag compared with the other per-user actions.
            /// </summary>
            public UserStaticNotifyAction(int UserID, TUserStatic Config, bool Deleted, bool Created, bool NotifyPhone)
                : base(SubscriptionType.UserStaticConfig)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
                this.NotifyPhone = NotifyPhone;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyUserStaticChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserStaticNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserStaticNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserStaticNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }

                // Device notification runs after all subscriber callbacks, synchronously on the
                // worker. It clears the cached SIP credentials of each device.
                if (NotifyPhone)
                {
                    // An exception from the device push leaves ProcessAction here. The LDAP update
                    // below is then skipped for this change, and the worker logs the failure.
                    ChangeManager.NotifyUserLorveniaDevices(m_iUserID, true);
                }

                // LDAP update is skipped when the synchronizer is not ready. Subscriber callbacks
                // and device pushes have already happened by then.
                if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                {
                    ClassTraceNotify.TraceWarning("UserStaticNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                    return;
                }
                // The cache receives the same Config and flags that the subscribers got.
                LdapGlobalPhonebookCache.Instance.ChangeManagementUserStaticChanged(m_iUserID, Config, Deleted, Created);
                ChangeManager.ClassTraceNotify.TraceInfo("UserStaticNotifyAction", "ChangeManagementUserStaticChanged succeeded");
            }
        }

        /// <summary>
        /// Delivers a user's Meu configuration.
        /// </summary>
        internal class UserMeuNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TUserMeuConfig Config;

            public UserMeuNotifyAction(int UserID, TUserMeuConfig Config, bool Deleted, bool Created)
                : base(SubscriptionType.UserMeuConfig)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // OnNotifyUserMeuChanged receives the TUserMeuConfig unchanged, with
                            // the user ID as entity.
                            cMap[gSubsID].Callback.OnNotifyUserMeuChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMeuNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMeuNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserMeuNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's Meu client configuration.
        /// </summary>
        internal class UserMeuClientNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TUserMeuClientConfig Config;

            public UserMeuClientNotifyAction(int UserID, TUserMeuClientConfig Config, bool Deleted, bool Created)
                : base(SubscriptionType.UserMeuClientConfig)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyUserMeuClientChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            // Success and abort lines use the UserMeuSelfNotifyAction label and
                            // the warning uses UserMeuNotifyAction, so log searches for this
                            // action need both labels.
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMeuSelfNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserMeuSelfNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserMeuNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's phone configuration.
        /// </summary>
        internal class UserPhoneNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TPhoneUser Config;

            public UserPhoneNotifyAction(int UserID, TPhoneUser Config, bool Deleted, bool Created)
                : base(SubscriptionType.UserPhone)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // OnNotifyUserPhoneChanged receives the TPhoneUser for the matched
                            // user.
                            cMap[gSubsID].Callback.OnNotifyUserPhoneChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserPhoneNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserPhoneNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserPhoneNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's phone client configuration.
        /// </summary>
        internal class UserPhoneClientNotifyAction : NotifyAction
        {
            private int m_iUserID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            private TPhoneUserClient Config;

            public UserPhoneClientNotifyAction(int UserID, TPhoneUserClient Config, bool Deleted, bool Created)
                : base(SubscriptionType.UserPhoneClient)
            {
                m_iUserID = UserID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            // Delivers the TPhoneUserClient through
                            // OnNotifyUserPhoneClientChanged.
                            cMap[gSubsID].Callback.OnNotifyUserPhoneClientChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iUserID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserPhoneClientNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserPhoneClientNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserPhoneClientNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a certificate thumbprint change for a user. All exceptions share one handler,
        /// which traces a warning and removes the subscription.
        /// </summary>
        internal class UserCertificateNotifyAction : NotifyAction
        {
            int m_iUserID;
            string m_Thumbprint;
            bool m_Deleted;
            bool m_Created;
            DateTime m_Changed = DateTime.UtcNow;

            public UserCertificateNotifyAction(int UserID, string Thumbprint, bool Deleted, bool Created)
                : base(SubscriptionType.UserCertificate)
            {
                m_iUserID = UserID;
                m_Thumbprint = Thumbprint;
                m_Deleted = Deleted;
                m_Created = Created;
            }

            public override void ProcessAction()
            {
                // Matching uses the user ID, as in the other per-user actions; only the error
                // handling differs.
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iUserID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyUserCertificateChanged(new TChangeInfo(
                                gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount,
                                m_iUserID, m_Changed, m_Deleted, m_Created), m_Thumbprint);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserCertificateNotifyAction", "OnNotifyChanged({0}) succeeded", m_iUserID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserCertificateNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                            
                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a group change, then passes it to the LDAP phonebook cache if that is ready.
        /// </summary>
        internal class GroupNotifyAction : NotifyAction
        {
            /// <summary>
            /// The group whose data changed. It is both the matching key and the entity that is
            /// sent.
            /// </summary>
            int groupID;
            bool deleted;
            bool created;
            DateTime Changed = DateTime.UtcNow;
            TGroup config;

            public GroupNotifyAction(int groupID, TGroup config, bool deleted, bool created)
                : base(SubscriptionType.Groups)
            {
                this.groupID = groupID;
                this.config = config;
                this.deleted = deleted;
                this.created = created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    // Subscriptions match on the group ID, not on a user ID.
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == groupID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyGroupChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, groupID, Changed, deleted, created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("GroupNotifyAction", "OnNotifyChanged({0}) succeeded", groupID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            // The aborted-channel info line for this action goes to ClassTrace
                            // rather than ClassTraceNotify.
                            ChangeManager.ClassTrace.TraceInfo("GroupNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("GroupNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }

                // As in UserStaticNotifyAction, the LDAP step runs after the subscriber loop and
                // is skipped with a warning when the synchronizer is not initialized.
                if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                {
                    ClassTraceNotify.TraceWarning("GroupNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                    return;
                }
                // An exception here is not caught in this action; it reaches the worker's
                // per-action handler.
                LdapGlobalPhonebookCache.Instance.ChangeManagementGroupChanged(groupID, config, deleted, created);
                ChangeManager.ClassTraceNotify.TraceInfo("GroupNotifyAction", "ChangeManagementGroupChanged succeeded");
            }
        }

        /// <summary>
        /// Delivers a port's host-enabled state, matched on port ID.
        /// </summary>
        internal class PortHostEnabledNotifyAction : NotifyAction
        {
            private int m_iPortID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TPortHostEnabled Config;

            public PortHostEnabledNotifyAction(int PortID, TPortHostEnabled Config, bool Deleted, bool Created)
                : base(SubscriptionType.PortHostEnabled)
            {
                m_iPortID = PortID;
                this.Config = Config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == m_iPortID)
                    {
                        try
                        {
                            // OnNotifyPortHostEnabledChanged carries the TPortHostEnabled object,
                            // with the port ID as entity.
                            cMap[gSubsID].Callback.OnNotifyPortHostEnabledChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, m_iPortID, Changed, Deleted, Created), Config);
                            ChangeManager.ClassTraceNotify.TraceInfo("PortHostEnabledNotifyAction", "OnNotifyChanged({0}) succeeded", m_iPortID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("PortHostEnabledNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("PortHostEnabledNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            // The exception detail is gated by ClassTrace's switch here.
                            if (ChangeManager.ClassTrace.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTrace.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a port change as a generic OnNotifyChanged with the changed property names.
        /// </summary>
        internal class PortNotifyAction : NotifyAction
        {
            private int portID;
            DateTime Changed = DateTime.UtcNow;
            List<string> ModifiedProperties;

            /// <summary>
            /// Built by two NotifyPortChanged overloads; the single-name overload wraps its name
            /// into this list first.
            /// </summary>
            public PortNotifyAction(int PortID, List<string> ModifiedProperties)
                : base(SubscriptionType.Port)
            {
                portID = PortID;
                this.ModifiedProperties = ModifiedProperties;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == portID)
                    {
                        try
                        {
                            // Generic OnNotifyChanged with the property names. Deleted and created
                            // are both false for port changes.
                            cMap[gSubsID].Callback.OnNotifyChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, portID, Changed, false, false), ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("PortNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, portID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("PortNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("PortNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a location change as a generic OnNotifyChanged with property names and the
        /// deleted and created flags.
        /// </summary>
        internal class LocationNotifyAction : NotifyAction
        {
            int locationID;
            List<string> ModifiedProperties;
            bool deleted;
            bool created;
            DateTime Changed = DateTime.UtcNow;

            /// <summary>
            /// The parameter order differs from most actions: the two flags come before the
            /// property list.
            /// </summary>
            public LocationNotifyAction(int locationID, bool deleted, bool created, List<string> modifiedProperties)
                : base(SubscriptionType.Location)
            {
                this.locationID = locationID;
                ModifiedProperties = modifiedProperties;
                this.deleted = deleted;
                this.created = created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == locationID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, locationID, Changed, deleted, created), ModifiedProperties);
                            ChangeManager.ClassTraceNotify.TraceInfo("LocationNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, locationID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("LocationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("LocationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's static key bytes. The array is passed as is; it is not copied.
        /// </summary>
        internal class UserStaticPSKNotifyAction : NotifyAction
        {
            int userID;
            byte[] config;
            DateTime Changed = DateTime.UtcNow;

            public UserStaticPSKNotifyAction(int userID, byte[] config)
                : base(SubscriptionType.UserPSK)
            {
                this.userID = userID;
                this.config = config;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == userID)
                    {
                        try
                        {
                            // The bytes go to each subscriber through
                            // OnNotifyUserStaticPSKChanged, with deleted and created false.
                            cMap[gSubsID].Callback.OnNotifyUserStaticPSKChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, userID, Changed, false, false), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserStaticPSKNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, userID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserStaticPSKNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserStaticPSKNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a signal relation change to every subscriber of the type. There is no entity
        /// filter.
        /// </summary>
        internal class SignalRelationNotifyAction : NotifyAction
        {
            private int sigRelID;
            private TSignalRelation config;
            private bool deleted;
            private bool created;
            DateTime Changed = DateTime.UtcNow;

            public SignalRelationNotifyAction(int sigRelID, TSignalRelation config, bool deleted, bool created)
                : base(SubscriptionType.SignalRelation)
            {
                this.sigRelID = sigRelID;
                this.config = config;
                this.deleted = deleted;
                this.created = created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // sigRelID is sent as the TChangeInfo entity to every subscriber.
                        cMap[gSubsID].Callback.OnSignalRelationChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, sigRelID, Changed, deleted, created), config);
                        ChangeManager.ClassTraceNotify.TraceInfo("SignalRelationNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, sigRelID);
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("SignalRelationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("SignalRelationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers CTI settings to every subscriber of the type with no entity filter. The first
        /// constructor argument is the user ID that NotifyCti passes.
        /// </summary>
        internal class CtiNotifyAction : NotifyAction
        {
            /// <summary>
            /// Holds the userID from NotifyCti despite its name. It is only sent as the TChangeInfo
            /// entity.
            /// </summary>
            private readonly int sigRelID;
            private readonly TCtiSetting config;
            private readonly bool Deleted;
            private readonly bool Created;
            private readonly bool NotifyPhone;
            DateTime Changed = DateTime.UtcNow;

            public CtiNotifyAction(int sigRelID, TCtiSetting config, bool Deleted, bool Created, bool NotifyPhone)
                : base(SubscriptionType.Cti)
            {
                this.sigRelID = sigRelID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
                this.NotifyPhone = NotifyPhone;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        cMap[gSubsID].Callback.OnNotifyCtiChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, sigRelID, Changed, Deleted, Created), config);
                        ChangeManager.ClassTraceNotify.TraceInfo("CtiNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, sigRelID);
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("CtiNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("CtiNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
                // Devices are found through config.UserID, so config must not be null here. Cached
                // credentials are kept (clearCache false).
                if (NotifyPhone)
                {
                    // An exception here, after all callbacks, leaves ProcessAction and is logged
                    // by the worker as a failed action.
                    ChangeManager.NotifyUserLorveniaDevices(config.UserID, false); 
                }
            }
        }

        /// <summary>
        /// Delivers an internal number change, then updates the LDAP cache for the owning user or
        /// group.
        /// </summary>
        internal class InternalNumberNotifyAction : NotifyAction
        {
            /// <summary>
            /// The number whose data changed; InternalNumbers subscribers are matched on it.
            /// </summary>
            private int numberID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TInternalNumber config;

            public InternalNumberNotifyAction(int numberID, TInternalNumber config, bool Deleted, bool Created)
                : base(SubscriptionType.InternalNumbers)
            {
                this.numberID = numberID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == numberID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyInternalNumberChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, numberID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("InternalNumberNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, numberID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("InternalNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("InternalNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }

                // The LDAP step follows the subscriber loop. A synchronizer that is not
                // initialized skips it with a warning.
                if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                {
                    ClassTraceNotify.TraceWarning("InternalNumberNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                    return;
                }
                // A number owned by a user updates the user's cache entry. Otherwise a number
                // owned by a group updates the group's entry. A number with neither does not touch
                // the cache.
                if (config.UserID != null && config.UserID > 0)
                {
                    LdapGlobalPhonebookCache.Instance.ChangeManagementInternalNumberChanged(config.UserID.Value);
                    ChangeManager.ClassTraceNotify.TraceInfo("InternalNumberNotifyAction", "ChangeManagementInternalNumberChanged succeeded");
                }
                else if (config.GroupID != null && config.GroupID > 0)
                {
                    // Example: UserID null and GroupID 3 updates group 3's entry. UserID 0 with
                    // GroupID 3 also reaches this branch, because the first test needs a UserID
                    // above 0.
                    LdapGlobalPhonebookCache.Instance.ChangeManagementGroupNumberChanged(config.GroupID.Value);
                    ChangeManager.ClassTraceNotify.TraceInfo("InternalNumberNotifyAction", "ChangeManagementGroupNumberChanged succeeded");
                }
            }
        }

        /// <summary>
        /// Delivers a public number change, then updates the LDAP cache through the linked internal
        /// number when its ID is above 0.
        /// </summary>
        internal class PublicNumberNotifyAction : NotifyAction
        {
            private int numberID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TPublicNumber config;

            public PublicNumberNotifyAction(int numberID, TPublicNumber config, bool Deleted, bool Created)
                : base(SubscriptionType.PublicNumbers)
            {
                this.numberID = numberID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == numberID)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyPublicNumberChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, numberID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("PublicNumberNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, numberID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("PublicNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("PublicNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }

                if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                {
                    ClassTraceNotify.TraceWarning("PublicNumberNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                    return;
                }
                // An InternalNumberID of 0 or less leaves the cache untouched. Otherwise the cache
                // receives the linked internal number ID.
                if (config.InternalNumberID > 0)
                {
                    LdapGlobalPhonebookCache.Instance.ChangeManagementPublicNumberChanged(config.InternalNumberID);
                    ChangeManager.ClassTraceNotify.TraceInfo("PublicNumberNotifyAction", "ChangeManagementPublicNumberChanged succeeded");
                }
            }
        }

        /// <summary>
        /// Delivers a parallel call entry, matched on the entry ID.
        /// </summary>
        internal class ParallelCallNotifyAction : NotifyAction
        {
            private int numberID;
            private bool Deleted;
            private bool Created;
            TParallelCall config;
            DateTime Changed = DateTime.UtcNow;

            public ParallelCallNotifyAction(int numberID, TParallelCall config, bool Deleted, bool Created)
                : base(SubscriptionType.ParallelCalls)
            {
                this.numberID = numberID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == numberID)
                    {
                        try
                        {
                            // OnNotifyParallelCallChanged carries the TParallelCall entry, with
                            // the entry ID as entity.
                            cMap[gSubsID].Callback.OnNotifyParallelCallChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, numberID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("ParallelCallNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, numberID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("ParallelCallNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("ParallelCallNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a user's NT account entry, matched on the entry ID.
        /// </summary>
        internal class UserNTAccountNotifyAction : NotifyAction
        {
            private int numberID;
            private bool Deleted;
            private bool Created;
            TUserNTAccount config;
            DateTime Changed = DateTime.UtcNow;

            public UserNTAccountNotifyAction(int numberID, TUserNTAccount config, bool Deleted, bool Created)
                : base(SubscriptionType.NTAccounts)
            {
                this.numberID = numberID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == numberID)
                    {
                        try
                        {
                            // OnNotifyUserNTAccountChanged carries the TUserNTAccount entry.
                            // Matching is on the entry ID, which this action holds in numberID.
                            cMap[gSubsID].Callback.OnNotifyUserNTAccountChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, numberID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("UserNTAccountNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, numberID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("UserNTAccountNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("UserNTAccountNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a substitute number entry, matched on the number ID.
        /// </summary>
        internal class SubstituteNumberNotifyAction : NotifyAction
        {
            private int numberID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TSubstitutedNumber config;

            public SubstituteNumberNotifyAction(int numberID, TSubstitutedNumber config, bool Deleted, bool Created)
                : base(SubscriptionType.SubstituteNumbers)
            {
                this.numberID = numberID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == numberID)
                    {
                        try
                        {
                            // OnNotifySubstituteNumberChanged carries the TSubstitutedNumber
                            // entry.
                            cMap[gSubsID].Callback.OnNotifySubstituteNumberChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, numberID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("SubstituteNumberNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, numberID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("SubstituteNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("SubstituteNumberNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Asks every LED subscriber to light one card port. It uses a separate callback with no
        /// TChangeInfo and no entity filter.
        /// </summary>
        internal class ActivatePortLedNotifyAction : NotifyAction
        {
            private int m_iCardPortID;
            private int m_iCardID;
            private string m_strHostname;

            public ActivatePortLedNotifyAction(string strHostname, int iCardID, int iCardPortID)
                : base(SubscriptionType.LED)
            {
                m_strHostname = strHostname;
                m_iCardID = iCardID;
                m_iCardPortID = iCardPortID;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // The subscription ID is the first argument instead of a TChangeInfo, so
                        // no notify sequence values travel with this callback; OnNotifySent below
                        // still records the delivery.
                        cMap[gSubsID].Callback.OnAcitvatePortLed(gSubsID, m_strHostname, m_iCardID, m_iCardPortID);
                        ChangeManager.ClassTraceNotify.TraceInfo("OnAcitvatePortLed", "OnAcitvatePortLed({0},{1},{2}) succeeded", m_strHostname, m_iCardPortID, m_iCardID);
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnAcitvatePortLed", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnAcitvatePortLed", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a membership change. The owner flags and ownerDeleted tell the client which
        /// side changed and whether that owner is gone.
        /// </summary>
        internal class MembershipNotifyAction : NotifyAction
        {
            private int entityID;
            private bool Deleted;
            private bool Created;
            /// <summary>
            /// The two Notify methods set groupOwner and userOwner as opposite pairs. ownerDeleted
            /// carries their UserDeleted or GroupDeleted argument.
            /// </summary>
            bool groupOwner;
            bool userOwner;
            bool ownerDeleted;
            DateTime Changed = DateTime.UtcNow;
            TMembership config;

            public MembershipNotifyAction(int entityID, TMembership config, bool Deleted, bool Created, bool groupOwner, bool userOwner, bool ownerDeleted)
                : base(SubscriptionType.Membership)
            {
                this.entityID = entityID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
                this.groupOwner = groupOwner;
                this.userOwner = userOwner;
                this.ownerDeleted = ownerDeleted;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == entityID)
                    {
                        try
                        {
                            // The three flags are passed after the membership record, in the order
                            // they are stored.
                            cMap[gSubsID].Callback.OnNotifyMembershipChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, entityID, Changed, Deleted, Created), config, groupOwner, userOwner, ownerDeleted);
                            ChangeManager.ClassTraceNotify.TraceInfo("MembershipNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, entityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("MembershipNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("MembershipNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a location entry, matched on the location ID.
        /// </summary>
        internal class LocationEntryNotifyAction : NotifyAction
        {
            private int entityID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TLocation config;

            public LocationEntryNotifyAction(int entityID, TLocation config, bool Deleted, bool Created)
                : base(SubscriptionType.LocationEntry)
            {
                this.entityID = entityID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == entityID)
                    {
                        try
                        {
                            // OnNotifyLocationEntryChanged carries the TLocation record.
                            cMap[gSubsID].Callback.OnNotifyLocationEntryChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, entityID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("LocationEntryNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, entityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("LocationEntryNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("LocationEntryNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a public access prefix entry, matched on the entry ID.
        /// </summary>
        internal class PublicAccessPrefixNotifyAction : NotifyAction
        {
            private int entityID;
            private bool Deleted;
            private bool Created;
            DateTime Changed = DateTime.UtcNow;
            TPublicAccessPrefix config;

            public PublicAccessPrefixNotifyAction(int entityID, TPublicAccessPrefix config, bool Deleted, bool Created)
                : base(SubscriptionType.PublicAcccessPrefix)
            {
                this.entityID = entityID;
                this.config = config;
                this.Deleted = Deleted;
                this.Created = Created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == entityID)
                    {
                        try
                        {
                            // OnNotifyPublicAccessPrefixChanged carries the TPublicAccessPrefix
                            // entry.
                            cMap[gSubsID].Callback.OnNotifyPublicAccessPrefixChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, entityID, Changed, Deleted, Created), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("PublicAccessPrefixNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, entityID);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("PublicAccessPrefixNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("PublicAccessPrefixNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delivers a service setting change. The entity ID is the owner hash of the setting, so
        /// subscribers register with that hash.
        /// </summary>
        internal class ServerSettingNotifyAction : NotifyAction
        {
            private readonly bool _deleted;
            private readonly bool _created;
            private readonly ServiceSetting _config;
            private readonly DateTime _changed = DateTime.UtcNow;

            public ServerSettingNotifyAction(ServiceSetting config, bool deleted, bool created) : base(SubscriptionType.ServiceSettings)
            {
                _config = config;
                _deleted = deleted;
                _created = created;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    // GetOwnerHash is called per subscriber, so a null _config throws inside the
                    // try and removes each matching subscription.
                    if (cMap[gSubsID].EntityID == 0 || cMap[gSubsID].EntityID == _config.GetOwnerHash())
                    {
                        // The condition above calls GetOwnerHash outside this try for any
                        // subscription whose EntityID is nonzero. An exception there leaves
                        // ProcessAction, the worker logs the action as failed and the remaining
                        // subscribers are skipped. Inside the try the hash is computed again for
                        // the payload.
                        try
                        {
                            cMap[gSubsID].Callback.OnServiceSettingChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _config.GetOwnerHash(), _changed, _deleted, _created), _config);
                            // The trace joins Service and HostName with '@'. Both are read after
                            // the callback, inside the try.
                            ChangeManager.ClassTraceNotify.TraceInfo("OnServiceSettingChanged", "OnNotifyChanged(" + _config.Service + "@" + _config.HostName + ") succeeded");
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("OnServiceSettingChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("OnServiceSettingChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers a user's file quota only to matching subscribers.
        /// </summary>
        internal class UserQuotaInfoNotifyAction : NotifyAction
        {
            private readonly UserFileQuotaInfo _quotaInfo;
            private readonly DateTime _changed = DateTime.UtcNow;

            public UserQuotaInfoNotifyAction(UserFileQuotaInfo quotaInfo) : base(SubscriptionType.UserQuotaInfo)
            {
                _quotaInfo = quotaInfo;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // A null _quotaInfo throws at the first use of UserId on every path, all
                        // inside the try, so each subscriber of the type would be removed.
                        if (cMap[gSubsID].EntityID != 0 &&
                            cMap[gSubsID].EntityID != _quotaInfo.UserId)
                        {
                            continue;
                        }

                        // Besides the entity filter, a subscription that carries a user is served
                        // only when that user matches the quota's user. This stops an all-users
                        // (entity 0) subscription from receiving another user's quota.
                        if (cMap[gSubsID].UserID != null && cMap[gSubsID].UserID.iEntityID != _quotaInfo.UserId)
                        {
                            continue;
                        }

                        // The entity sent is the quota's user ID, also to subscriptions registered
                        // for entity 0.
                        cMap[gSubsID].Callback.OnUserQuotaInfoChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _quotaInfo.UserId, _changed, false, false), _quotaInfo);
                        ChangeManager.ClassTraceNotify.TraceInfo("OnUserQuotaInfoChanged", $"OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnUserQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnUserQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers a group's file quota, matched on group ID.
        /// </summary>
        internal class GroupQuotaInfoNotifyAction : NotifyAction
        {
            private readonly GroupFileQuotaInfo _quotaInfo;
            private readonly DateTime _changed = DateTime.UtcNow;

            public GroupQuotaInfoNotifyAction(GroupFileQuotaInfo quotaInfo) : base(SubscriptionType.GroupQuotaInfo)
            {
                _quotaInfo = quotaInfo;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // Same entity test as the user quota action, against GroupId. There is no
                        // extra user check here, so an entity-0 subscription receives every
                        // group's quota.
                        if (cMap[gSubsID].EntityID != 0 &&
                            cMap[gSubsID].EntityID != _quotaInfo.GroupId)
                        {
                            continue;
                        }

                        cMap[gSubsID].Callback.OnGroupQuotaInfoChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _quotaInfo.GroupId, _changed, false, false), _quotaInfo);
                        ChangeManager.ClassTraceNotify.TraceInfo("OnGroupQuotaInfoChanged", $"OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnGroupQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnGroupQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers tenant quota to every subscriber of the type. Entity ID 0 is sent because the
        /// quota belongs to no single entity.
        /// </summary>
        internal class TenantQuotaInfoNotifyAction : NotifyAction
        {
            private readonly TenantFileQuotaInfo _quotaInfo;
            private readonly DateTime _changed = DateTime.UtcNow;

            public TenantQuotaInfoNotifyAction(TenantFileQuotaInfo quotaInfo) : base(SubscriptionType.TenantQuotaInfo)
            {
                _quotaInfo = quotaInfo;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // No filter: every TenantQuotaInfo subscription receives the same quota
                        // object.
                        cMap[gSubsID].Callback.OnTenantQuotaInfoChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, 0, _changed, false, false), _quotaInfo);
                        ChangeManager.ClassTraceNotify.TraceInfo("OnTenantQuotaInfoChanged", $"OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnTenantQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnTenantQuotaInfoChanged", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers SIP credentials to every subscriber of the type. There is no entity filter, and
        /// the entry ID travels in TChangeInfo only.
        /// </summary>
        internal class UserSipCredentialsNotifyAction : NotifyAction
        {
            private int entryId;
            private SipCredentials config;
            private DataModification dataModification;
            DateTime Changed = DateTime.UtcNow;

            public UserSipCredentialsNotifyAction(int entryId, SipCredentials config, DataModification dataModification)
                : base(SubscriptionType.UserSipCredentials)
            {
                this.entryId = entryId;
                this.config = config;
                this.dataModification = dataModification;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // entryId goes only into TChangeInfo. Each subscriber receives every entry
                        // and can tell them apart only by this entity.
                        cMap[gSubsID].Callback.OnNotifyUserSipCredentialsChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, entryId, Changed, dataModification), config);
                        ChangeManager.ClassTraceNotify.TraceInfo("UserSipCredentialsNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, entryId);
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("UserSipCredentialsNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("UserSipCredentialsNotifyAction", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers a device configuration to every subscriber of the type. With a null config,
        /// nobody is notified and no subscription is removed.
        /// </summary>
        internal class LorveniaDeviceConfigurationNotifyAction : NotifyAction
        {
            private int userId;
            private LorveniaDeviceInfo config;
            private DataModification dataModification;
            DateTime Changed = DateTime.UtcNow;

            public LorveniaDeviceConfigurationNotifyAction(int userid, LorveniaDeviceInfo config, DataModification dataModification)
                : base(SubscriptionType.LorveniaDeviceConfiguration)
            {
                userId = userid;
                this.config = config;
                this.dataModification = dataModification;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    // Checked per subscriber rather than once before the loop. With a null config
                    // the loop still runs, but each pass does nothing.
                    if (config != null)
                    {
                        try
                        {
                            cMap[gSubsID].Callback.OnNotifyLorveniaDeviceConfigurationChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, userId, Changed, dataModification), config);
                            ChangeManager.ClassTraceNotify.TraceInfo("LorveniaDeviceConfigurationNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, userId);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("LorveniaDeviceConfigurationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("LorveniaDeviceConfigurationNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers provisioning settings to every subscriber of the type with entity 0. A null
        /// settings object suppresses all deliveries.
        /// </summary>
        internal class ProvisioningSettingsNotifyAction : NotifyAction
        {
            private ProvisioningSettings provisioningSettings;
            private DataModification dataModification;
            DateTime Changed = DateTime.UtcNow;

            public ProvisioningSettingsNotifyAction(ProvisioningSettings provisioningSettings, DataModification dataModification)
                : base(SubscriptionType.ProvisioningSettings)
            {
                this.provisioningSettings = provisioningSettings;
                this.dataModification = dataModification;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (provisioningSettings != null)
                    {
                        try
                        {
                            // Entity 0 is fixed, and dataModification replaces the two boolean
                            // flags.
                            cMap[gSubsID].Callback.OnNotifyProvisioningSettingsChanged(
                                new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, 0, Changed, dataModification), provisioningSettings);
                            ChangeManager.ClassTraceNotify.TraceInfo("ProvisioningSettingsNotifyAction", "OnNotifyChanged({0}) succeeded", m_eNotifyType);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("ProvisioningSettingsNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("ProvisioningSettingsNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a remote connector configuration to every subscriber of the type. The timestamp
        /// is taken at delivery in local time, while most other actions use the UTC time of
        /// enqueue.
        /// </summary>
        internal class RemoteConnectorNotifyAction : NotifyAction
        {
            private readonly int _entryId;
            private readonly TRemoteConnectorConfig _config;

            public RemoteConnectorNotifyAction(int entryId, TRemoteConnectorConfig config) : base(SubscriptionType.RemoteConnector)
            {
                _entryId = entryId;
                _config = config;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (_config != null)
                    {
                        try
                        {
                            // _entryId is config.Id from NotifyRemoteConnectorConfigChanged.
                            // DateTime.Now is read for each subscriber, so each delivery carries
                            // its own timestamp.
                            cMap[gSubsID].Callback.OnNotifyRemoteConnectorChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _entryId, DateTime.Now, false, false), _config);
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyRemoteConnectorChanged", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, _entryId);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("OnNotifyRemoteConnectorChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("OnNotifyRemoteConnectorChanged", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Delivers a message count to every subscriber of the type, with the entity taken from the
        /// message owner. A null config suppresses all deliveries. The timestamp is local time at
        /// delivery.
        /// </summary>
        internal class MessageCountNotifyAction : NotifyAction
        {
            private readonly int _entryId;
            private readonly TMessageCount _config;

            public MessageCountNotifyAction(int entryId, TMessageCount config) : base(SubscriptionType.MessageCount)
            {
                _entryId = entryId;
                _config = config;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    if (_config != null)
                    {
                        try
                        {
                            // As in the remote connector action, DateTime.Now is taken per
                            // subscriber. _entryId is the message owner's user ID.
                            cMap[gSubsID].Callback.OnMessageCountChanged(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _entryId, DateTime.Now, false, false), _config);
                            ChangeManager.ClassTraceNotify.TraceInfo("MessageCountNotifyAction", "OnNotifyChanged({0}, {1}) succeeded", m_eNotifyType, _entryId);
                            cMap[gSubsID].OnNotifySent();
                        }
                        catch (System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("MessageCountNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                        }
                        catch (Exception ex)
                        {
                            ChangeManager.ClassTraceNotify.TraceWarning("MessageCountNotifyAction", "Notify on Subscription failed Subscription will be removed");
                            ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                            if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                            {
                                ChangeManager.ClassTraceNotify.TraceException(ex, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the LDAP phonebook cache to reload external entries. No subscriber is called.
        /// Errors are caught here, so they never reach the worker's handler.
        /// </summary>
        internal class LdapReloadCacheNotifyAction : NotifyAction
        {
            /// <summary>
            /// Passes PhoneBook to the base, but ProcessAction never reads m_eNotifyType.
            /// </summary>
            public LdapReloadCacheNotifyAction() : base(SubscriptionType.PhoneBook)
            {
            }

            public override void ProcessAction()
            {
                try
                {
                    if (!LdapGlobalPhonebookCache.Instance.IsLdapSynchronizerInitialized())
                    {
                        ClassTraceNotify.TraceWarning("LdapReloadCacheNotifyAction", "Ldap synchronizer is not initialized -> Skip notifying LdapGlobalPhonebookCache");
                        return;
                    }
                    // Runs on the worker, so notifications queued later wait until the reload
                    // returns.
                    LdapGlobalPhonebookCache.Instance.ReloadExternalPhoneBookEntries();
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("LdapReloadCacheNotifyAction", "Could not call ReloadExternalPhoneBookEntries, failed with message: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Delivers a voice message update to subscribers of that user or of all users.
        /// </summary>
        internal class VoiceMessageNotifyAction : NotifyAction
        {
            private readonly VoiceMessageEventInfo _eventInfo;
            private bool _deleted;
            private bool _created;
            private int _userId;
            DateTime _changed = DateTime.UtcNow;

            public VoiceMessageNotifyAction(int userId, VoiceMessageEventInfo eventInfo, bool deleted, bool created)
                : base(SubscriptionType.VoiceMessages)
            {
                _eventInfo = eventInfo;
                _created = created;
                _deleted = deleted;
                _userId = userId;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // The filter is inside the try, so an exception in the filter would also
                        // remove the subscription.
                        if (cMap[gSubsID].EntityID != 0
                            && cMap[gSubsID].EntityID != _userId)
                        {
                            continue;
                        }

                        // The event info was built at enqueue time. Every subscriber gets the same
                        // object, with or without the transcription as chosen then.
                        cMap[gSubsID].Callback.OnVoiceMessageUpdate(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _userId, _changed, _deleted, _created)
                        , _eventInfo);

                        ChangeManager.ClassTraceNotify.TraceInfo("OnVoiceMessageUpdate", "OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnVoiceMessageUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnVoiceMessageUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers phone settings to subscribers of that user or of all users. The subscription
        /// that made the change is skipped.
        /// </summary>
        internal class PhoneSettingsNotifyAction : NotifyAction
        {
            private readonly PhoneSettingDto _phoneSettings;
            private bool _deleted;
            private bool _created;
            private int _userId;
            private Guid? _originatingSubscription;
            DateTime _changed = DateTime.UtcNow;

            public PhoneSettingsNotifyAction(int userId, PhoneSettingDto phoneSetting, bool deleted, bool created, Guid? originatingSubscription)
                : base(SubscriptionType.PhoneSettings)
            {
                _phoneSettings = phoneSetting;
                _created = created;
                _deleted = deleted;
                _userId = userId;
                // Null when the caller gave no originating subscription.
                _originatingSubscription = originatingSubscription;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // The entity filter comes first, then the originator skip; both are inside
                        // the try.
                        if (cMap[gSubsID].EntityID != 0
                            && cMap[gSubsID].EntityID != _userId)
                        {
                            continue;
                        }

                        // A null originating ID never equals a GUID, so with no originator every
                        // matching subscription is notified.
                        if (gSubsID == _originatingSubscription)
                        {
                            ChangeManager.ClassTraceNotify.TraceInfo("OnPhoneSettingsUpdate", "Skipping notifying originating subscription");
                            continue;
                        }

                        // Example: subscriptions S1 (entity 0), S2 (entity 5) and S3 (entity 6),
                        // with userId 5 and originator S2. Only S1 receives the update.
                        cMap[gSubsID].Callback.OnPhoneSettingsUpdate(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId,
                            cMap[gSubsID].NotifyCount, _userId, _changed, _deleted, _created)
                            , _phoneSettings);

                        ChangeManager.ClassTraceNotify.TraceInfo("OnPhoneSettingsUpdate", "OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnPhoneSettingsUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnPhoneSettingsUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delivers a direct routing user update to subscribers of that user or of all users.
        /// </summary>
        internal class MsTeamsDirectRoutingNotifyAction : NotifyAction
        {
            private readonly TeamsDirectRoutingUserInfo _teamsDirectRoutingUserInfo;
            private bool _deleted;
            private bool _created;
            private int _userId;
            DateTime _changed = DateTime.UtcNow;

            public MsTeamsDirectRoutingNotifyAction(int userId, TeamsDirectRoutingUserInfo teamsDirectRoutingUserInfo, bool deleted, bool created)
                : base(SubscriptionType.MsTeamsDirectRoutingUser)
            {
                _teamsDirectRoutingUserInfo = teamsDirectRoutingUserInfo;
                _created = created;
                _deleted = deleted;
                _userId = userId;
            }

            public override void ProcessAction()
            {
                Dictionary<Guid, Subscription> cMap = ChangeManager.GetSubscriptionList(m_eNotifyType);

                foreach (Guid gSubsID in cMap.Keys)
                {
                    try
                    {
                        // Same filter as the voice message action, placed inside the try.
                        if (cMap[gSubsID].EntityID != 0
                            && cMap[gSubsID].EntityID != _userId)
                        {
                            continue;
                        }

                        // Delivers the TeamsDirectRoutingUserInfo object exactly as
                        // NotifyMsTeamsDirectRoutingUser received it.
                        cMap[gSubsID].Callback.OnMsTeamsDirectRoutingUserUpdate(new TChangeInfo(gSubsID, cMap[gSubsID].NextNotifyId, cMap[gSubsID].NotifyCount, _userId, _changed, _deleted, _created)
                        , _teamsDirectRoutingUserInfo);

                        ChangeManager.ClassTraceNotify.TraceInfo("OnTeamsDirectRoutingUserUpdate", "OnNotifyChanged(...) succeeded");
                        cMap[gSubsID].OnNotifySent();
                    }
                    catch (System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        ChangeManager.ClassTraceNotify.TraceInfo("OnTeamsDirectRoutingUserUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);
                    }
                    catch (Exception ex)
                    {
                        ChangeManager.ClassTraceNotify.TraceWarning("OnTeamsDirectRoutingUserUpdate", "Notify on Subscription failed Subscription will be removed");
                        ChangeManager.RemoveSubscription(m_eNotifyType, gSubsID);

                        if (ChangeManager.ClassTraceNotify.TraceSwitch.TraceInfo)
                        {
                            ChangeManager.ClassTraceNotify.TraceException(ex, true);
                        }
                    }
                }
            }
        }
    }
}
