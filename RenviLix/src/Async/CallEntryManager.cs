using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using SWConfigDataSharedLib.Tracing;

using SWConfigDataSharedLib.Net;
using SWConfigDataSharedLib.Config;

using SWConfigDataLib.SWNetDataSetPhoneCallsTableAdapters;
using SWConfigDataLib.SWNetDataSetUserSettingsTableAdapters;
using SWConfigDataLib.Datamanager;

using RenviLix.WebSockets;
using RenviLix.Async.Notification;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.Server.Messages;
using RenviLix.Server.Monitoring;
using RenviLix.Server.SystemUtil;

using SWConfigDataLib;

using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Localization;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Util;
using IpPbx.Infrastructure;

namespace RenviLix.Async
{
    /// <summary>
    /// Asynchronous, queued execution of Call Entry Action
    /// 
    /// How to use this:
    /// 
    /// - Call Start to activate the manager
    /// - use AddAction to add actions and let the manager process the actions in the separate thread
    /// </summary>

    public class CallEntryManager
    {
        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.Asynch, typeof(CallEntryManager));
        

        private bool m_Stop = false;
        private Queue m_Queue;
        private DMPhoneCalls m_dm = null;

        private VoiceMessageDataAdapter _voiceMessageDataAdapter = null;
        private CallJournalDataAdapter _callJournalDataAdapter = null;

        protected AutoResetEvent m_WaitEvent;
        private Thread m_WorkerThread;

        // Specifies the number of pending action in the Queue
        private PerformanceCounter pendingActionCount;

        // Number of actions processed per second
        private PerformanceCounter actionPerSecondCount;

        private static CallEntryManager m_sSingleton = null;

        
        /// <summary>
        /// Reuses the existing instance if there is one, so actions queued through ResetStatic are
        /// kept, and then starts its worker thread.
        /// </summary>
        public static void Start() {
            ClassTrace.Trace("Start", "()");

            if (m_sSingleton == null) {
                m_sSingleton = new CallEntryManager();
            }

            // The id check runs before the worker starts, so no queued call is added while the
            // stored id is still below the journal maximum.
            CheckLastPhoneCallId();
            
            m_sSingleton._Start();
        }

        /// <summary>
        /// Creates a fresh instance with an empty queue but starts no worker. Actions added after
        /// this wait in the queue until Start runs.
        /// </summary>
        public static void ResetStatic() {
            m_sSingleton = new CallEntryManager();
        }

        public static void Stop() {
            ClassTrace.Trace("Stop", "()");

            // Assure reinitialize
            if (m_sSingleton != null) {
                // The flag is set before the event so the woken worker sees it and leaves its loop
                // after draining the queue.
                m_sSingleton.m_Stop = true;
                m_sSingleton.m_WaitEvent.Set();
                // Clearing the reference makes AddAction ignore new actions until Start creates or
                // reuses an instance.
                m_sSingleton = null;
            }
        }

        internal static void AddAction(CallEntryAction action) {
            // Null actions, and actions sent while no manager exists, are dropped silently.
            if (action != null && m_sSingleton != null) {

                if (action is CallEntryAddAction || action is RedialEntryAddAction) {
                    // Call attempts may be throtteled by quota - informs the SystemHealth thread to update its monitoring
                    SystemHealth.OnPhoneCall();
                }

                // The action is enqueued before the event is set, so a worker woken by the event
                // always finds it in the queue.
                m_sSingleton.m_Queue.Enqueue(action);

                if (m_sSingleton.pendingActionCount != null) {
                    m_sSingleton.pendingActionCount.Increment();
                }

                // Signal the service to wakeup, there is actions to process
                m_sSingleton.m_WaitEvent.Set();
            }
        }


