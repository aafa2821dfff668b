/*
 * Deletes every redial item of one user through DeleteAllRedialItems. When any were deleted, it
 * lowers the outgoing count, raises a redial change event and sends a journal update with the
 * removed ids. When nothing was deleted, it returns without sending anything.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.Server.Messages;
using RenviLix.WebSockets;
using System;
using System.Linq;

namespace RenviLix.Async
{
    internal class RedialEntryDeleteListAction : CallEntryAction
    {
        public RedialEntryDeleteListAction(int UserID)
            : base(UserID)
        {
        }

        public override void Dispose()
        {
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "RedialEntryDeleteListAction({0})", m_UserID);

            var deletedRedialItems = new VoiceMessageDataAdapter().DeleteAllRedialItems(m_UserID);
            // Returning here means an empty list sends no count, change or journal notification.
            if (deletedRedialItems.Count == 0) { return; }

            NumMessages numMessages = UserMessageCounts.GetMessageCounts(m_UserID, false);
            if (numMessages != null)
            {
                // Subtracts the number deleted instead of setting the count to zero. Example:
                // Outgoing 10 with 7 deleted gives 3.
                numMessages.Outgoing -= deletedRedialItems.Count;

                var msgCountChange = new TMessageCount
                {
                    NumMessages = numMessages,
                    OutgoingCallsChanged = true
                };
                ChangeManager.NotifyMessageCountChanged(m_UserID, msgCountChange);
                PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, msgCountChange);
            }

            ChangeManager.NotifyChanged(SubscriptionType.RedialItems, m_UserID, true);

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "RedialEntryDeleteAction done");

            // Lists the ids of the items the adapter reports as deleted.
            UserNotifyQueue.NotifyCallJournal(
                CallJournalUpdate.CreateDeleteRedialItemJournalUpdate(deletedRedialItems.Select(x => x.Id).ToList(), m_UserID));
        }

        public override string ToString()
        {
            return String.Format("RedialEntryDeleteListAction: {0}",
                m_UserID);
        }
    }
}
