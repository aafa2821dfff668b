/*
 * Clears one user's whole call journal. All of the user's phone call rows are loaded, marked
 * deleted and saved with one write. The user's incoming counts are then set to zero, and one
 * journal update lists every removed id. When no rows are found, the method only traces, and no
 * notifications go out.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.Server.Messages;
using RenviLix.WebSockets;
using System;
using System.Collections.Generic;

namespace RenviLix.Async
{
    internal class CallEntryDeleteListAction : CallEntryAction
    {
        public CallEntryDeleteListAction(int UserID)
            : base(UserID)
        {
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteListAction({0})", m_UserID);

            DataSetPhoneCalls ds = new DataSetPhoneCalls();
            dm.fillDataSetPhoneCallsByUserID(ds, m_UserID);

            if (ds.UserPhoneCalls.Rows.Count == 0)
            {
                CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteListAction: No call list item found");
            }
            else
            {
                // Collects the id of every row, so the single update sent after the save names all
                // removed calls.
                var callJournalUpdate = new CallJournalUpdate { UserId = m_UserID, RemovedPhoneCalls = new List<int>() };

                foreach (DataSetPhoneCalls.UserPhoneCallsRow row in ds.UserPhoneCalls.Rows)
                {
                    // Runs once per row with the same arguments, so a list of n rows raises n
                    // identical change events.
                    ChangeManager.NotifyChanged(SubscriptionType.UserPhoneCalls, m_UserID, true);
                    callJournalUpdate.RemovedPhoneCalls.Add(row.IpPbxPhoneCallID);
                    row.Delete();
                }

                // One write commits every deletion marked in the loop.
                dm.updateDataSet(ds);

                NumMessages numMessages = UserMessageCounts.GetMessageCounts(m_UserID, false);
                if (numMessages != null)
                {
                    // Set to zero instead of decremented, because every row was deleted. Example:
                    // counts of 4 total and 2 new both become 0.
                    numMessages.NewIncoming = 0;
                    numMessages.TotalIncoming = 0;

                    var msgCountChange = new TMessageCount
                    {
                        NumMessages = numMessages,
                        IncomingCallsChanged = true
                    };
                    ChangeManager.NotifyMessageCountChanged(m_UserID, msgCountChange);
                    PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, msgCountChange);
                }
                // Sent whether or not counts were found, listing every removed id.
                UserNotifyQueue.NotifyCallJournal(callJournalUpdate);

                CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "CallEntryDeleteListAction() done");
            }
        }


        public override string ToString()
        {
            return String.Format("CallEntryDeleteListAction: {0}", m_UserID);
        }
    }
}