        /// <summary>
        /// Raises the stored LastPhoneCallId so it is never below the highest id in the call
        /// journal. For example, a journal maximum of 500 and a stored value of 300 writes 501. A
        /// maximum of 0 or less, or a stored value already at or above the maximum, leaves the
        /// setting as it is.
        /// </summary>
        public static void CheckLastPhoneCallId() {
            try {

                CallJournalDataAdapter dataAdapter = new CallJournalDataAdapter();

                int maxId = dataAdapter.GetMaxPhoneCallId();
                if (maxId > 0) {

                    SWConfigDataLib.Datamanager.StandbyServerType standbyServerType;
                    bool standbyActiveIndicator;
                    string snmpMasterServer;
                    string snmpStandbyServer;
                    RenviLix.Server.IFBManager.GetConfig(out standbyServerType, out standbyActiveIndicator, out snmpMasterServer, out snmpStandbyServer);

                    string configSection = "Server";
                    // A hot replicated standby keeps its counter in the "StandbyServer" section,
                    // and every other server type uses "Server".
                    if (standbyServerType == SWConfigDataLib.Datamanager.StandbyServerType.HotReplicatedStandby) {
                        configSection = "StandbyServer";
                    }

                    DMGlobalConfig dm = new DMGlobalConfig();
                    int currentItem = (int)dm.ReadGlobalConfigItem(configSection, "GlobalConfig", "LastPhoneCallId", 0);
                    if (maxId > currentItem) {
                        dm.WriteGlobalConfigItem(configSection, "GlobalConfig", "LastPhoneCallId", maxId + 1);
                        ClassTrace.Trace("CheckLastPhoneCallId", "PhoneCallId set to {0} (from UserPhoneCalls table)", maxId + 1);
                    }
                }
                
            }
            catch (Exception ex) {
                // Errors are logged and swallowed so that Start still launches the worker when
                // this check fails.
                ClassTrace.TraceError("CheckLastPhoneCallId", "Failed: {0}", ex.Message);
                ClassTrace.TraceException(ex);
            }
        }

        //
        // Constructor
        //

