/*
 * Queues requests for the presence manager and sends them from one background thread, so callers
 * do not wait on the remote service. Static entry points such as ReloadUserAndTrunks and AddAction
 * wrap each request in a PresMgrAPIAction subclass. They put it on a synchronized queue shared
 * with the worker, increment a performance counter and signal an AutoResetEvent. The worker drains
 * the queue in FIFO order and calls ProcessAction on each item, which opens a facade client from
 * ConnectionFactory, makes one call and closes it. Actions can be queued before Start but are only
 * sent once Start has run the worker, and Stop ends the loop without draining what is left;
 * IsUserKnownInPresMgr is the only static method here that calls the service directly on the
 * caller's thread.
 */
using System;
using System.Collections;
using System.ServiceModel;
using System.Threading;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using RenviLix.WCFPresMgrCDSFacade;
using System.Collections.Generic;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Config;
using RenviLix.PresMgr.Transport;
using IpPbx.Configuration.Controller.Adapter;
using System.Linq;

namespace RenviLix.Server.PresMgrManager
{
    public class PresMgrAPIManager
    {
        /// <summary>
        /// Shared by the worker loop and all nested actions, so failures inside actions and the
        /// loop are reported through this one trace source rather than rethrown.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.PresMgrManager, typeof(PresMgrAPIManager));

        /// <summary>
        /// Unit of work for the worker thread: ProcessAction is called once per dequeued instance,
        /// and only while PresMgr is not marked down. Every subclass shown catches System.Exception
        /// itself, so one failing request does not end the worker loop.
        /// </summary>
        internal abstract class PresMgrAPIAction
        {
            #region API
            public abstract void ProcessAction();
            #endregion
        }

        internal class ReloadUserAndTrunkAction : PresMgrAPIAction
        {
            public ReloadUserAndTrunkAction()
            {
            }

