/*
 * Deletes every callback request that involves either of two users, in two passes. The first pass
 * loads the requests by either user and collects their distinct call ids. The second pass reloads
 * every request row for those call ids, so rows of the same call that name other users are deleted
 * as well. Deleted ids are grouped by CalledUserID and by UserID and saved in one update. Then
 * change events, phone call reloads and journal updates are sent per user.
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
    internal class CallEntryDeleteCallBackByPeersAction : CallEntryAction
    {
        protected int userID1;
        protected int userID2;

        /// <summary>
        /// No acting user is recorded; the two peer ids alone decide which rows are loaded.
        /// </summary>
        public CallEntryDeleteCallBackByPeersAction(int userID1, int userID2)
            : base(0)
        {
            this.userID1 = userID1;
            this.userID2 = userID2;
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackByPeersAction({0},{1})", userID1, userID2);

            var ds = new DataSetPhoneCalls();

            dm.fillDataSetCallbackRequestsByAnyUserID(ds, userID1, userID2);

            // Returning here sends no notification at all, not even to the two peers.
            if (ds.UserPhoneCallbackRequests.Count == 0)
            {
                CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackAction() done, nothing to delete");
                return;
            }

            List<int> callIds = new List<int>();

            foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
            {
                // Collects each call id once, so every call is reloaded only once below.
                if (!callIds.Contains(row.IpPbxPhoneCallID))
                {
                    callIds.Add(row.IpPbxPhoneCallID);
                }

            }
            // Empties the dataset so that only the rows of the reload pass below are processed and
            // deleted.
            ds.Clear();

            foreach (int callId in callIds)
            {
                dm.fillDataSetCallbackRequestsIpPbxCallID(ds, callId, false);
            }

            var aNoficationUser1 = new List<int>();
            var aNoficationUser2 = new List<int>();

            var aNofication = new Dictionary<int, List<int>>();
            // Both peers are pre-seeded, so each gets a reload call and a journal update even when
            // their own list stays empty.
            aNofication[userID1] = aNoficationUser1;
            aNofication[userID2] = aNoficationUser2;

            var aServiceNofication = new Dictionary<int, List<int>>();
            aServiceNofication[userID1] = new List<int>();
            aServiceNofication[userID2] = new List<int>();

            // SortedSet keeps each user once and enumerates in ascending order, so change events
            // go out lowest id first.
            var aUserIds = new SortedSet<int>();

            // Example: peers 5 and 9, where call 100 has rows (UserID 5, CalledUserID 9) and
            // (UserID 5, CalledUserID 14). Both rows are deleted, user 14 gains an aNofication
            // entry, and aUserIds becomes {5, 9, 14}.
            foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
            {
                if (!aUserIds.Contains(row.CalledUserID))
                {
                    aUserIds.Add(row.CalledUserID);
                }
                if (!aUserIds.Contains(row.UserID))
                {
                    aUserIds.Add(row.UserID);
                }
                // A row from the wider call id fill may name a third user, who gets an entry on
                // demand alongside the two peers.
                if (!aNofication.ContainsKey(row.CalledUserID))
                {
                    aNofication[row.CalledUserID] = new List<int>();
                }
                aNofication[row.CalledUserID].Add(row.IpPbxPhoneCallID);
                if (!aServiceNofication.ContainsKey(row.UserID))
                {
                    aServiceNofication[row.UserID] = new List<int>();
                }
                aServiceNofication[row.UserID].Add(row.IpPbxPhoneCallID);
                row.Delete();

            }
            // One write commits every row marked deleted in the loop.
            dm.updateDataSet(ds);

            foreach (var item in aUserIds)
            {
                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, item, true);
            }

            foreach (var v in aNofication)
            {
                LoadAndNotifyUserPhoneCalls(v.Value, v.Key);
            }

            foreach (var v in aServiceNofication)
            {
                var aChange = new CallJournalUpdate();
                aChange.UserId = v.Key;
                aChange.RemovedCallbackRequests = v.Value;
                UserNotifyQueue.NotifyCallJournal(aChange);
            }

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackAction() done");
        }

        public override string ToString()
        {
            return String.Format("CallEntryDeleteCallBackByPeersAction: {0},{1}",
                userID1, userID2);
        }
    }
}
