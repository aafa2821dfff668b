/*
 * Deletes one user's call journal entries by PBX call id, then corrects that user's incoming
 * message counts and broadcasts the change. Each id is loaded, checked for its viewed flag, marked
 * deleted and written back on its own, so one id's deletion is saved before the next is loaded.
 * The loop fills two lists, and the count adjustment and the journal update both depend on them,
 * so every notification has to come after the loop.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.Server.Messages;
using RenviLix.WebSockets;
using System;
using RenviLix.Server.Monitoring;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using RenviLix.ChangeManagement.Utilities;
using IpPbx.Cloud.RegistrationApi.Model;
using SWConfigDataSharedLib.Extensions;

namespace RenviLix.Async
{
    internal class CallEntryDeleteAction : CallEntryAction
    {
        /// <summary>
        /// Stored as passed, so this list is the caller's own instance rather than a copy.
        /// </summary>
        private readonly List<int> _ipPbxPhoneCallIds;

        public CallEntryDeleteAction(int userId, List<int> ipPbxPhoneCallIds)
            : base(userId)
        {
            _ipPbxPhoneCallIds = ipPbxPhoneCallIds;
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteAction({0},{1})", m_UserID, string.Join(", ", _ipPbxPhoneCallIds));

            var ds = new DataSetPhoneCalls();
            var deletedIds = new List<int>();
            // Holds the deleted ids whose row was still unviewed; this list drives the NewIncoming
            // decrement, while deletedIds drives TotalIncoming.
            var notViewIds = new List<int>();


            _ipPbxPhoneCallIds.ForEach(ipPbxPhoneCallId =>
            {
                dm.fillDataSetPhoneCallsByIpPbxCallID(ds, ipPbxPhoneCallId, m_UserID);

                // An id with no row for this user is skipped and counts toward neither list, so
                // deleting the same id twice does not lower the counts twice.
                if (ds.UserPhoneCalls.Rows.Count == 0)
                {
                    CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteAction: Item not found, probably already deleted");
                    // The return leaves only this lambda, and ForEach goes on with the next id.
                    return;
                }

                var row = (DataSetPhoneCalls.UserPhoneCallsRow)ds.UserPhoneCalls.Rows[0];

                if(!row.Viewed)
                {
                    notViewIds.Add(ipPbxPhoneCallId);
                }

                deletedIds.Add(ipPbxPhoneCallId);
                row.Delete();

                dm.updateDataSet(ds);
            });


            // Example: for ids 5, 6 and 7, where 6 has no row and 7 is unviewed, deletedIds is
            // [5,7] and notViewIds is [7], so TotalIncoming falls by 2 and NewIncoming falls by 1.
            NumMessages numMessages = UserMessageCounts.GetMessageCounts(m_UserID, false);
            // With no counts, the count notifications are skipped, but the subscription change and
            // the journal update below are still sent.
            if (numMessages != null)
            {
                numMessages.TotalIncoming -= deletedIds.Count;
                numMessages.NewIncoming -= notViewIds.Count;

                var msgCountChange = new TMessageCount
                {
                    NumMessages = numMessages,
                    IncomingCallsChanged = true
                };
                ChangeManager.NotifyMessageCountChanged(m_UserID, msgCountChange);
                PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, msgCountChange);
            }

            ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCalls, m_UserID, true);

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteAction() done");

            // The update lists only the ids that were actually deleted, not every id that was
            // requested.
            UserNotifyQueue.NotifyCallJournal(
                CallJournalUpdate.CreateDeletePhoneCallJournalUpdate(deletedIds, m_UserID));
        }


        public override string ToString()
        {
            return String.Format("CallEntryDeleteAction: {0},{1}",
                m_UserID, string.Join(", ", _ipPbxPhoneCallIds));
        }
    }
}