        public CallEntryManager() {
            try {
                // Just to avoid problems with static restarts
                InitializeQueue();
                m_Stop = false;
                m_dm = new DMPhoneCalls();
                
                _voiceMessageDataAdapter = new VoiceMessageDataAdapter();
                _callJournalDataAdapter = new CallJournalDataAdapter();
                m_WaitEvent = new AutoResetEvent(false);
                m_WorkerThread = null;

                pendingActionCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.PendingCallEntryActions, false);
                actionPerSecondCount = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.CallEntryActionsPerSecond, false);
            }
            catch (Exception ex) {
                ClassTrace.TraceError("CallEntryManager", "Failed: " + ex.Message);
                ClassTrace.TraceException(ex);
                throw;
            }
        }

        private void InitializeQueue() {
            if (this.m_Queue != null) {
                ClassTrace.TraceInfo("InitializeQueue", "Queue reinitialized");
                m_Queue = null;
            }
            // AddAction enqueues from caller threads while the worker dequeues, so the queue must
            // be the synchronized wrapper. The 100 is only the starting capacity; the queue grows
            // beyond it.
            m_Queue = Queue.Synchronized(new Queue(100));

            // Sett the initial values
            if (pendingActionCount != null) {
                // The pending counter is zeroed because the new queue is empty and earlier entries
                // are gone.
                pendingActionCount.RawValue = 0;
            }
        }

        //
        // Starts the async execution
        //

        private void _Start() {
            ClassTrace.TraceInfo("_Start", "()");
            m_Stop = false;
            m_WorkerThread = new Thread(worker);
            m_WorkerThread.Name = "CallEntryManager.Worker";
            m_WorkerThread.Start();
        }

        //
        // The async procedure
        //

        private void worker() {
            ClassTrace.TraceInfo("loop", "starting");

            do {
                try
                {
                    if (m_Queue.Count == 0 && !m_Stop)
                    {
                        ClassTrace.TraceVerbose("loop", "Start Waiting");

                        m_WaitEvent.Reset();
                        // The 100000 ms timeout wakes the worker at least every 100 seconds to
                        // check m_Stop and the queue, even when no Set arrives. The queue is
                        // checked again after Reset, which drops a Set that came before it.
                        if (m_Queue.Count == 0 && !m_Stop)
                            m_WaitEvent.WaitOne(100000, false);

                        ClassTrace.TraceVerbose("loop", "Stop Waiting");
                    }

                    // The whole queue is drained before waiting again, and also after Stop, so
                    // actions already queued are still processed.
                    while (m_Queue.Count > 0)
                    {
                        ClassTrace.TraceVerbose("loop", "Queue size {0}", m_Queue.Count);

                        Object o = m_Queue.Dequeue();
                        // Each action has its own try so one failing action does not stop the
                        // rest. The counters below are still updated for a failed action.
                        try
                        {
                            (o as CallEntryAction).ProcessAction(m_dm, _callJournalDataAdapter, _voiceMessageDataAdapter);
                        }
                        catch (Exception ex)
                        {
                            ClassTrace.TraceError("loop", "action failed: {0}, {1}", o.ToString(), ex.Message);
                        }

                        // Both branches have the same net effect: pending goes down by one and the
                        // rate counter goes up by one.
                        if (o is CallEntryAddAction)
                        {
                            if (pendingActionCount != null)
                                pendingActionCount.IncrementBy(-1);

                            if (actionPerSecondCount != null)
                                actionPerSecondCount.IncrementBy(1);
                        }
                        else
                        {
                            if (pendingActionCount != null)
                                pendingActionCount.Decrement();

                            if (actionPerSecondCount != null)
                                actionPerSecondCount.Increment();
                        }

                        o = null;
                    }
                }
                catch (Exception ex)
                {
                    // An error outside a single action is logged, and the loop goes on unless
                    // m_Stop is set.
                    ClassTrace.TraceError("loop", "Error in Queue management: {0}", ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                        ClassTrace.TraceException(ex);
                }
            } while (!m_Stop);

            ClassTrace.TraceInfo("worker", "stopped");
        }
    }

    /// <summary>
    /// Base for the queued journal changes. m_UserID is the user the action acts for; 0 is used by
    /// the operator constructor of SetUserPhoneCallbackRequestState.
    /// </summary>
    internal abstract class CallEntryAction : IDisposable
    {
        protected int m_UserID = 0;

        public CallEntryAction(int UserID) {
            m_UserID = UserID;
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public abstract void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter);

        #region IDisposable Members

        public virtual void Dispose()
        {            
        }

        #endregion


        /// <summary>
        /// Wraps one id in a list and sends the same update that LoadAndNotifyUserPhoneCalls sends
        /// for several.
        /// </summary>
        protected void LoadAndNotifyUserPhoneCall(int callId, int userId) {

            List<int> ids = new List<int>(new int[] { callId });
            LoadAndNotifyUserPhoneCalls(ids, userId);
        }

        protected void LoadAndNotifyUserPhoneCallbackRequest(int callId, int userId) {

            VoiceMessageDataAdapter voiceMessageDataAdapter = new VoiceMessageDataAdapter();

            UserPhoneCallbackRequest callbackRequest = voiceMessageDataAdapter.GetCallbackRequest(callId, userId);

            CallJournalUpdate changes = new CallJournalUpdate();

            changes.AddCallbackRequest(callbackRequest);
            changes.UserId = userId;

            ChangeManagement.UserNotifyQueue.NotifyCallJournal(changes);
        }

        /// <summary>
        /// Each id is loaded for userId and collected into one update, so the user receives one
        /// notification for the whole list.
        /// </summary>
        protected void LoadAndNotifyUserPhoneCalls(List<int> callIds, int userId) {

            VoiceMessageDataAdapter voiceMessageDataAdapter = new VoiceMessageDataAdapter();

            CallJournalUpdate changes = new CallJournalUpdate();
            callIds.ForEach(x => {
                UserPhoneCallListViewEntry phoneCall = voiceMessageDataAdapter.GetCall(x, userId);
                changes.AddPhoneCall(phoneCall);
            });
            changes.UserId = userId;

            ChangeManagement.UserNotifyQueue.NotifyCallJournal(changes);
        }

        /// <summary>
        /// Sends the user's full call list instead of single entries; used after bulk changes where
        /// the affected ids are not known.
        /// </summary>
        protected void LoadAndNotifyAllUserPhoneCalls(int userId) {

            VoiceMessageDataAdapter voiceMessageDataAdapter = new VoiceMessageDataAdapter();

            CallJournalUpdate changes = new CallJournalUpdate();
            changes.PhoneCalls = voiceMessageDataAdapter.GetCalls(userId);
            changes.UserId = userId;

            ChangeManagement.UserNotifyQueue.NotifyCallJournal(changes);
        }

        /// <summary>
        /// Loads and notifies users to update redial item
        /// </summary>
        /// <param name="id">Redial item id (to be loaded from db).</param>
        /// <param name="deletedItems">Deleted redial item ids.</param>
        protected void LoadAndNotifyRedialItem(int id, List<int> deletedItems) {

            VoiceMessageDataAdapter voiceMessageDataAdapter = new VoiceMessageDataAdapter();

            RedialItem item = voiceMessageDataAdapter.GetRedialItem(id);

            CallJournalUpdate changes = new CallJournalUpdate();
            changes.AddRedialItem(item);
            changes.RemovedRedialItems = deletedItems;
            
            ChangeManagement.UserNotifyQueue.NotifyCallJournal(changes);
        }

    }
    //
    // This is used to add a callentry
    //
    internal class CallEntryAddAction : CallEntryAction
    {
        
        protected int m_IpPbxPhoneCallID = 0;

        protected CallParty _calledParty;
        protected CallParty _callingParty;
        protected CallParty _connectedParty;
        protected DateTime m_DateTime;
        protected DateTime _connectedDate;
        protected DateTime _endDate;
        protected SPCState m_State;


        public CallEntryAddAction(
            int UserID,
            int IpPbxPhoneCallID, 
            CallParty callingParty, 
            CallParty calledParty, 
            CallParty connetedParty,
            DateTime DateTime, 
            DateTime connectedDate, 
            DateTime EndDate, 
            SPCState State
        ) : base (UserID)
        {            
            m_IpPbxPhoneCallID = IpPbxPhoneCallID;

            m_DateTime = DateTime;
            _connectedDate = connectedDate;
            _endDate = EndDate;

            m_State = State;

            _calledParty = calledParty;
            _callingParty = callingParty;
            _connectedParty = connetedParty;
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallJournalUpdate changes = new CallJournalUpdate();

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryAddAction({0},{1},{2})", m_UserID, m_IpPbxPhoneCallID, m_State);

            // The user's maximum journal length goes into AddPhoneCall, which reports the totals
            // and, through deletedPhoneCallId, a call it removed.
            int newCallCount = callJournalDataAdapter.GetMaxPhoneCallListLength(m_UserID);
            int totalCallCount;
            int newIncomingCallCount;
            int? deletedPhoneCallId;
            callJournalDataAdapter.AddPhoneCall(m_IpPbxPhoneCallID, m_UserID, _callingParty, (IpPbx.Configuration.Model.Info.SPCStateModel)m_State, m_DateTime, _calledParty, _connectedParty, _connectedDate, _endDate, newCallCount, out totalCallCount, out newIncomingCallCount, out deletedPhoneCallId);

            // Check for automatically linked voice messages
            voiceMessageDataAdapter.AddCallToCallJournalUpdate(m_IpPbxPhoneCallID, changes);

            // Correlate completed phone call with voice message
            UserPhoneCall userPhoneCall = new UserPhoneCall() {
                UserId = m_UserID,
                IpPbxPhoneCallId = m_IpPbxPhoneCallID,
                CalledName = _calledParty?.Name,
                CalledNumber = _calledParty?.Number,
                CalledNumberCanonical = _calledParty?.NumberCanonical,
                CallingName = _callingParty?.Name,
                CallingNumber = _callingParty?.Number,
                CallingNumberCanonical = _callingParty?.NumberCanonical,
                ConnectedName = _connectedParty?.Name,
                ConnectedNumber = _connectedParty?.Number,
                ConnectedNumberCanonical = _connectedParty?.NumberCanonical,
                StartTime = m_DateTime,
                EndTime = _endDate
            };
            VoiceMessage correlatedVoiceMessage;
            // correlatedVoiceMessage is only used when this returns true.
            bool correlated = voiceMessageDataAdapter.UpdateVoiceMessage(userPhoneCall, out correlatedVoiceMessage);


            // Deleted phone calls are notified here
            if (deletedPhoneCallId != null) {
                // A removed call may own a callback request, which is removed as well. Its owner
                // gets a delete notice, and the call's removal is sent in this update.
                int? callbackRequestOwnerId = voiceMessageDataAdapter.DeleteCallbackRequestAndGetOwner((int)deletedPhoneCallId);
                if (callbackRequestOwnerId.HasValue) {
                    UserNotifyQueue.NotifyCallJournal(CallJournalUpdate.CreateDeleteCallbackRequestJournalUpdate(new List<int>(new int[] { (int)deletedPhoneCallId }), callbackRequestOwnerId.Value));
                }
                changes.RemovedPhoneCalls = new List<int>(new int[] { (int)deletedPhoneCallId });
            }


            //
            // Get new MessageCount, and asynchronously notify
            //
            NumMessages nm = UserMessageCounts.GetMessageCounts(m_UserID, false);

            if (nm != null) {

                // Call state notification is much more granular than message count notification. Implementing complete 
                //   message count notifications for each call state notification is infeasible due to load issues.  Only 
                //   today's calls are considered for count notifications.
                nm.NewIncoming = newIncomingCallCount;
                nm.TotalIncoming = totalCallCount;

                TMessageCount loc_MessageCount = new TMessageCount {
                    NumMessages = nm,
                    IncomingCallsChanged = true
                };
                ChangeManager.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
                PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
            }


            changes.UserId = m_UserID;


            // If the call was correlated, this is the phone call to be sent in the call journal
            if (correlated) {

                // Append the voice message to the call to pass two for one in the http-endpoint!
                changes.AddVoiceMessage(correlatedVoiceMessage);
            }

            // A voice message with no owner user skips the owner notification but can still reach
            // its group below.
            if (correlated) {
                // Notify owner, i.e. recipient
                if (correlatedVoiceMessage.UserId.HasValue) {
                    ChangeManager.NotifyVoiceMessage(changes, false, false, true);
                }
            }

            // Notify affected user
            UserNotifyQueue.NotifyCallJournal(changes);

            // notify affected phonecalls subscription
            ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCalls, m_UserID, false, true);

            // Don't send phonecall twice!
            changes.PhoneCalls.Clear();

            // Notify group, i.e. send all users in caller's/recipient's workgroup
            if (correlated) {
                if (correlatedVoiceMessage.GroupId.HasValue) {
                    // Group counts go up by one and each affected user is notified. The same
                    // update object is reused, with UserId changed for each member in turn.
                    List<int> nypUserIds = UserMessageCounts.IncreaseGroupCount((int)correlatedVoiceMessage.GroupId, 1, 1).Select(x => x.UserId).ToList();
                    UserMessageCounts.NotifyUserWithChangedMessageCount(nypUserIds);
                    nypUserIds.ForEach(x => {
                        changes.UserId = x;
                        ChangeManagement.UserNotifyQueue.NotifyCallJournal(changes);
                        ChangeManagement.ChangeManager.NotifyVoiceMessage(changes, false, false, true);
                    });
                }
            }

            // Called after each processed add, in addition to OnPhoneCall when the action was
            // queued.
            SystemHealth.OnPhoneCallEntry();
        }

        public override string ToString() {
            return string.Format("CallEntryAddAction: {0},{1},{2}", m_UserID, m_IpPbxPhoneCallID, m_State);
        }
    }

    //
    // This is used to add a callentry
    //
    internal class CallEntryAddCallbackRequestAction : CallEntryAction {
        protected int ipPbxPhoneCallID = 0;
        protected SPCState state;
        protected string calledNumber;
        protected string calledName;
        protected int calledUserID;
        protected DateTime dateTime;


        public CallEntryAddCallbackRequestAction(int ipPbxPhoneCallID, int userID, SPCState state, string calledNumber, string calledName, int calledUserID, DateTime dateTime) 
            : base(userID) {

            this.ipPbxPhoneCallID = ipPbxPhoneCallID;
            this.state = state;

            this.calledNumber = calledNumber;
            this.calledName = calledName;
            this.calledUserID = calledUserID;
            this.dateTime = dateTime;
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryAddCallbackRequestAction({0},{1},{2})", m_UserID, ipPbxPhoneCallID, state.ToString());

            DataSetPhoneCalls dataSetPhoneCalls = new DataSetPhoneCalls();

            // The row is written through the data set. Both the requesting user and the called
            // user are notified, because the request appears in both views.
            dataSetPhoneCalls.UserPhoneCallbackRequests.AddUserPhoneCallbackRequestsRow(ipPbxPhoneCallID, m_UserID, (short)state, calledNumber, calledName, calledUserID, dateTime);

            dm.updateDataSet(dataSetPhoneCalls);
            ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, m_UserID, false, true);
            ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, calledUserID, false, true);

            // The called user gets the call entry and the requester gets the callback request,
            // matching the two sides of the request.
            LoadAndNotifyUserPhoneCall(ipPbxPhoneCallID, calledUserID);
            LoadAndNotifyUserPhoneCallbackRequest(ipPbxPhoneCallID, m_UserID);
        }

        public override string ToString() {
            return string.Format("CallEntryAddCallbackRequestAction: {0},{1},{2}", m_UserID, ipPbxPhoneCallID, state.ToString());
        }
    }

    internal class CallEntrySetStateAction : CallEntryAction
    {
        protected int ipPbxPhoneCallID = 0;
        protected SPCState state;

        public CallEntrySetStateAction(int ipPbxPhoneCallID, int userID, SPCState state) : base (userID) {

            this.ipPbxPhoneCallID = ipPbxPhoneCallID;
            this.state = state;            
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntrySetStateAction({0},{1},{2})", m_UserID, ipPbxPhoneCallID, state.ToString());

            DataSetPhoneCalls dataSetPhoneCalls = new DataSetPhoneCalls();

            dm.fillDataSetPhoneCallsByIpPbxCallID(dataSetPhoneCalls, ipPbxPhoneCallID, m_UserID);

            // Anything other than exactly one matching row, either none or duplicates, leaves the
            // state unchanged and sends no notification.
            if (dataSetPhoneCalls.UserPhoneCalls.Rows.Count == 1)
            {
                dataSetPhoneCalls.UserPhoneCalls[0].State = (short)state;

                dm.updateDataSet(dataSetPhoneCalls);

                LoadAndNotifyUserPhoneCall(ipPbxPhoneCallID, m_UserID);
            }
        }

        public override string ToString() {
            return string.Format("CallEntrySetStateAction: {0},{1},{2}", m_UserID, ipPbxPhoneCallID, state.ToString());
        }
    }

    /// <summary>
    /// Set UserPhoneCallback request state (by IpPbxCallId)
    /// </summary>
    internal class SetUserPhoneCallbackRequestState : CallEntryAction {
        protected int ipPbxPhoneCallID = 0;
        protected SPCBState state;


        /// <summary>
        /// Constructor for operator actions
        /// </summary>
        /// <param name="ipPbxPhoneCallID"></param>
        /// <param name="state"></param>
        public SetUserPhoneCallbackRequestState(int ipPbxPhoneCallID, SPCBState state) : base (0) {

            this.ipPbxPhoneCallID = ipPbxPhoneCallID;
            this.state = state;            
        }

        /// <summary>
        /// Constructor for subscriber (NetSres) action
        /// </summary>
        /// <param name="ipPbxPhoneCallID"></param>
        /// <param name="state"></param>
        public SetUserPhoneCallbackRequestState(int userID, int ipPbxPhoneCallID, SPCBState state) : base (userID) {

            this.ipPbxPhoneCallID = ipPbxPhoneCallID;
            this.state = state;            
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "SetUserPhoneCallbackRequestState({0},{1})", ipPbxPhoneCallID, state.ToString());

            DataSetPhoneCalls dataSetPhoneCalls = new DataSetPhoneCalls();
            dm.fillDataSetCallbackRequestsIpPbxCallID(dataSetPhoneCalls, ipPbxPhoneCallID, false);

            // Only a single matching request is handled; zero or several matches do nothing.
            if (dataSetPhoneCalls.UserPhoneCallbackRequests.Rows.Count == 1)
            {
                DataSetPhoneCalls.UserPhoneCallbackRequestsRow pcbRow = dataSetPhoneCalls.UserPhoneCallbackRequests[0];

                // If m_UserID == 0 this is an operator that serves the user and is permited to make the change!
                // The Operator must always update the user's status (so the above test does not apply!) 
                // In an earlier version there was a situation where the popup would not vanish from the
                // time the operator was concluding it (on an other OSS the popup may be fresh - may happen if 
                // automatic connection to another OSS was introduced)
                // 
                if (pcbRow.UserID == m_UserID || pcbRow.CalledUserID == m_UserID || m_UserID == 0)
                {
                    pcbRow.State = (short)state;
                }

                dm.updateDataSet(dataSetPhoneCalls);            
                // The stored row's user ids are notified rather than m_UserID, so an operator
                // action still reaches both parties.
                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, pcbRow.UserID, false, false);
                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, pcbRow.CalledUserID, false, false);
                            
                LoadAndNotifyUserPhoneCall(ipPbxPhoneCallID, pcbRow.CalledUserID);
                LoadAndNotifyUserPhoneCallbackRequest(ipPbxPhoneCallID, pcbRow.UserID);
            }
        }

        public override string ToString() {
            return string.Format("CallEntrySetStateAction: {0},{1},{2}", m_UserID, ipPbxPhoneCallID, state.ToString());
        }
    }

    /// <summary>
    /// This action is used to update the "Viewed" boolean of all callentries for userid, with time <= dateTime
    /// </summary>
    internal class CallEntryListSetViewdAction : CallEntryAction
    {
        protected DateTime m_OlderThanDateTime;
        protected bool m_Value;

        public CallEntryListSetViewdAction(int UserID, DateTime OlderThanDateTime, bool Value) : base (UserID) {

            m_OlderThanDateTime = OlderThanDateTime;
            m_Value = Value;
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryListSetViewdAction({0},{1},{2})", m_UserID, m_OlderThanDateTime, m_Value);

            // Delegate to DMPhoneCalls
            dm.SetUserPhoneCallsViewed(m_UserID, m_OlderThanDateTime, m_Value);

            //
            // Get new MessageCount, and asynchronously notify
            //
            NumMessages nm = UserMessageCounts.GetMessageCounts(m_UserID, true);

            if (nm != null) {

                TMessageCount loc_MessageCount = new TMessageCount {
                    NumMessages = nm,
                    IncomingCallsChanged = true
                };
                ChangeManager.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
                PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
            }


            // Notify clients of change in UserPhoneCalls
            ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCalls, m_UserID, false, false);
            LoadAndNotifyAllUserPhoneCalls(m_UserID);
        }

        public override string ToString() {
            return string.Format("CallEntryListSetViewdAction: {0},{1},{2}", m_UserID, m_OlderThanDateTime, m_Value);
        }
    }

    /// <summary>
    /// This action is used to update the "Viewed" boolean in the list of callIDs
    /// </summary>
    internal class CallEntryListSetViewdbyCallIDListAction : CallEntryAction
    {
        protected bool m_Value;
        protected List<int> m_lCallIDs;

        public CallEntryListSetViewdbyCallIDListAction(int UserID, int[] aCallIDs, bool Value) : base (UserID) {

            m_Value = Value;
            // The array is copied, so later changes by the caller do not affect the queued action.
            m_lCallIDs = new List<int>(aCallIDs);
        }
        public override void Dispose()
        {
            m_lCallIDs.Clear();
            m_lCallIDs = null;
            base.Dispose();
        }

        /// <summary>
        /// This executes the action when it comes from the Queue
        /// </summary>
        /// <param name="dm"></param>
        /// <param name="callJournalDataAdapter"></param>
        /// <param name="voiceMessageDataAdapter"></param>
        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter) {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryListSetViewdbyCallIDListAction({0},{1}", m_UserID, m_Value);

            int noChanged = 0;
            DataSetPhoneCalls dataSetPhoneCalls = new DataSetPhoneCalls();

            dm.fillDataSetPhoneCallsByUserID(dataSetPhoneCalls, m_UserID);

            foreach (DataSetPhoneCalls.UserPhoneCallsRow userPhoneCallsRow in dataSetPhoneCalls.UserPhoneCalls) {
                // Only ids that belong to this user's calls are changed; ids of other users' calls
                // are ignored.
                if (m_lCallIDs.Contains(userPhoneCallsRow.IpPbxPhoneCallID)) {
                    // Rows already holding the value are not counted, so noChanged is the number
                    // of rows actually written.
                    if (userPhoneCallsRow.Viewed != m_Value) {
                        userPhoneCallsRow.Viewed = m_Value;
                        noChanged++;
                    }
                }
            }

            // Only do the following if there has been any phone calls set as viewed
            if (noChanged > 0) {
                // This also clears the "new" flag
                dm.updateDataSet(dataSetPhoneCalls);

                //
                // Get new MessageCount, and asynchronously notify
                //
                NumMessages nm = UserMessageCounts.GetMessageCounts(m_UserID, false);

                if (nm != null) {

                    // Call state notification is much more granular than message count notification. Implementing complete 
                    //   message count notifications for each call state notification is infeasible due to load issues.  Only 
                    //   today's calls are considered for count notifications.
                    nm.NewIncoming = m_Value ? nm.NewIncoming - noChanged : nm.NewIncoming + noChanged;

                    TMessageCount loc_MessageCount = new TMessageCount {
                        NumMessages = nm,
                        IncomingCallsChanged = true
                    };
                    ChangeManager.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
                    PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, loc_MessageCount);
                }

                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCalls, m_UserID, false, false);
                // All requested ids are reloaded and sent, including those that did not change.
                LoadAndNotifyUserPhoneCalls(m_lCallIDs, m_UserID);
            }
        }

        public override string ToString() {
            return string.Format("CallEntryListSetViewdbyCallIDListAction: {0},{1}", m_UserID, m_Value);
        }
    }
}
