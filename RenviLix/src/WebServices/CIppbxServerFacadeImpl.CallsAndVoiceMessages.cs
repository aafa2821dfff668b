/*
 * Exposes call-journal, callback-request, redial, voice-message and location operations as service
 * methods of the facade. Most methods share one pattern: they record the call with SDiagnostics,
 * trace the arguments, check the caller's role against the shared accessRoles, and then either
 * hand a write to CallEntryManager.AddAction as an action object or read directly through a data
 * adapter or DM class. Writes return right after AddAction accepts the action, so a true result
 * means the action was handed over, not that its effect is confirmed. Any exception is traced and
 * rethrown as FaultException<TException> built by SSoapException.CreateTException, so callers get
 * a SOAP fault rather than false. GetRedialItemEnum and GetLocationEnum skip role checks and
 * diagnostics, and GetNewOldPhoneCallCount picks its role by whose data is read.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Async;
using RenviLix.Security;
using RenviLix.Transport.IppbxServer;
using RenviLix.WebServices.WCFUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace RenviLix.WebServices
{
    public partial class CIppbxServerFacadeImpl : Interfaces.IIppbxServerFacade
    {
        /// <summary>
        /// Records a call-journal entry for a user. It never returns false: it returns true once
        /// AddAction accepts the entry, and any failure, including a failed role check, comes back
        /// as a fault. The trace logs only the call ID, the user and the calling party.
        /// </summary>
        public bool AddUserPhoneCall(int ipPbxPhoneCallID, int userId, CallParty callingParty, SPCState callState, DateTime dateTime, CallParty calledParty, CallParty connectedParty, DateTime connectedDate, DateTime endDate)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserPhoneCall", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls); ClassTrace.TraceInfo("AddUserPhoneCall", "({0},{1},{2})", ipPbxPhoneCallID, userId, callingParty);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The constructor takes the user ID before the call ID, and the state comes last
                // after the three timestamps, so this order differs from the method's own
                // parameters. Keep the two in step when either signature changes.
                CallEntryManager.AddAction(new CallEntryAddAction(userId, ipPbxPhoneCallID, callingParty, calledParty, connectedParty, dateTime, connectedDate, endDate, callState));
                return true;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("AddUserPhoneCall", "Failed with {0}", exc.Message);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc));
            }
        }

        /// <summary>
        /// Records a callback request. The caller gives no timestamp: the request is stamped with
        /// the server's UTC time when the action is built.
        /// </summary>
        public void AddUserPhoneCallbackRequest(int IpPbxPhoneCallID, int UserID, string CalledNumber, string CalledName,
            int CalledUserID, SWConfigDataLib.Datamanager.SPCState State)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserPhoneCallbackRequest", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // DateTime.UtcNow is taken here, so the stored time is when the facade handled the
                // request, not when the call happened.
                CallEntryManager.AddAction(new CallEntryAddCallbackRequestAction(IpPbxPhoneCallID, UserID, State, CalledNumber, CalledName, CalledUserID, DateTime.UtcNow));
            }
            catch (Exception exc) { ClassTrace.TraceError("AddUserPhoneCallbackRequest", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Changes the state of an existing call-journal entry. The method takes the user ID first,
        /// but CallEntrySetStateAction takes the call ID first, so a swap here would quietly update
        /// the wrong entry.
        /// </summary>
        public void SetUserPhoneCallState(int UserID, int IpPbxPhoneCallID, SWConfigDataLib.Datamanager.SPCState State)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallState", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new CallEntrySetStateAction(IpPbxPhoneCallID, UserID, State));
            }
            catch (Exception exc) { ClassTrace.TraceError("SetUserPhoneCallState", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Sets a callback request's state using SPCBState, which is a different enum from the
        /// SPCState used for calls. The request is found by call ID alone, and no user ID is
        /// passed.
        /// </summary>
        public void SetUserPhoneCallbackRequestState(int IpPbxPhoneCallID, SWConfigDataLib.Datamanager.SPCBState State)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallbackRequestState", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new SetUserPhoneCallbackRequestState(IpPbxPhoneCallID, State));
            }
            catch (Exception exc) { ClassTrace.TraceError("SetUserPhoneCallbackRequestState", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Removes one callback request by its call ID.
        /// </summary>
        public void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequest", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // CallEntryDeleteCallBackAction takes a list, so the single ID is wrapped in a
                // one-item list.
                CallEntryManager.AddAction(new CallEntryDeleteCallBackAction(new List<int> { IpPbxPhoneCallID }));
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteUserPhoneCallbackRequest", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Removes callback requests that involve both given users. How the pair is matched,
        /// including whether order matters, is left to CallEntryDeleteCallBackByPeersAction.
        /// </summary>
        public void DeleteUserPhoneCallbackRequestByPeers(int UserID1, int UserID2)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequestByPeers", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new CallEntryDeleteCallBackByPeersAction(UserID1, UserID2));
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteUserPhoneCallbackRequestByPeers", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Returns a user's new and old call counts. Passing 0 means "the calling user". It fails
        /// with an access-denied error when no IpPbx user can be resolved. Reading another user's
        /// counts needs the VoiceMail Admin role, not just the usual access roles.
        /// </summary>
        public void GetNewOldPhoneCallCount(int iUserID, out int newCallCount, out int oldCallCount)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetNewOldPhoneCallCount", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("GetNewOldPhoneCallCount", "({0})", iUserID);
                // First fallback: an ID of 0 is replaced with the current principal's IpPbx user
                // ID.
                if (iUserID == 0)
                {
                    iUserID = SWSSecurityManager.GetCurrentIpPbxUserID();
                }
                // It is still 0 when the caller has no IpPbx user. This is raised as an
                // SSecurityException, and the catch below turns it into a fault like any other
                // error.
                if (iUserID == 0) 
                {
                    throw new SWConfigDataSharedLib.Exceptions.SSecurityException(SWConfigDataSharedLib.Exceptions.SMessageResources.AccessDenied);
                }

                // If a user checks its own calls, the phone access roles are asserted
                // If a user checks another user's calls, he is asserted VoiceMail Admin
                if (iUserID == SWSSecurityManager.GetCurrentIpPbxUserID())
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }
                else                                     
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.VoiceMailAdmin);
                }

                DMPhoneCalls DM = new DMPhoneCalls();
                int iNewSimpleCalls;
                int iTotalSimpleCalls;
                int iNewCallbackRequests;
                int iTotalCallbackrequests;
                int iVoiceMails;
                int iNewRedialEntris;
                // GetCallJournalListLengths fills six counters in one query. Only new simple
                // calls, total simple calls and new redial entries feed the result. The callback
                // and voice-mail counts appear only in the trace.
                DM.GetCallJournalListLengths(iUserID, out iNewSimpleCalls, out iTotalSimpleCalls, out iNewCallbackRequests, out iTotalCallbackrequests, out iVoiceMails, out iNewRedialEntris);

                newCallCount = iNewSimpleCalls;
                // The old count is total simple calls minus new ones, plus new redial entries. For
                // example, 3 new, 10 total and 2 redial entries give newCallCount 3 and
                // oldCallCount 10 - 3 + 2 = 9.
                oldCallCount = iTotalSimpleCalls - newCallCount + iNewRedialEntris;
                ClassTrace.TraceInfo("GetNewOldPhoneCallCount", "done newCallCount:{0}, iTotalSimpleCalls:{1}, iNewCallbackRequests:{2}, iTotalCallbackRequests: {3}, iVoiceMails: {4}, iRedialEntris: {5}", newCallCount, iTotalSimpleCalls, iNewCallbackRequests, iTotalCallbackrequests, iVoiceMails, iNewRedialEntris);
            }
            catch (Exception exc) { ClassTrace.TraceError("GetNewOldPhoneCallCount", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }
        #region registries
        /// <summary>
        /// Returns a fresh, default TRedialItemEnum. There is no role check, diagnostics call or
        /// fault handling.
        /// </summary>
        public TRedialItemEnum GetRedialItemEnum()
        {
            return new TRedialItemEnum();
        }

        /// <summary>
        /// Stores a redial entry for a user. The entry is passed by ref, but this method only reads
        /// it. An entry with an empty number is dropped: an error is traced and the method returns
        /// normally, so the caller gets no fault.
        /// </summary>
        public void AddRedialItem(int UserID, ref TRedialItemEnum.TRedialItemEntry RedialEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddRedialItem", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls); ClassTrace.TraceInfo("AddRedialItem", "({0},{1})", UserID, RedialEntry.m_Number);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // Both a null number and an empty number take this early return, before any action
                // is built.
                if (string.IsNullOrEmpty(RedialEntry.m_Number))
                {
                    ClassTrace.TraceError("AddRedialItem", $"({UserID}, ...) number is empty entry will not be written!");
                    return;
                }

                // When the entry flags its end time as null, m_DateTime is used for the entry
                // date, the start and the end. The stored start and end are then equal, and
                // m_StartTime and m_EndTime are ignored.
                if (RedialEntry.m_EndTime_Is_Null)
                {
                    CallEntryManager.AddAction(new RedialEntryAddAction(UserID, RedialEntry.m_Number, RedialEntry.m_NumberCanonical, RedialEntry.m_Name, RedialEntry.m_DateTime, RedialEntry.m_DateTime, RedialEntry.m_DateTime));
                }
                else
                {
                    // Otherwise the entry's own start and end times are passed, with m_DateTime
                    // kept as the entry date.
                    CallEntryManager.AddAction(new RedialEntryAddAction(UserID, RedialEntry.m_Number, RedialEntry.m_NumberCanonical, RedialEntry.m_Name, RedialEntry.m_DateTime, RedialEntry.m_StartTime, RedialEntry.m_EndTime));
                }
            }
            catch (Exception exc) { ClassTrace.TraceError("AddRedialItem", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }
        #endregion
        #region voicemail
        /// <summary>
        /// Returns the server's default voice-message settings. The settings object comes straight
        /// from PlatformDataAdatper.GetServerDefaultVoiceTranscriptionEnabled. Nothing is written.
        /// </summary>
        public VoiceMessageServerDefaultSettings GetVoiceMessageServerDefaultSettings()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetVoiceMessageServerDefaultSettings", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new PlatformDataAdatper().GetServerDefaultVoiceTranscriptionEnabled();
            }
            catch (Exception exc)
            { 
                ClassTrace.TraceError("GetVoiceMessageServerDefaultSettings", "Failed with {0}", exc.Message); 
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); 
            }
        }

        /// <summary>
        /// Stores a new voice message by passing the whole parameter object to
        /// VoiceMessageAddAction. Diagnostics, info trace and error trace all use the name
        /// "AddUserVoiceMessage", not the method name, so search the logs under that name.
        /// </summary>
        public bool AddVoiceMessage(NewVoiceMessageParameters newVoiceMessageParameters)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("AddUserVoiceMessage", string.Format("({0},{1},{2})", newVoiceMessageParameters.UserId, newVoiceMessageParameters.CallId, newVoiceMessageParameters.Seconds));
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceMessageAddAction(newVoiceMessageParameters));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("AddUserVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Stores a voice notice the same way as AddVoiceMessage, but with VoiceNoticeAddAction.
        /// </summary>
        public bool AddVoiceNotice(NewVoiceNoticeParameters newVoiceNoticeParameters)
        {
            try
            {
                // The diagnostics counter is recorded under "AddUserVoiceMessage", while the trace
                // lines below use "AddVoiceNotice". Voice notices and voice messages are therefore
                // counted under one name.
                SDiagnostics.OnCallReceived(ClassTrace, "AddUserVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("AddVoiceNotice", string.Format("({0},{1},{2})", newVoiceNoticeParameters.UserId, newVoiceNoticeParameters.CallId, newVoiceNoticeParameters.Seconds));
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceNoticeAddAction(newVoiceNoticeParameters));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("AddVoiceNotice", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Deletes a user's oldest voice message. It returns false when the user has none, and true
        /// once the delete action is handed over. Diagnostics and traces use the name
        /// "DeleteOldestVoiceMessage".
        /// </summary>
        public bool DeleteOldestUserVoiceMessage(int userId, string reason)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteOldestVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The oldest message is looked up synchronously through the adapter. Only its
                // CallId is used for the delete, and its StartTime is used for the trace.
                var oldestVoiceMessage = new VoiceMessageDataAdapter().GetOldestUserVoiceMessage(userId);
                if (oldestVoiceMessage == null)
                {
                    return false;
                }
                ClassTrace.TraceInfo("DeleteOldestVoiceMessage", string.Format("({0}) CallId: {1} from {2}", userId, oldestVoiceMessage.CallId, oldestVoiceMessage.StartTime));
                // The delete is attributed to the current IpPbx user name and carries the caller's
                // reason string unchanged.
                CallEntryManager.AddAction(new VoiceMessageDeleteAction(new List<int> { oldestVoiceMessage.CallId }, SWSSecurityManager.GetCurrentIpPbxUserName(), reason));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteOldestVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Group version of DeleteOldestUserVoiceMessage. It returns false when the group has no
        /// voice messages. It logs its argument with ClassTrace.Trace rather than TraceInfo, and it
        /// does not trace which message it picked.
        /// </summary>
        public bool DeleteOldestGroupVoiceMessage(int groupId,string reason)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteOldestGroupVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.Trace("DeleteOldestGroupVoiceMessage", string.Format("({0})", groupId));
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var oldestVoiceMessage = new VoiceMessageDataAdapter().GetOldestGroupVoiceMessage(groupId);
                if (oldestVoiceMessage == null)
                {
                    return false;
                }
                CallEntryManager.AddAction(new VoiceMessageDeleteAction(new List<int> { oldestVoiceMessage.CallId }, SWSSecurityManager.GetCurrentIpPbxUserName(), reason));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteOldestGroupVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Reads a user's voice messages directly through VoiceMessageDataAdapter. The read does
        /// not go through CallEntryManager, so the list comes from the adapter at the moment of the
        /// call.
        /// </summary>
        public List<VoiceMessage> GetUserVoiceMessages(int userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserVoiceMessages", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("GetUserVoiceMessages", $"({userId})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new VoiceMessageDataAdapter().GetUserVoiceMessages(userId);
            }
            catch (Exception exc) { ClassTrace.TraceError("GetUserVoiceMessages", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Reads a group's voice messages directly through the adapter, in the same way as
        /// GetUserVoiceMessages.
        /// </summary>
        public List<VoiceMessage> GetGroupVoiceMessages(int groupId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroupVoiceMessages", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("GetGroupVoiceMessages", $"({groupId})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new VoiceMessageDataAdapter().GetGroupVoiceMessages(groupId);
            }
            catch (Exception exc) { ClassTrace.TraceError("GetGroupVoiceMessages", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Deletes one voice message by call ID. The delete is attributed to the current user with
        /// the fixed reason "Script Interaction", and diagnostics and traces use the name
        /// "DeleteUserVoiceMessage".
        /// </summary>
        public void DeleteVoiceMessage(int callId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("DeleteUserVoiceMessage", $"({callId})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceMessageDeleteAction(new List<int> { callId }, SWSSecurityManager.GetCurrentIpPbxUserName(), "Script Interaction"));
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteUserVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Deletes all voice messages of a user. VoiceMessagesDeleteAction gets the user ID and a
        /// null group ID, so the action's scope is chosen by which of the two is set.
        /// </summary>
        public void DeleteUserVoiceMessages(int userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserVoiceMessages", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("DeleteUserVoiceMessages", $"({userId})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceMessagesDeleteAction(userId, null, SWSSecurityManager.GetCurrentIpPbxUserName(), "Script Interaction"));
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteUserVoiceMessages", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Deletes all voice messages of a group by passing a null user ID and the group ID. Its
        /// error trace uses the name "DeleteUserVoiceMessage", not the method name.
        /// </summary>
        public void DeleteGroupVoiceMessages(int groupId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "DeleteGroupVoiceMessages", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("DeleteGroupVoiceMessages", $"({groupId})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceMessagesDeleteAction(null, groupId, SWSSecurityManager.GetCurrentIpPbxUserName(), "Script Interaction"));
            }
            catch (Exception exc) { ClassTrace.TraceError("DeleteUserVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Marks one voice message as viewed or not viewed. A nonzero viewedByUserId is resolved to
        /// a user name through UserDataAdapter. A value of 0 uses viewedByFallback as the name
        /// unchanged. For example, (42, true, 0, "Portal") records "Portal" as the viewer.
        /// </summary>
        public bool SetVoiceMessageViewedAt(int callId, bool viewed, int viewedByUserId, string viewedByFallback)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMessageViewedAt", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("SetVoiceMessageViewedAt", $"({callId})");
                var userDataAdapter = new UserDataAdapter();
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The name lookup runs only when viewedByUserId is nonzero. A failed lookup throws
                // before AddAction is called, so nothing is handed over.
                CallEntryManager.AddAction(new VoiceMessageSetViewedAction(callId, viewed, viewedByUserId != 0 ? userDataAdapter.GetUserName(viewedByUserId) : viewedByFallback, "Script Interaction"));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("SetVoiceMessageViewedAt", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Marks all voice messages of a user or a group as viewed or not viewed. Both IDs are
        /// nullable and are passed on unchanged, so the action decides which scope applies. The
        /// viewer name is chosen as in SetVoiceMessageViewedAt.
        /// </summary>
        public bool SetVoiceMessageAllViewedAt(int? userId, int? groupId, bool viewed, int viewedByUserId, string viewedByFallback)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMessageAllViewedAt", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("SetVoiceMessageAllViewedAt", $"( UserId: {userId}, GroupId: {groupId}, Value: {viewed}, viewedByUserId: {viewedByUserId})");
                var userDataAdapter = new UserDataAdapter();
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Unlike the single-message action, this constructor takes the viewed flag last,
                // after the reason.
                CallEntryManager.AddAction(new VoiceMessagesSetAllViewedAction(userId, groupId, viewedByUserId != 0 ? userDataAdapter.GetUserName(viewedByUserId) : viewedByFallback, "Script Interaction", viewed));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("SetVoiceMessageAllViewedAt", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Forwards a voice message to a user or a group. The caller supplies the new call ID, the
        /// new file ID and the calling name. This method only passes them to
        /// VoiceMessageForwardAction.
        /// </summary>
        public bool ForwardVoiceMessage(int callId, int forwardToUserId, int forwardToGroupId, int newCallId, Guid newFileId, string newCallingName)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "ForwardVoiceMessage", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                ClassTrace.TraceInfo("ForwardVoiceMessage", $"(callId: {callId},forwardToUserId: {forwardToUserId}, forwardToGroupId: {forwardToGroupId}, newCallId: {newCallId} newFileId: {newFileId}, newCallingName: {newCallingName})");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                CallEntryManager.AddAction(new VoiceMessageForwardAction(callId, forwardToUserId, forwardToGroupId, newCallId, newFileId, newCallingName));
                return true;
            }
            catch (Exception exc) { ClassTrace.TraceError("ForwardVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }

        /// <summary>
        /// Returns the file ID of a voice message through VoiceMessageDataAdapter. Failures are
        /// traced under the name "AddUserVoiceMessage", not under this method's name.
        /// </summary>
        public System.Guid GetVoiceMessageFileId(int callId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetVoiceMessageFileId", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new VoiceMessageDataAdapter().GetVoiceMessageFileId(callId);
            }
            catch (Exception exc) { ClassTrace.TraceError("AddUserVoiceMessage", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }
        #endregion
        #region Location
        /// <summary>
        /// Returns a fresh, default TLocationEnum with no role check, diagnostics call or fault
        /// handling, like GetRedialItemEnum.
        /// </summary>
        public TLocationEnum GetLocationEnum()
        {
            return new TLocationEnum();
        }

        /// <summary>
        /// Returns location entries by ID. An ID of 0 means the configured default location. A
        /// location ID that is still not positive after that lookup returns every location.
        /// </summary>
        public TLocationEnum.TLocationEntry[] GetLocationByID(int LocationID)
        {
            // The function name is set on ClassTrace and "invoked" is traced before the try block,
            // so an exception from these two lines is not turned into a fault.
            ClassTrace.Function = "GetLocationByID";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetLocationByID", SPerformanceCounterManager.CounterName.TotalDatabasemethodCalls);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                InvokeTestAction();
                // An ID of 0 is replaced by the DefaultLocation item read from the global
                // configuration. The cast requires that the stored value be an int, and any other
                // type throws and becomes a fault.
                if (LocationID == 0)
                {
                    //read config for default
                    LocationID = (int)new DMGlobalConfig().ReadGlobalConfigItem("CDS", "GlobalConfig", "DefaultLocation", 1, false);
                }
                DMLocation oDM = new DMLocation();
                DataSetLocations ds = new DataSetLocations();
                // A positive ID fills the data set with that one location.
                if (LocationID > 0)
                {
                    oDM.fillDataSetByID(ref ds, LocationID, DMLocation.embeddedSubTables);
                }
                else
                {
                    // A negative ID, or a configured default that is not positive, loads all
                    // locations with an empty OrderBy list, so no sort order is requested.
                    oDM.fillDataSet(ref ds, new SWConfigDataLib.Factories.OrderBy[] { }, DMLocation.embeddedSubTables);
                }

                // The filled data set is wrapped in a TLocationEnum, and only its entry array is
                // returned.
                return new TLocationEnum(ds).LocationsEntries;
            }
            catch (Exception exc) { ClassTrace.TraceError("GetLocationByID", "Failed with {0}", exc.Message); throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SWConfigDataSharedLib.Exceptions.SSoapException.CreateTException(exc)); }
        }
        #endregion
    }
}
