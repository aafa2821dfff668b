/*
 * Serves the phone client's call lists for one user at a time. Each public operation traces the
 * call and resolves and authorizes the target user through CheckUserAccess, with write false for
 * reads and true for changes. A read fills a data set through a DM data manager or asks a data
 * adapter, then wraps the result. A change builds an action and hands it to CallEntryManager.
 * Single-item and parameterless overloads build a one-element list or pass user id 0, then call
 * the list or Ex methods, so the checks stay in one place. Voice messages are authorized by their
 * owner, which may be a user or a group. Every exception reaches the client through Fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Async;
using RenviLix.ChangeManagement;
using RenviLix.Security;
using RenviLix.Transport.PhoneClient;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The user's call lists: redial list, call journal, callback requests, voice messages and
    /// callback-on-busy requests. Changes go through the call entry queue, as the PBX's own do.
    /// The overloads without a user id act on the caller.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        /// <summary>Who marks or deletes voice messages, for the message's history.</summary>
        private const string VoiceMessageChangeReason = "Client user interaction";

        #region Redial list

        public TRedialItemEnum GetRedialItems()
        {
            // User id 0 makes CheckUserAccess use the caller, so this overload needs only the
            // caller's client role.
            return GetRedialItemsEx(0);
        }

        public TRedialItemEnum GetRedialItemsEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRedialItemsEx");
            try
            {
                // The reassignment matters: 0 becomes the caller's real id before it reaches the
                // data manager. A denied or unknown caller throws here, and nothing is read.
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetUser();
                // The data set goes by ref, so the data manager may fill it or replace it. The
                // enum is built from whatever ds holds after the call.
                new DMUser().fillDataSetWithRedialItems(ref ds, UserID);
                return new TRedialItemEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetRedialItemsEx", e);
            }
        }

        public void DeleteRedialItems()
        {
            DeleteRedialItemsEx(0);
        }

        public void DeleteRedialItemsEx(int iUserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteRedialItemsEx");
            try
            {
                // The write check runs before the action is built, so a denied caller never
                // reaches CallEntryManager. This clears the whole redial list, unlike
                // DeleteRedialItemList, which names ids.
                CallEntryManager.AddAction(new RedialEntryDeleteListAction(CheckUserAccess(iUserID, true)));
            }
            catch (Exception e)
            {
                throw Fault("DeleteRedialItemsEx", e);
            }
        }

        public void DeleteRedialItem(int RedialItemID)
        {
            // The single id is wrapped in a one-element list with user 0, so the checks of
            // DeleteRedialItemList apply unchanged.
            DeleteRedialItemList(0, new List<int> { RedialItemID });
        }

        public void DeleteRedialItemEx(int UserID, int RedialItemID)
        {
            DeleteRedialItemList(UserID, new List<int> { RedialItemID });
        }

        /// <summary>Only items of the user are deleted; ids of other users' items are ignored.</summary>
        public void DeleteRedialItemList(int UserID, List<int> RedialItemIds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteRedialItemList");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // A null or empty list adds no action, but the access check above has already run
                // and can still throw. ToList hands the action a new list, so later changes to the
                // caller's list do not reach it.
                if (RedialItemIds != null && RedialItemIds.Count > 0)
                    CallEntryManager.AddAction(new RedialEntryDeleteAction(UserID, RedialItemIds.ToList()));
            }
            catch (Exception e)
            {
                throw Fault("DeleteRedialItemList", e);
            }
        }

        #endregion

        #region Call journal

        public TUserPhoneCallListEnum GetUserPhoneCallList()
        {
            // Both caller overloads end in GetUserPhoneCallListEx2 with user 0, that is, the
            // caller.
            return GetUserPhoneCallListEx2(0, false);
        }

        public TUserPhoneCallListEnum GetUserPhoneCallListEx(bool OnlyNew)
        {
            return GetUserPhoneCallListEx2(0, OnlyNew);
        }

        /// <summary>The user's calls, newest first; OnlyNew gives those not yet viewed.</summary>
        public TUserPhoneCallListEnum GetUserPhoneCallListEx2(int UserID, bool OnlyNew)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserPhoneCallListEx2");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetPhoneCalls();
                // OnlyNew goes to the data manager unchanged; the filtering for calls not yet
                // viewed happens there.
                new DMPhoneCalls().fillDataSetUserPhoneCallList(ds, UserID, OnlyNew);
                return new TUserPhoneCallListEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetUserPhoneCallListEx2", e);
            }
        }

        public bool HasUserNewPhoneCalls()
        {
            return HasUserNewPhoneCallsEx(0);
        }

        public bool HasUserNewPhoneCallsEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "HasUserNewPhoneCallsEx");
            try
            {
                // Only the count matters: any count above 0 gives true, and 0 gives false. A read
                // check is enough here, unlike the marking methods, which need write access.
                return new DMPhoneCalls().GetNewPhoneCallsCount(CheckUserAccess(UserID, false)) > 0;
            }
            catch (Exception e)
            {
                throw Fault("HasUserNewPhoneCallsEx", e);
            }
        }

        public void DeleteUserPhoneCall(int PhoneCallID)
        {
            DeleteUserPhoneCallList(0, new List<int> { PhoneCallID });
        }

        public void DeleteUserPhoneCallEx(int UserID, int PhoneCallID)
        {
            DeleteUserPhoneCallList(UserID, new List<int> { PhoneCallID });
        }

        public void DeleteUserPhoneCallList(int userId, List<int> phoneCallIds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallList");
            try
            {
                userId = CheckUserAccess(userId, true);
                // Same guard as in DeleteRedialItemList: null or empty ids add no action, and the
                // ids are copied with ToList.
                if (phoneCallIds != null && phoneCallIds.Count > 0)
                    CallEntryManager.AddAction(new CallEntryDeleteAction(userId, phoneCallIds.ToList()));
            }
            catch (Exception e)
            {
                throw Fault("DeleteUserPhoneCallList", e);
            }
        }

        public void DeleteUserPhoneCalls()
        {
            DeleteUserPhoneCallsEx(0);
        }

        public void DeleteUserPhoneCallsEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallsEx");
            try
            {
                // Deletes the user's whole call journal in one action, with no id list and so no
                // empty-list guard.
                CallEntryManager.AddAction(new CallEntryDeleteListAction(CheckUserAccess(UserID, true)));
            }
            catch (Exception e)
            {
                throw Fault("DeleteUserPhoneCallsEx", e);
            }
        }

        public void SetUserPhoneCallsViewed(bool value)
        {
            SetUserPhoneCallsViewedEx(0, value);
        }

        /// <summary>Marks all calls of the user up to now.</summary>
        public void SetUserPhoneCallsViewedEx(int UserID, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallsViewedEx");
            try
            {
                // The cutoff time is taken in UTC when the request is handled and goes to the
                // action together with value. A call logged after this moment is later than the
                // cutoff that was passed.
                CallEntryManager.AddAction(new CallEntryListSetViewdAction(CheckUserAccess(UserID, true), DateTime.UtcNow, value));
            }
            catch (Exception e)
            {
                throw Fault("SetUserPhoneCallsViewedEx", e);
            }
        }

        public void SetUserPhoneCallsViewedEx2(int UserID, int[] iCallIDs, bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallsViewedEx2");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // Unlike the list-based deletes, the array goes to the action as it is, not
                // copied.
                if (iCallIDs != null && iCallIDs.Length > 0)
                    CallEntryManager.AddAction(new CallEntryListSetViewdbyCallIDListAction(UserID, iCallIDs, value));
            }
            catch (Exception e)
            {
                throw Fault("SetUserPhoneCallsViewedEx2", e);
            }
        }

        public void GetCallListStatistics(int iUserID, out int iNewSimpleCalls, out int iTotalSimpleCalls, out int iNewCallbackRequests, out int iTotalCallbackRequests, out int iVoiceMails, out int iRedialEntries)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCallListStatistics");
            try
            {
                // All six counts come from one GetCallJournalListLengths call on the resolved
                // user. If it throws, the caller gets a fault and no counts.
                new DMPhoneCalls().GetCallJournalListLengths(CheckUserAccess(iUserID, false), out iNewSimpleCalls, out iTotalSimpleCalls,
                    out iNewCallbackRequests, out iTotalCallbackRequests, out iVoiceMails, out iRedialEntries);
            }
            catch (Exception e)
            {
                throw Fault("GetCallListStatistics", e);
            }
        }

        /// <summary>The whole journal of the user: voice messages (also of its groups), calls, callback requests and redial items.</summary>
        public CallJournal GetCallJournal(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCallJournal");
            try
            {
                // Needs only read access, although the result also holds the voice messages of the
                // user's groups.
                return new VoiceMessageDataAdapter().GetCallJournal(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetCallJournal", e);
            }
        }

        #endregion

        #region Callback requests

        public TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequests()
        {
            return GetUserPhoneCallbackRequestsEx(0);
        }

        /// <summary>The callback requests the user placed or received.</summary>
        public TUserPhoneCallbackRequestEnum GetUserPhoneCallbackRequestsEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserPhoneCallbackRequestsEx");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                var ds = new DataSetPhoneCalls();
                // The data manager selects the requests by the resolved user id; a caller with no
                // IpPbx user has already failed in CheckUserAccess.
                new DMPhoneCalls().fillDataSetCallbackRequestsByUserID(ds, UserID);
                return new TUserPhoneCallbackRequestEnum(ds);
            }
            catch (Exception e)
            {
                throw Fault("GetUserPhoneCallbackRequestsEx", e);
            }
        }

        public void DeleteUserPhoneCallbackRequest(int IpPbxPhoneCallID)
        {
            DeleteUserPhoneCallbackRequestList(0, new List<int> { IpPbxPhoneCallID });
        }

        public void DeleteUserPhoneCallbackRequestEx(int UserID, int IpPbxPhoneCallID)
        {
            DeleteUserPhoneCallbackRequestList(UserID, new List<int> { IpPbxPhoneCallID });
        }

        /// <summary>Deletes the requests of the calls in which the user is the requester or the called user.</summary>
        public void DeleteUserPhoneCallbackRequestList(int UserID, List<int> ipPbxPhoneCallIds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequestList");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // Null or empty ids add no action after the write check; otherwise a copy of the
                // ids goes to CallEntryDeleteCallBackAction.
                if (ipPbxPhoneCallIds != null && ipPbxPhoneCallIds.Count > 0)
                    CallEntryManager.AddAction(new CallEntryDeleteCallBackAction(UserID, ipPbxPhoneCallIds.ToList()));
            }
            catch (Exception e)
            {
                throw Fault("DeleteUserPhoneCallbackRequestList", e);
            }
        }

        public void DeleteUserPhoneCallbackRequests()
        {
            DeleteUserPhoneCallbackRequestsEx(0);
        }

        public void DeleteUserPhoneCallbackRequestsEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserPhoneCallbackRequestsEx");
            try
            {
                // Removes all of the user's callback requests in one action, without an id list.
                CallEntryManager.AddAction(new CallEntryDeleteCallBackRequestListAction(CheckUserAccess(UserID, true)));
            }
            catch (Exception e)
            {
                throw Fault("DeleteUserPhoneCallbackRequestsEx", e);
            }
        }

        public void SetUserPhoneCallbackRequestState(int PhoneCallID, short CallBackState)
        {
            SetUserPhoneCallbackRequestStateEx(0, PhoneCallID, CallBackState);
        }

        /// <summary>The state changes only where the user is the requester or the called user of the request.</summary>
        public void SetUserPhoneCallbackRequestStateEx(int UserID, int PhoneCallID, short CallBackState)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetUserPhoneCallbackRequestStateEx");
            try
            {
                UserID = CheckUserAccess(UserID, true);
                // Unlike the list methods, there is no id guard: the single PhoneCallID always
                // goes on after the write check. CallBackState is cast to SPCBState.
                CallEntryManager.AddAction(new SetUserPhoneCallbackRequestState(UserID, PhoneCallID, (SPCBState)CallBackState));
            }
            catch (Exception e)
            {
                throw Fault("SetUserPhoneCallbackRequestStateEx", e);
            }
        }

        public ICollection<CallbackOnBusyRequest> GetCallbackOnBusyRequests(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCallbackOnBusyRequests");
            try
            {
                // A read check only. The adapter receives the resolved id, never 0.
                return new UserProfileDataAdapter().GetCallbackOnBusyRequests(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetCallbackOnBusyRequests", e);
            }
        }

        public ICollection<CallbackOnBusyRequest> PutCallbackOnBusyRequests(int userId, Guid? originatingSubscription, ICollection<CallbackOnBusyRequest> incomingBusyRequests)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutCallbackOnBusyRequests");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A null incoming collection is replaced by an empty list, so the adapter always
                // gets a collection. The list the adapter returns is both sent to subscribers and
                // returned to the caller.
                List<CallbackOnBusyRequest> result = new UserProfileDataAdapter().PutCallbackOnBusyRequests(userId, incomingBusyRequests ?? new List<CallbackOnBusyRequest>());
                // The notification is sent only after the adapter call succeeds. If the
                // notification throws, the caller gets a fault even though the adapter call has
                // already completed. originatingSubscription goes into the update as given and may
                // be null. The list name is the text of the default member of
                // CallbackOnBusyListName.
                UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                {
                    ListName = UserProfileDataAdapter.CallbackOnBusyListName.@default.ToString(),
                    CallbackOnBusyRequests = result,
                    UserId = userId,
                    OriginatingSubscription = originatingSubscription,
                    ContainedClientDataUpdateTypes = UserClientDataUpdateType.CallbackOnBusyRequests
                });
                return result;
            }
            catch (Exception e)
            {
                throw Fault("PutCallbackOnBusyRequests", e);
            }
        }

        #endregion

        #region Voice messages

        /// <summary>The caller may change a message of its own or of a group it belongs to; servers and administrators any.</summary>
        private static void CheckVoiceMessageAccess(int callId)
        {
            // An unknown call id throws NOT_FOUND before any role check, so the fault names the
            // missing id.
            VoiceMessageOwner owner = new VoiceMessageDataAdapter().GetVoiceMessageOwner(callId)
                ?? throw new UserDbException(UserDbException.Err.NOT_FOUND, $"No voice message with callId: {callId} found");
            // CheckUserAccess is used only for its role check; the id it returns is dropped. When
            // the owner has both a user and a group, both checks run, and the caller must pass
            // both.
            if (owner.UserId.HasValue) CheckUserAccess(owner.UserId.Value, true);
            if (owner.GroupId.HasValue) CheckGroupAccess(owner.GroupId.Value);
        }

        private static void CheckGroupAccess(int groupId)
        {
            // A group member needs only the client roles. Anyone else needs the writing server
            // roles, the same split CheckUserAccess makes for another user's data.
            if (SWSSecurityManager.GetCurrentPrincipal().IsGroupMember(groupId))
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            else
                SWSSecurityManager.AssertCallingPrincipalRole(writeAccessRolesServer);
        }

        /// <summary>The voice messages of the user and of the groups it belongs to.</summary>
        public List<VoiceMessage> GetVoiceMessages(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetVoiceMessages");
            try
            {
                // The id is resolved with a read check. The adapter receives it and returns
                // messages of the user and its groups.
                return new VoiceMessageDataAdapter().GetVoiceMessages(CheckUserAccess(userId, false));
            }
            catch (Exception e)
            {
                throw Fault("GetVoiceMessages", e);
            }
        }

        public void DeleteVoiceMessages(List<int> callIds)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteVoiceMessages");
            try
            {
                // An empty or null list returns before any check, so it never fails on access.
                if (callIds == null || callIds.Count == 0) return;
                // Every id is checked before the action is added, so one unknown or forbidden
                // message fails the whole request and no deletion is queued.
                callIds.ForEach(CheckVoiceMessageAccess);
                // The ids are copied. The current IpPbx user name and the fixed reason go with the
                // action.
                CallEntryManager.AddAction(new VoiceMessageDeleteAction(callIds.ToList(), SWSSecurityManager.GetCurrentIpPbxUserName(), VoiceMessageChangeReason));
            }
            catch (Exception e)
            {
                throw Fault("DeleteVoiceMessages", e);
            }
        }

        public void DeleteUserVoiceMessages(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteUserVoiceMessages");
            try
            {
                userId = CheckUserAccess(userId, true);
                // A user id with a null group id selects the user's messages;
                // DeleteGroupVoiceMessages uses the opposite pairing.
                CallEntryManager.AddAction(new VoiceMessagesDeleteAction(userId, null, SWSSecurityManager.GetCurrentIpPbxUserName(), VoiceMessageChangeReason));
            }
            catch (Exception e)
            {
                throw Fault("DeleteUserVoiceMessages", e);
            }
        }

        public void DeleteGroupVoiceMessages(int groupId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "DeleteGroupVoiceMessages");
            try
            {
                // No user check: group access alone decides, so a caller outside the group needs
                // the writing server roles.
                CheckGroupAccess(groupId);
                CallEntryManager.AddAction(new VoiceMessagesDeleteAction(null, groupId, SWSSecurityManager.GetCurrentIpPbxUserName(), VoiceMessageChangeReason));
            }
            catch (Exception e)
            {
                throw Fault("DeleteGroupVoiceMessages", e);
            }
        }

        public bool SetVoiceMessageViewedAt(int callId, bool viewed)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMessageViewedAt");
            try
            {
                CheckVoiceMessageAccess(callId);
                CallEntryManager.AddAction(new VoiceMessageSetViewedAction(callId, viewed, SWSSecurityManager.GetCurrentIpPbxUserName(), VoiceMessageChangeReason));
                // Returns true once the action is added; a failure never returns false and reaches
                // the client as a fault.
                return true;
            }
            catch (Exception e)
            {
                throw Fault("SetVoiceMessageViewedAt", e);
            }
        }

        /// <summary>Marks all messages of the group when one is given, else of the user.</summary>
        public bool SetVoiceMessageAllViewedAt(int? userId, int? groupId, bool viewed)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetVoiceMessageAllViewedAt");
            try
            {
                // A group id takes precedence. When both ids are given, only the group is checked,
                // and userId is passed on as given, without being resolved.
                if (groupId.HasValue) CheckGroupAccess(groupId.Value);
                else if (userId.HasValue) userId = CheckUserAccess(userId.Value, true);
                else throw new SArgumentException("Neither user nor group given");
                // Missing ids become 0 for the action. For example, groupId 7 with no user gives
                // (0, 7), and user 0 with no group gives (caller id, 0), because CheckUserAccess
                // has turned 0 into the caller.
                CallEntryManager.AddAction(new VoiceMessagesSetAllViewedAction(userId ?? 0, groupId ?? 0, SWSSecurityManager.GetCurrentIpPbxUserName(), VoiceMessageChangeReason, viewed));
                return true;
            }
            catch (Exception e)
            {
                throw Fault("SetVoiceMessageAllViewedAt", e);
            }
        }

        #endregion
    }
}
