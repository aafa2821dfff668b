/*
 * Holds one site's presentity contexts, keyed by user ID, and runs a dedicated worker thread that
 * drains a synchronized queue of action items. AddAction wakes the worker at once, while
 * AddActionWithDelay batches items behind a 120 ms one-shot timer whose Elapsed handler sets the
 * same AutoResetEvent. Context list operations are guarded by m_Mutex. The user-device dictionary
 * and its change stamp are guarded by locking the dictionary itself, and readers poll
 * GetUserDeviceList with their last stamp. The constructor starts the worker, and Stop sets a flag
 * and wakes it so it exits after the action in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonServiceTypes;
using IpPbxCDSSharedServiceLib.PresMgr.WCF;
using IpPbxCDSSharedServiceLib.CommonModules;
using SWConfigDataSharedLib.Tracing;
using System.Collections.Concurrent;
using IpPbxPresMgr.SyncManagement;
using IpPbxPresMgr.PresentityManagement.ActionItems;

namespace IpPbxPresMgr.PresentityManagement
{
    /// <summary>
    /// Class for processing and distributing Presentity status changes
    /// </summary>
    class PresentitiySiteManager
    {
        private PresenceManager m_PresenceManager;

        /// <summary>
        /// User ID to context; Add rejects a second context for the same user ID, and every access
        /// except SendInterSiteStatusOfAllUsersSync holds m_Mutex.
        /// </summary>
        private Dictionary<int, PresentitiyContext> m_ContextList;
        /// <summary>
        /// Wakes the worker; it is set by AddAction, by the delay timer's Elapsed handler and by
        /// Stop.
        /// </summary>
        private AutoResetEvent m_WaitEvent;
        private Thread m_WorkerThread;
        /// <summary>
        /// Checked by the worker before each wait and each dequeued action; Stop sets it and Start
        /// clears it.
        /// </summary>
        private bool m_Stop;
        /// <summary>
        /// The Synchronized wrapper makes each Enqueue, Dequeue and Count call thread-safe on its
        /// own, so callers and the worker can use it without m_Mutex.
        /// </summary>
        private Queue m_Queue;

        private System.Timers.Timer m_EnqueueDelayTimer;
        /// <summary>
        /// True from the first delayed enqueue until the timer elapses, so further delayed enqueues
        /// in that window do not restart the timer.
        /// </summary>
        private bool m_bDelayTimerIsRunning;

        private NotifyTimer m_NotifyTimer;

        /// <summary>
        /// Device session ID to device transport object; it is locked on itself rather than on
        /// m_Mutex.
        /// </summary>
        private Dictionary<string, TUserDevice> m_UserDevices;
        /// <summary>
        /// Change stamp in UTC that rises on every device add or remove; MinValue means no change
        /// yet.
        /// </summary>
        private DateTime m_bLastReadOfUserDeviceList;

        // Mutex
        private object m_Mutex = new object();


        // Members
        private int m_iSiteID;
        private string m_FQDNMaster;
        private string m_FQDNStandby;
        private string m_SipRealm;
        private Guid m_gSiteID = Guid.Empty;


        // Properties
        public int iSiteID
        {
            get { return m_iSiteID; }
            set { m_iSiteID = value; }
        }
        public string FQDNMaster
        {
            get { return m_FQDNMaster; }
            set { m_FQDNMaster = value; }
        }
        public string FQDNStandby
        {
            get { return m_FQDNStandby; }
            set { m_FQDNStandby = value; }
        }
        public string SipRealm
        {
            get { return m_SipRealm; }
            set { m_SipRealm = value; }
        }

        /// <summary>
        /// Shared by all instances and set from outside; Get reads it to report whether a failed
        /// lookup happened on the local site.
        /// </summary>
        private static PresentitiySiteManager ms_localSiteManager = null;
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_MANAGEMENT, typeof(PresentitiySiteManager));

        public PresentitiySiteManager(PresenceManager presenceManager, Guid SiteID)
        {
            m_PresenceManager = presenceManager;
            m_gSiteID = SiteID;
            m_Queue = Queue.Synchronized(new Queue(500));
            m_Stop = false;
            m_WaitEvent = new AutoResetEvent(false);
            m_WorkerThread = null;
            m_FQDNMaster = String.Empty;
            m_FQDNStandby = String.Empty;
            m_SipRealm = String.Empty;
            m_iSiteID = 0; // Invalid Site ID
            m_ContextList = new Dictionary<int, PresentitiyContext>();

            // Create Enqueue delay Timer and assign interval. When the interval is elapsed, the queue is processed.
            m_EnqueueDelayTimer = new System.Timers.Timer();
            // One delay period of 120 ms; every delayed enqueue that arrives during it is drained
            // in the same wake-up.
            m_EnqueueDelayTimer.Interval = 120; //Delay in milliseconds
            m_EnqueueDelayTimer.AutoReset = false; // Execute only once
            m_EnqueueDelayTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_EnqueueDelayTimer_Elapsed);
            m_bDelayTimerIsRunning = false;

            // The case-insensitive comparer makes session IDs that differ only in case refer to
            // the same device entry.
            m_UserDevices = new Dictionary<string, TUserDevice>(120, StringComparer.InvariantCultureIgnoreCase);
            m_bLastReadOfUserDeviceList = DateTime.MinValue;

            m_NotifyTimer = new NotifyTimer(m_iSiteID);

            // The worker runs from construction on, so calling Start again while it is alive would
            // put a second worker on the same queue.
            Start();
        }

        // Eventhandler if the delay time for enqueueing is elapsed
        void m_EnqueueDelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Clearing the flag first lets the next delayed enqueue start a new period; setting
            // the event then wakes the worker to drain everything queued during the 120 ms.
            m_bDelayTimerIsRunning = false;
            m_WaitEvent.Set();
        }

        public void EnqueueNotifyTrigger(NotifyTrigger nTrigger)
        {
            // Without a notify timer the trigger is dropped without an error.
            if (m_NotifyTimer != null)
                m_NotifyTimer.AddTrigger(nTrigger);
        }

        internal PresenceManager PresenceManager
        {
            get
            {
                return m_PresenceManager;
            }
        }

        /// <summary>
        /// Gets all contained presentity context ids.
        /// </summary>
        /// <param name="list">The list to add the context ids to.</param>
        internal void GetAllPresentityContextIds(Dictionary<QualilifiedEntityID, QualilifiedEntityID> list)
        {
            // The dictionary is used as a set that maps each ID to itself, and it may already hold
            // entries from earlier calls.
            lock (m_Mutex)
            {
                foreach (PresentitiyContext context in m_ContextList.Values)
                {
                    var entityId = context.GetEntityID();
                    ClassTrace.TraceInfo(nameof(GetAllPresentityContextIds), "Add Context {0}", entityId);
                    // An ID that is already present is logged as a warning and skipped, so the
                    // first entry is kept.
                    if (list.ContainsKey(entityId))
                    {
                        ClassTrace.TraceWarning(nameof(GetAllPresentityContextIds), "Context {0} seems to duplicated", entityId);
                        continue;
                    }
                    list.Add(entityId, entityId);
                }
            }
        }

        internal List<KeyValuePair<string, TUserDevice>> GetAllUserDevices()
        {
            // The result is a new list built from every context's own devices, not from
            // m_UserDevices.
            List<KeyValuePair<string, TUserDevice>> list = new List<KeyValuePair<string, TUserDevice>>();

            lock (m_Mutex)
            {
                foreach (PresentitiyContext context in m_ContextList.Values)
                {
                    list.AddRange(context.GetUserDevices());
                }
            }

            return list;
        }

        internal void ResendUserStatus()
        {
            // m_Mutex is held for the whole pass, so Add, Remove, Get and Contains block until
            // every context has resent.
            lock (m_Mutex)
            {
                foreach (PresentitiyContext context in m_ContextList.Values)
                {
                    context.ResendUserStatus();
                }
            }
        }

        // Add Presentity Context to the PresentityList
        public void Add(PresenceManager presentityManager, PresentitiyContext context)
        {

            // A duplicate user ID throws before anything changes. Otherwise the context is stored,
            // given its address numbers and linked back to this manager, and only then is the
            // forced notify queued.
            lock (m_Mutex)
            {

                if (m_ContextList.ContainsKey(context.UserID))
                {
                    throw new ArgumentException("Presentity Context is already existing");
                }
                m_ContextList.Add(context.UserID, context); // Add Presentity to List
                presentityManager.SetPresentityContextAdressNumbers(context);
                context.PresentitiySiteManager = this;
                if (PresenceManager.ms_PresentityContextCounter != null)
                    PresenceManager.ms_PresentityContextCounter.Increment();
                context.EnqueueNotify(true); // Enforce notify 
            }
            ClassTrace.TraceInfo("Add", "Presentity Context Added {0}", context.Name);
        }

        public bool Contains(int iUserID)
        {
            lock (m_Mutex)
            {
                return m_ContextList.ContainsKey(iUserID);
            }
        }

        // Remove a Presentity Context from the PresentityList
        public void Remove(int UserID)
        {
            lock (m_Mutex)
            {
                // Removing an ID that is not present does nothing.
                m_ContextList.Remove(UserID);
            }
        }
        // Get a Presentity Context from the PresentityList
        public PresentitiyContext Get(int UserID)
        {
            lock (m_Mutex)
            {
                // A missing ID throws instead of returning null, so callers that are unsure should
                // check Contains first.
                if (!m_ContextList.ContainsKey(UserID))
                {
                    throw new ArgumentException(
                        string.Format(
                            "Presentity Context not found.( SiteID: {0}, IsSiteLocal: {1}, UserID: {2})",
                            this.iSiteID,
                            LocalPresentitySiteManager.iSiteID == this.iSiteID,
                            UserID)
                    );
                }
                // The message includes the site ID, whether this is the local site's manager, and
                // the user ID.
                return m_ContextList[UserID];
            }
        }

        // Clear the PresentityList and the Queue
        public void Clear()
        {
            // Notify triggers, pending actions and contexts are emptied under one lock, and the
            // queued actions are discarded without running.
            lock (m_Mutex)
            {
                if (m_NotifyTimer != null)
                    m_NotifyTimer.Clear();
                m_Queue.Clear();
                m_ContextList.Clear();
            }
        }

        internal static PresentitiySiteManager LocalPresentitySiteManager
        {
            get
            {
                return ms_localSiteManager;
            }
            set
            {
                ms_localSiteManager = value;
            }
        }

        internal void SendInterSiteStatusOfAllUsersSync(int iPortID)
        {
            // Sized to one status per context, though each context decides how many statuses it
            // appends.
            List<TRichUserStatus> colStati = new List<TRichUserStatus>(m_ContextList.Count);

            foreach (PresentitiyContext context in m_ContextList.Values)
            {
                context.AddInterSiteStatusToListSync(colStati);
            }

            // No sync action is queued when no context added a status; otherwise a single WCF
            // action carries every status to the given port.
            if (colStati.Count > 0)
            {
                SyncManagement.SyncMessageManager.AddAction(new SendIntersiteStatusActionWCF(iPortID, colStati.ToArray()));
            }
        }

        internal void AddDeviceSync(string sDeviceSessionID, int iUserID, UserDevice device)
        {
            lock (m_UserDevices)
            {
                // The stamp must strictly increase so that a reader holding the old stamp sees the
                // change. It takes the UTC time now, or the old stamp plus one tick when the clock
                // has not moved past it; for example, two changes within the same tick give T and
                // then T + 1 tick.
                m_bLastReadOfUserDeviceList = DateTime.UtcNow > m_bLastReadOfUserDeviceList ? DateTime.UtcNow : m_bLastReadOfUserDeviceList.AddTicks(1);
                // Overwrites any device already stored under the same session ID.
                m_UserDevices[sDeviceSessionID] = device.CreateTransportObject(iUserID);
            }
        }

        internal void RemoveDeviceSync(string sDeviceSessionID)
        {
            lock (m_UserDevices)
            {
                // The stamp moves even when the session ID was not present.
                m_bLastReadOfUserDeviceList = DateTime.UtcNow > m_bLastReadOfUserDeviceList ? DateTime.UtcNow : m_bLastReadOfUserDeviceList.AddTicks(1);
                m_UserDevices.Remove(sDeviceSessionID);
            }
        }

        private static List<TUserDevice> ms_EmptyUserDeviceList = new List<TUserDevice>(0);
        /// <summary>
        /// Change polling: the caller passes the stamp from its previous call. If the list changed
        /// since then, it gets a new copy of the devices and its stamp is advanced. Otherwise it
        /// gets the shared empty list, which callers must not modify, and bListUpdated is false.
        /// </summary>
        internal List<TUserDevice> GetUserDeviceList(ref DateTime dLastReadDate, out bool bListUpdated)
        {
            lock (m_UserDevices)
            {
                // The MinValue check makes a caller's first read return the list even when no
                // device has changed yet, because both stamps are then MinValue and the less-than
                // test alone would fail.
                if (dLastReadDate < m_bLastReadOfUserDeviceList || dLastReadDate == DateTime.MinValue)
                {
                    bListUpdated = true;
                    dLastReadDate = m_bLastReadOfUserDeviceList;
                    return new List<TUserDevice>(m_UserDevices.Values);
                }
                else
                {
                    bListUpdated = false;
                    return ms_EmptyUserDeviceList;
                }
            }
        }

        /// <summary>
        /// Signals the worker thread to stop
        /// </summary>
        public void Stop()
        {
            ClassTrace.TraceInfo(nameof(Stop), "() (SiteId: {0})", iSiteID);

            // Only signals the worker and does not wait for it, so the worker may still be
            // finishing an action when Stop returns.
            m_Stop = true;
            m_WaitEvent.Set();
        }

        /// <summary>
        /// Start the thread for processing and distributing Presentity status changes
        /// </summary>
        public void Start()
        {
            ClassTrace.TraceInfo(nameof(Start), "() (SiteId: {0})", iSiteID);

            m_Stop = false;
            // Each call creates and starts a new thread.
            m_WorkerThread = new Thread(worker)
            {
                Name = "PresentitiySiteManager.Worker"
            };
            m_WorkerThread.SetApartmentState(ApartmentState.MTA);
            m_WorkerThread.Start();
        }

        /// <summary>
        /// Add activity to the Queue to be processed
        /// </summary>
        /// <param name="action">The action to be processed</param>
        internal void AddAction(SiteManagerActionItem action)
        {
            // The counter tracks queued but not yet started actions; the worker decrements it on
            // each dequeue.
            m_Queue.Enqueue(action);
            if (PresenceManager.ms_AllActivityQueueLengthCounter != null)
                PresenceManager.ms_AllActivityQueueLengthCounter.Increment();
            m_WaitEvent.Set();
        }

        /// <summary>
        /// Add activity to the Queue to be processed. The timer for processing the queue is only started, if not yet running!!
        /// </summary>
        /// <param name="action">The action to be processed</param>
        internal void AddActionWithDelay(SiteManagerActionItem action)
        {
            // Items wait for the timer's single elapse. For example, three delayed adds within 120
            // ms are all drained after the timer started by the first one fires, and an AddAction
            // in between wakes the worker early, which drains them too.
            m_Queue.Enqueue(action);
            if (PresenceManager.ms_AllActivityQueueLengthCounter != null)
                PresenceManager.ms_AllActivityQueueLengthCounter.Increment();
            if (!m_bDelayTimerIsRunning)
            {
                m_bDelayTimerIsRunning = true;
                m_EnqueueDelayTimer.Start();
            }
        }

        /// <summary>
        /// Method that process SMactivities in the queue
        /// </summary>
        private void worker()
        {
            ClassTrace.TraceInfo(nameof(worker), "starting (SiteId: {0})", iSiteID);

            do
            {
                try
                {
                    ClassTrace.TraceVerbose(nameof(worker), "outerloop (SiteId: {0})", iSiteID);
                    // The trailing break makes this loop act as an if: the worker waits at most
                    // once per outer pass, with a 100-second timeout, and then falls through to
                    // drain the queue.
                    while (m_Queue.Count == 0 && !m_Stop)
                    {
                        ClassTrace.TraceVerbose(nameof(worker), "Start Waiting (SiteId: {0})", iSiteID);
                        // Reset drops a signal that arrived before the wait, so the queue and the
                        // stop flag are checked again before waiting.
                        m_WaitEvent.Reset();
                        if (m_Queue.Count == 0 && !m_Stop)
                            m_WaitEvent.WaitOne(100000, false);
                        ClassTrace.TraceVerbose(nameof(worker), "Stop Waiting (SiteId: {0})", iSiteID);
                        break;
                    }

                    // Each action's exception is caught and logged on its own, so one failing
                    // action does not stop the rest of the queue.
                    while (m_Queue.Count > 0 && !m_Stop)
                    {
                        ClassTrace.TraceVerbose(nameof(worker), "innerloop: Queue size {0}, (SiteId: {1})", m_Queue.Count, m_iSiteID);
                        SiteManagerActionItem action = (SiteManagerActionItem)m_Queue.Dequeue();
                        if (PresenceManager.ms_AllActivityQueueLengthCounter != null)
                            PresenceManager.ms_AllActivityQueueLengthCounter.Decrement();
                        try
                        {
                            action.PerformAction();
                        }
                        catch (Exception ex)
                        {
                            ClassTrace.TraceError(nameof(worker), "action failed: {0}, {1} (SiteId: {2})", action.ToString(), ex.Message, m_iSiteID);
                            ClassTrace.TraceException(ex, true);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors outside an action are logged, and the outer loop keeps running until
                    // Stop is called.
                    ClassTrace.TraceError(nameof(worker), "Error in Queue management: {0} (SiteId: {1})", e.Message, m_iSiteID);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(e, true);
                    }
                }
            }
            while (!m_Stop);

            ClassTrace.TraceInfo(nameof(worker), "stopped (SiteId: {0})", iSiteID);
        }
    }
}