            /// <summary>
            /// Takes no parameters, so queuing it several times results in that many full reloads,
            /// one per dequeued instance.
            /// </summary>
            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    PresMgrAPI.ReloadUserAndTrunks();
                    PresMgrAPI.Close();
                }
                catch(EndpointNotFoundException ex)
                {
                    // An unreachable endpoint is logged only as a warning; any other exception
                    // falls through to the error branch below.
                    PresMgrAPIManager.ClassTrace.TraceWarning("ReloadUserAndTrunkAction", "Failed with: {0}", ex.Message);
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("ReloadUserAndTrunkAction", "Failed with: {0}", ex.Message);
                    // The full exception with stack is written only at verbose trace level;
                    // otherwise only the message is kept.
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetNumberState : PresMgrAPIAction
        {
            int m_iUserID;
            IpPbxCDSSharedServiceLib.CDS.DataContracts.TNumberStatus[] m_aNumberStatus;
            bool m_bResetAllNumberStatus;
            string m_sDeviceSessionID;

            /// <summary>
            /// The array reference is stored, not copied, so whatever the array holds when the
            /// worker runs is what gets sent.
            /// </summary>
            public SetNumberState(int iUserID, string sDeviceSessionID, TNumberStatus[] aNumberStatus, bool bResetAllNumberStatus)
            {
                m_iUserID = iUserID;
                m_aNumberStatus = aNumberStatus;
                m_bResetAllNumberStatus = bResetAllNumberStatus;
                m_sDeviceSessionID = sDeviceSessionID;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    PresMgrAPI.SetNumberAvailableStatus(m_iUserID, m_sDeviceSessionID, m_aNumberStatus, m_bResetAllNumberStatus, -1);
                    PresMgrAPI.Close();
                }
                catch (EndpointNotFoundException ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceWarning("SetNumberStateAction", "Failed with: {0}", ex.Message);
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("SetNumberStateAction", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetBusyLineInfo : PresMgrAPIAction
        {
            int m_iUserID;
            string m_sDeviceSessionID;
            bool value;

            /// <summary>
            /// The flag is passed through unchanged, together with the user id and device session
            /// id, when the worker runs.
            /// </summary>
            public SetBusyLineInfo(int iUserID, string sDeviceSessionID, bool value)
            {
                m_iUserID = iUserID;
                m_sDeviceSessionID = sDeviceSessionID;
                this.value = value;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    PresMgrAPI.SetBusyLineInfo(m_iUserID, m_sDeviceSessionID, value);
                    PresMgrAPI.Close();
                }
                catch (EndpointNotFoundException ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceWarning("SetBusyLineInfo", "Failed with: {0}", ex.Message);
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("SetBusyLineInfo", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetDeviceStateAvailable : PresMgrAPIAction
        {
            int m_iUserID;
            string m_sSessionID;
            bool m_bAvailable;

            /// <summary>
            /// Stores the user, session and availability flag for a single SetDeviceStateAvailable
            /// call made later on the worker thread.
            /// </summary>
            public SetDeviceStateAvailable(int iUserID, string sSessionID, bool bAvailable)
            {
                m_iUserID = iUserID;
                m_sSessionID = sSessionID;
                m_bAvailable = bAvailable;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    PresMgrAPI.SetDeviceStateAvailable(m_iUserID, m_sSessionID, m_bAvailable);
                    PresMgrAPI.Close();
                }
                catch (EndpointNotFoundException ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceWarning("SetDeviceStateAvailable", "Failed with: {0}", ex.Message);
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("SetDeviceStateAvailable", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetPersistentRichPresenceInformationAction : PresMgrAPIAction
        {
            int m_iUserID;
            string m_sAwayText;
            bool m_bIsAway;
            bool m_bDoNotDisturb;
            DateTime m_dAwayExpirationDate;
            string m_sAppointmentText;
            DateTime m_dAppointmentExpirationDate;
            bool m_bShowMeAwayByFederatedAppointment;
            bool m_bShowFederatedAppointmentAsAwayText;

            public SetPersistentRichPresenceInformationAction(int iUserID, bool bIsAway, bool bDoNotDisturb, string sAwayText, DateTime dAwayExpirationDate, string sAppointmentText, DateTime dAppointmnentExpirationDate, bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText)
            {
                m_iUserID = iUserID;
                m_bIsAway = bIsAway;
                m_sAwayText = sAwayText;
                m_bDoNotDisturb = bDoNotDisturb;
                m_dAwayExpirationDate = dAwayExpirationDate;
                m_sAppointmentText = sAppointmentText;
                m_dAppointmentExpirationDate = dAppointmnentExpirationDate;
                m_bShowMeAwayByFederatedAppointment = bShowMeAwayByFederatedAppointment;
                m_bShowFederatedAppointmentAsAwayText = bShowFederatedAppointmentAsAwayText;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // Rich status is only sent for users PresMgr already knows at the local site;
                    // for an unknown user the request is dropped with no trace message. This check
                    // costs an extra round trip per action.
                    if (PresMgrAPI.PresentityExits(LocalSiteId, m_iUserID))
                    {
                        PresMgrAPI.SetRichStatus(m_iUserID, m_bIsAway, m_bDoNotDisturb, m_sAwayText, m_dAwayExpirationDate,
                            m_sAppointmentText, m_dAppointmentExpirationDate, m_bShowMeAwayByFederatedAppointment, m_bShowFederatedAppointmentAsAwayText);
                    }
                    PresMgrAPI.Close();
                }
                catch (System.Exception ex)
                {
                    // Traced under the name SetRichPresenceInformationAction, not the class name.
                    // There is no separate EndpointNotFoundException branch, so an unreachable
                    // service is logged as an error here.
                    PresMgrAPIManager.ClassTrace.TraceError("SetRichPresenceInformationAction", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetAppointmentsAction : PresMgrAPIAction
        {
            readonly int m_iUserID;
            readonly IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.TAppointment[] _newAppointments;
            readonly int[] _removedAppointments;
            readonly bool _processBusyInfo;
            public SetAppointmentsAction(int iUserID, bool processBusyInfo, List<IpPbx.Configuration.Controller.Model.UserAppointment> newAppointments, List<int> removedAppointments)
            {
                m_iUserID = iUserID;
                _processBusyInfo = processBusyInfo;
                // The conversion runs in the constructor on the caller's thread, so the queued
                // action holds its own arrays. A null list throws ArgumentNullException to the
                // caller before anything is queued. The ShowAs and Sensitivity casts keep the
                // numeric value, so both enum pairs must use matching underlying values.
                _newAppointments = newAppointments.Select(x => new IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.TAppointment 
                {
                    Id = x.Id,
                    EndTime = x.EndTime,
                    StartTime = x.StartTime,
                    Header = x.Header,
                    ShowAs = (IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.ShowAs)x.ShowAs,
                    Sensitivity = (IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts.Sensitivity)x.Sensitivity
                }).ToArray();
                _removedAppointments = removedAppointments.ToArray();
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient PresMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // New and removed appointments go in one call, with processBusyInfo passed
                    // through unchanged.
                    PresMgrAPI.SetAppointments(m_iUserID, _processBusyInfo, _newAppointments, _removedAppointments);
                    PresMgrAPI.Close();
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("SetAppointmentsAction", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class AddOrUpdateUserAction : PresMgrAPIAction
        {
            int m_iUserID;

            public AddOrUpdateUserAction(int iUserID)
            {
                m_iUserID = iUserID;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient presMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    // The user configuration is read when the worker runs, not when the action is
                    // queued. The state sent is therefore the one current at processing time, even
                    // if the user changed in between.
                    TPresenceConfiguration.TUser cdsUser = TPresenceConfigurationServerImpl.GetUser(m_iUserID);
                    presMgrAPI.AddOrUpdateSingleUser(cdsUser);
                    presMgrAPI.Close();
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("AddOrUpdateUserAction", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        internal class SetDetectedDeviceAwayStatusAction : PresMgrAPIAction
        {
            int m_iUserID;
            bool m_bIsAway;
            string m_sDeviceSessionID;

            /// <summary>
            /// Away detection is recorded per device session, so the same user can be reported away
            /// on one session and not on another.
            /// </summary>
            public SetDetectedDeviceAwayStatusAction(int iUserID, string sDeviceSessionID, bool bIsAway)
            {
                m_iUserID = iUserID;
                m_bIsAway = bIsAway;
                m_sDeviceSessionID = sDeviceSessionID;
            }

            public override void ProcessAction()
            {
                try
                {
                    WCFCDSFacadeClient presMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                    presMgrAPI.SetDetectedAwayStatus(m_iUserID, m_sDeviceSessionID, m_bIsAway);
                    presMgrAPI.Close();
                }
                catch (System.Exception ex)
                {
                    PresMgrAPIManager.ClassTrace.TraceError("SetDetectedDeviceAwayStatusAction", "Failed with: {0}", ex.Message);
                    if (PresMgrAPIManager.ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        PresMgrAPIManager.ClassTrace.TraceException(ex, true);
                    }
                }
            }
        }

        /// <summary>
        /// Set by Stop and cleared by _Start; the worker checks it before waiting, before each
        /// dequeue and at the end of each outer pass.
        /// </summary>
        private bool stop;
        /// <summary>
        /// While true, the worker still dequeues actions but discards them instead of sending them;
        /// discarded actions are not requeued.
        /// </summary>
        private bool presMgrDown;
        /// <summary>
        /// The synchronized wrapper makes each single Enqueue, Dequeue and Count thread-safe; the
        /// worker is the only reader.
        /// </summary>
        private Queue queue;

        /// <summary>
        /// Auto-reset, so one Set wakes one wait; repeated Sets before the worker waits collapse
        /// into a single wake-up.
        /// </summary>
        protected AutoResetEvent waitEvent;
        private Thread workerThread;

        private static PresMgrAPIManager singleton;
        private static object syncMutex = new object();
        /// <summary>
        /// May be null; every use checks for null first, so queuing works without the counter.
        /// </summary>
        private System.Diagnostics.PerformanceCounter pendingActionCount;

        /// <summary>
        /// Cached on the first read of LocalSiteId and kept for the life of the process.
        /// </summary>
        private static int? _iLocalSiteId = null;

        /// <summary>
        /// Only reached through InitStatic. The 100 is the queue's initial capacity, not a limit;
        /// the queue grows as needed.
        /// </summary>
        private PresMgrAPIManager()
        {
            pendingActionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PresMgrQueuedActions, false);
            presMgrDown = false;
            queue = Queue.Synchronized(new Queue(100));

            stop = false;
            waitEvent = new AutoResetEvent(false);
            workerThread = null;
            Xceed.Compression.Licenser.LicenseKey = "<XCEED_LICENSE_KEY>";
        }

        private static void InitStatic()
        {
            // The lock makes concurrent first calls, for example two threads in AddAction, create
            // exactly one instance.
            lock (syncMutex)
            {
                if (singleton == null)
                    singleton = new PresMgrAPIManager();
            }
        }

        /// <summary>
        /// Resets both flags, so a restart after Stop clears an earlier down state and resumes with
        /// any actions still queued.
        /// </summary>
        private void _Start()
        {
            ClassTrace.TraceInfo("_Start", "()");
            stop = false;
            presMgrDown = false;

            workerThread = new Thread(new ThreadStart(worker));
            workerThread.Name = "PresMgrManager.Worker";
            workerThread.Start();
        }

        /// <summary>
        /// Each outer pass waits for work only when the queue is empty, then drains it. For
        /// example, with three actions queued, one pass processes all three before waiting again.
        /// </summary>
        private void worker()
        {
            ClassTrace.TraceInfo("worker", "starting");
            do
            {
                try
                {
                    ClassTrace.TraceVerbose("worker", "outer loop");
                    if (queue.Count == 0 && !stop)
                    {
                        ClassTrace.TraceVerbose("worker", "Start Waiting");
                        // The event is reset before waiting. A Set from AddAction that arrives
                        // after the Count check but before this reset is lost, so the queue is
                        // checked again after the reset.
                        waitEvent.Reset();

                        if (queue.Count == 0 && !stop)
                            waitEvent.WaitOne(100000, false);  // wake up every 100 seconds max (even if no item has been queued)

                        ClassTrace.TraceVerbose("worker", "Stop Waiting");
                    }

                    // Checking stop per item lets Stop take effect after the current action
                    // instead of after the whole queue.
                    while (queue.Count > 0 && !stop)
                    {
                        ClassTrace.TraceVerbose("worker", "innerloop: Queue size {0}", queue.Count);
                        PresMgrAPIAction action = (PresMgrAPIAction)queue.Dequeue();

                        try
                        {
                            // A skipped action counts as handled: it is removed and the counter
                            // below is still decremented.
                            if (!presMgrDown)
                                action.ProcessAction();
                            else
                            {
                                ClassTrace.Trace("worker", "action skipped because PresMgr is down: {0}", action.ToString());
                            }
                        }
                        catch (System.ServiceModel.CommunicationException postEx)
                        {
                            // While PresMgr is marked down, communication failures are expected
                            // and not traced.
                            if (!presMgrDown)
                                ClassTrace.TraceWarning("worker", "action failed PresMgr may be down: {0}, {1}", action.ToString(), postEx.Message);
                        }
                        catch (System.Exception ex)
                        {
                            ClassTrace.TraceError("worker", "action failed: {0}, {1}", action.ToString(), ex.Message);
                        }

                        // Decremented once per dequeued action whatever the outcome, so the
                        // counter shows actions queued plus the one in progress.
                        if (pendingActionCount != null)
                            pendingActionCount.Decrement();
                    }
                }
                catch (System.Exception ex)
                {
                    // Catching here keeps the thread alive; the loop starts a new pass unless stop
                    // is set.
                    ClassTrace.TraceError("worker", "Error in Queue management: {0}", ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(ex, true);
                }
            }
            while (!stop);
            ClassTrace.TraceInfo("worker", "stopped");
        }

        public static void ReloadUserAndTrunks()
        {
            // Returns at once; the reload happens later on the worker thread, or is discarded if
            // PresMgr is marked down then.
            PresMgrAPIManager.AddAction(new ReloadUserAndTrunkAction());
        }

        /// <summary>
        /// check if user is known in presmgr.
        /// </summary>
        /// <param name="userId">cluster wide unique if of the user.</param>
        /// <returns>true if user is known.</returns>
        internal static bool IsUserKnownInPresMgr(int userId)
        {
            try
            {
                var presMgrAPI = RenviLix.Server.SyncManager.ConnectionFactory.GetPresencePresMgrFacadeFromCDS();
                var result = presMgrAPI.PresentityExits(LocalSiteId, userId);
                presMgrAPI.Close();

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable service, returns false, so false means
                // either unknown or not checked.
                PresMgrAPIManager.ClassTrace.TraceError("IsUserKnownInPresMgr", "Failed: " + ex.Message);
                return false;
            }
        }

        private static int LocalSiteId
        {
            get
            {
                if (PresMgrAPIManager._iLocalSiteId.HasValue)
                    return PresMgrAPIManager._iLocalSiteId.Value;

                // If GetLocalSiteId throws, the cache stays empty and the next read tries again.
                // Inside actions such a throw is caught by their own handlers.
                var userDataAdapter = new UserPresenceDataAdapter();
                PresMgrAPIManager._iLocalSiteId = userDataAdapter.GetLocalSiteId();
                return PresMgrAPIManager._iLocalSiteId.Value;
            }
        }

        public static void Start()
        {
            // Creates the singleton if AddAction has not already done so. Each call to _Start
            // creates and starts a new worker thread.
            InitStatic();
            singleton._Start();
        }

        public static void Stop()
        {
            ClassTrace.TraceInfo("Stop", "()");
            if (singleton != null)
            {
                // Does not wait for the worker; it stops after its current action, and anything
                // still queued stays in the queue.
                singleton.stop = true;
                singleton.waitEvent.Set();
            }
        }

        internal static void AddAction(PresMgrAPIAction action)
        {
            // A null action is ignored without tracing.
            if (action != null)
            {
                InitStatic();
                // Enqueue before Set, so when the worker wakes the item is already visible to its
                // Count check.
                singleton.queue.Enqueue(action);

                if(singleton.pendingActionCount != null)
                    singleton.pendingActionCount.Increment();

                singleton.waitEvent.Set();
            }
        }

        internal static void SetPresMgrDown(bool value)
        {
            ClassTrace.TraceInfo("SetPresMgrDown", "({0})", value);
            // Has no effect before the singleton exists, and _Start later resets the flag to
            // false.
            if (singleton != null)
                singleton.presMgrDown = value;
        }
    }
}
