using System;
using System.Collections;
using System.Threading;
using IpPbxPresMgr.PresentityManagement;
using IpPbxPresMgr.PresentityManagement.ActionItems;
using SWConfigDataSharedLib.Tracing;

namespace IpPbxPresMgr.SyncManagement
{
    /// <summary>
    /// A queued action that talks to the configuration data store or to other sites.
    /// </summary>
    internal abstract class SyncAction : ActionItem
    {
        internal abstract void PerformAction();
    }

    /// <summary>
    /// The queue of the actions that talk to the configuration data store and to other sites, so
    /// that no WCF call runs on a caller's thread or on a site manager's worker. One worker thread
    /// runs the actions in order. Delayed actions wait up to 500 ms, so a burst of device changes
    /// is sent in one pass.
    /// </summary>
    internal static class SyncMessageManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.PRESENCE_MANAGEMENT, typeof(SyncMessageManager));
        private static readonly Queue ms_Queue = Queue.Synchronized(new Queue(100));
        private static readonly AutoResetEvent ms_WaitEvent = new AutoResetEvent(false);
        private static readonly System.Timers.Timer ms_DelayTimer = new System.Timers.Timer(500) { AutoReset = false };
        private static readonly object ms_Sync = new object();
        private static Thread ms_Worker;
        private static bool ms_bStop;

        static SyncMessageManager()
        {
            ms_DelayTimer.Elapsed += (sender, e) => ms_WaitEvent.Set();
        }

        public static void Start()
        {
            lock (ms_Sync)
            {
                if (ms_Worker != null)
                {
                    return;
                }
                ms_bStop = false;
                ms_Worker = new Thread(Worker) { Name = "SyncMessageManager.Worker", IsBackground = true };
                ms_Worker.Start();
            }
        }

        /// <summary>Stops the worker after the action it runs; queued actions stay for the next start.</summary>
        public static void Stop()
        {
            Thread worker;
            lock (ms_Sync)
            {
                worker = ms_Worker;
                ms_Worker = null;
                ms_bStop = true;
            }
            ms_WaitEvent.Set();
            worker?.Join();
        }

        public static void AddAction(SyncAction action)
        {
            Enqueue(action);
            ms_WaitEvent.Set();
        }

        public static void AddActionWithDelay(SyncAction action)
        {
            Enqueue(action);
            ms_DelayTimer.Start();
        }

        private static void Enqueue(SyncAction action)
        {
            ms_Queue.Enqueue(action);
            if (PresenceManager.ms_AllActivityQueueLengthCounter != null)
                PresenceManager.ms_AllActivityQueueLengthCounter.Increment();
        }

        private static void Worker()
        {
            while (!ms_bStop)
            {
                ms_WaitEvent.WaitOne(10000);
                while (ms_Queue.Count > 0 && !ms_bStop)
                {
                    SyncAction action = (SyncAction)ms_Queue.Dequeue();
                    if (PresenceManager.ms_AllActivityQueueLengthCounter != null)
                        PresenceManager.ms_AllActivityQueueLengthCounter.Decrement();
                    try
                    {
                        action.PerformAction();
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceError("Worker", "action failed: {0}, {1}", action.GetType().Name, ex.Message);
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                            ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }
    }
}
