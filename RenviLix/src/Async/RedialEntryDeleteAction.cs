/*
 * Deletes one user's redial items by id. If any were removed, it lowers the outgoing count by the
 * number removed, raises a redial change event and sends a journal update listing the deleted
 * items' ids. If nothing was deleted, it returns before sending anything.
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
using System.Collections.Generic;
using System.Linq;

namespace RenviLix.Async
{
    internal class RedialEntryDeleteAction : CallEntryAction
    {
        /// <summary>
        /// Stored as passed; ToString reports these requested ids, not the ones that were actually
        /// deleted.
        /// </summary>
        protected List<int> _redialItemIds;

        public RedialEntryDeleteAction(int userId, List<int> redialItemIds)
            : base(userId)
        {
            _redialItemIds = redialItemIds;
        }

        public override void Dispose()
        {
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "RedialEntryDeleteAction({0},{1})", m_UserID, string.Join(", ", _redialItemIds));

            // The adapter returns the deleted items; only their count and their Id values are used
            // below.
            var deletedRedialItems = new VoiceMessageDataAdapter().DeleteRedialItems(_redialItemIds);
            // With nothing deleted, the method returns before any count, change or journal
            // notification is sent.
            if (deletedRedialItems.Count == 0) { return; }

            NumMessages numMessages = UserMessageCounts.GetMessageCounts(m_UserID, false);
            if (numMessages != null)
            {
                // Example: if 4 ids are requested and 3 are deleted, Outgoing falls by 3.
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

            // The ids come from the returned items, so ids that were requested but not deleted are
            // left out.
            UserNotifyQueue.NotifyCallJournal(
                CallJournalUpdate.CreateDeleteRedialItemJournalUpdate(deletedRedialItems.Select(x => x.Id).ToList(), m_UserID));
        }


        public override string ToString()
        {
            return String.Format("RedialEntryDeleteAction: {0},{1}",
                m_UserID, string.Join(", ", _redialItemIds));
        }
    }
}
