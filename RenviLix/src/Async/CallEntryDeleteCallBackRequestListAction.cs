/*
 * Deletes every callback request loaded for one user and notifies those affected. The loop marks
 * each row deleted, lists its id in a journal update for the acting user and groups it under its
 * CalledUserID. All deletions are saved in one update. The journal update goes out only when
 * something was removed; after it come the reloads for called users and a change event for each
 * distinct user on either side.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenviLix.Async
{
    internal class CallEntryDeleteCallBackRequestListAction : CallEntryAction
    {
        public CallEntryDeleteCallBackRequestListAction(int UserID) : base(UserID)
        {
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackRequestListAction({0})", m_UserID);

            var ds = new DataSetPhoneCalls();

            // Which rows come back is decided by this fill, and every returned row is deleted
            // without further filtering.
            dm.fillDataSetCallbackRequestsByUserID(ds, m_UserID);

            var aUserIds = new List<int>();
            var aNofication = new Dictionary<int, List<int>>();
            // Prepared before the loop so that each deleted id can be appended to it as the rows
            // are visited.
            var aCallJournalUpdate = new CallJournalUpdate { UserId = m_UserID, RemovedCallbackRequests = new List<int>() };

            foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
            {
                if (!aUserIds.Contains(row.CalledUserID))
                {
                    aUserIds.Add(row.CalledUserID);
                }

                List<int> aChangedRequests;
                // Groups the ids by called user, so each called user gets one reload with all of
                // their removed ids.
                if (!aNofication.TryGetValue(row.CalledUserID, out aChangedRequests))
                {
                    aChangedRequests = new List<int>();
                    aNofication[row.CalledUserID] = aChangedRequests;
                }
                aChangedRequests.Add(row.IpPbxPhoneCallID);

                if (!aUserIds.Contains(row.UserID))
                {
                    aUserIds.Add(row.UserID);
                }

                aCallJournalUpdate.RemovedCallbackRequests.Add(row.IpPbxPhoneCallID);
                row.Delete();
            }
            // One write commits all rows marked deleted above.
            dm.updateDataSet(ds);

            // With no rows, this update is skipped, and the collections below are empty too, so
            // nothing is sent.
            if (aCallJournalUpdate.RemovedCallbackRequests.Count > 0)
            {
                UserNotifyQueue.NotifyCallJournal(aCallJournalUpdate);
            }

            foreach (var v in aNofication)
            {
                LoadAndNotifyUserPhoneCalls(v.Value, v.Key);
            }

            foreach (var v in aUserIds)
            {
                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, v, true);
            }

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackRequestListAction() done");
        }
        public override string ToString()
        {
            return String.Format("CallEntryDeleteCallBackRequestListAction: {0}", m_UserID);
        }
    }
}
