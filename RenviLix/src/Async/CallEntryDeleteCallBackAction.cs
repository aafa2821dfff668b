/*
 * Deletes the callback requests for a set of PBX call ids and notifies every user on either side
 * of them. The rows for all ids are loaded into one dataset and filtered by the acting user, where
 * 0 means no filter. The matching rows are marked deleted and saved in a single update. While
 * looping, the removed ids are grouped by CalledUserID for phone call reloads and by UserID for
 * journal updates. Then change events go to each distinct user, followed by the grouped
 * notifications and a final journal update built from the requested ids.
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
    internal class CallEntryDeleteCallBackAction : CallEntryAction
    {
        protected List<int> _ipPbxPhoneCallIds;

        /// <summary>
        /// User id 0 makes the filter below accept every loaded row, so all callback requests for
        /// these ids are deleted.
        /// </summary>
        public CallEntryDeleteCallBackAction(List<int> ipPbxPhoneCallIds)
            : base(0)
        {
            _ipPbxPhoneCallIds = ipPbxPhoneCallIds;
        }

        public CallEntryDeleteCallBackAction(int UserID, List<int> ipPbxPhoneCallIds)
            : base(UserID)
        {
            _ipPbxPhoneCallIds = ipPbxPhoneCallIds;
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackAction({0})", string.Join(", ", _ipPbxPhoneCallIds));

            var ds = new DataSetPhoneCalls();

            _ipPbxPhoneCallIds.ForEach(callId =>
            {
                // Every fill targets the same dataset, so the loop below processes the rows of all
                // requested ids together.
                dm.fillDataSetCallbackRequestsIpPbxCallID(ds, callId, false);
            });

            var aNofication = new Dictionary<int, List<int>>();
            var aServiceNofications = new Dictionary<int, List<int>>();
            var aUserIds = new List<int>();

            foreach (DataSetPhoneCalls.UserPhoneCallbackRequestsRow row in ds.UserPhoneCallbackRequests.Rows)
            {
                // A row is taken when no user is set, or when the acting user matches the row's
                // UserID or CalledUserID. Example: with m_UserID 12, a row with UserID 12 and
                // CalledUserID 30 is deleted, filed under 30 in aNofication and under 12 in
                // aServiceNofications, and both 12 and 30 get a change event.
                if (m_UserID == 0 || m_UserID == row.UserID || m_UserID == row.CalledUserID)
                {
                    List<int> aChangedRequests;

                    if (!aNofication.TryGetValue(row.CalledUserID, out aChangedRequests))
                    {
                        aChangedRequests = new List<int>();
                        aNofication[row.CalledUserID] = aChangedRequests;
                    }
                    aChangedRequests.Add(row.IpPbxPhoneCallID);

                    if (!aServiceNofications.TryGetValue(row.UserID, out aChangedRequests))
                    {
                        aChangedRequests = new List<int>();
                        aServiceNofications[row.UserID] = aChangedRequests;
                    }
                    aChangedRequests.Add(row.IpPbxPhoneCallID);

                    // The Contains checks keep each user once, so each user gets one change event
                    // however many rows name them.
                    if (!aUserIds.Contains(row.CalledUserID))
                    {
                        aUserIds.Add(row.CalledUserID);
                    }
                    if (!aUserIds.Contains(row.UserID))
                    {
                        aUserIds.Add(row.UserID);
                    }
                    // Delete only marks the row; the single updateDataSet after the loop writes
                    // every deletion at once.
                    row.Delete();
                }
            }
            dm.updateDataSet(ds);

            foreach (var v in aUserIds)
            {
                ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCallbackRequests, v, true);
            }

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteCallBackAction() done");

            // Each called user gets only the ids removed on their side, handed to the base class
            // reload helper.
            foreach (var v in aNofication)
            {
                LoadAndNotifyUserPhoneCalls(v.Value, v.Key);
            }

            foreach (var v in aServiceNofications)
            {
                var aChange = new CallJournalUpdate { RemovedCallbackRequests = v.Value };
                aChange.UserId = v.Key;
                UserNotifyQueue.NotifyCallJournal(aChange);
            }

            // Built from the requested id list, which can include ids that the user filter skipped
            // or that had no row.
            UserNotifyQueue.NotifyCallJournal(
                CallJournalUpdate.CreateDeleteCallbackRequestJournalUpdate(_ipPbxPhoneCallIds, m_UserID));
        }


        public override string ToString()
        {
            return String.Format("CallEntryDeleteCallBackAction: {0},{1}",
                m_UserID, string.Join(", ", _ipPbxPhoneCallIds));
        }
    }
}
