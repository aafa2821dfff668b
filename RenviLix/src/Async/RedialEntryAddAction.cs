/*
 * Records an outgoing call as a redial item and announces it. The constructor captures the call
 * details. ProcessAction stores them through VoiceMessageDataAdapter.AddRedialItem, which returns
 * the new id and a list of redial ids. It then sends the outgoing counts, a redial subscription
 * change, a notification for the new item and a health counter tick. Dispose only drops the called
 * number and name strings.
 */
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Exceptions;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Batch;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Exceptions;
using SWConfigDataLib.Statistic;
using SWConfigDataLib.Statistic.Extension;
using SWConfigDataSharedLib;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.Server.Messages;
using RenviLix.Server.Monitoring;
using RenviLix.WebSockets;
using System;
using SWConfigDataSharedLib.Extensions;
using System.Collections.Generic;

namespace RenviLix.Async
{
    internal class RedialEntryAddAction : CallEntryAction
    {
        protected string m_CalledNumber;
        protected string m_CalledNumberCanonical;
        protected string m_CalledName;
        /// <summary>
        /// Stored unchanged as the item's DateTime, while the connected and end times become
        /// StartTime and EndTime.
        /// </summary>
        protected DateTime m_StartDateTime;
        protected DateTime m_ConnectedDateTime;
        protected DateTime m_EndDateTime;

        /// <summary>
        /// Stores every value as given, with no validation.
        /// </summary>
        public RedialEntryAddAction(int UserID, string CalledNumber, string CalledNumberCanonical, string CalledName, DateTime StartDateTime, DateTime ConnectedDateTime, DateTime EndDateTime)
            : base(UserID)
        {
            m_CalledNumber = CalledNumber;
            m_CalledName = CalledName;
            m_StartDateTime = StartDateTime;
            m_ConnectedDateTime = ConnectedDateTime;
            m_EndDateTime = EndDateTime;
            m_CalledNumberCanonical = CalledNumberCanonical;
        }

        /// <summary>
        /// Clears only the two string references; the times and the canonical number stay set.
        /// </summary>
        public override void Dispose()
        {
            m_CalledNumber = null;
            m_CalledName = null;
        }

        public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
        {
            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "RedialEntryAddAction({0},{1})", m_UserID, m_CalledNumber);

            var dmUser = new DMUser();
            var dataSetUser = new DataSetUser();

            // Now it's the controller job
            int aRedialId;
            List<int> allRedialIds;
            // Returns the new item's id and fills allRedialIds, and both are passed on to
            // LoadAndNotifyRedialItem below.
            aRedialId =
                new VoiceMessageDataAdapter().AddRedialItem(
                    new RedialItem
                    {
                        UserId = m_UserID,
                        DateTime = m_StartDateTime,
                        EndTime = m_EndDateTime.TrimMilliseconds(),
                        Name = m_CalledName,
                        Number = m_CalledNumber,
                        NumberCanonical = m_CalledNumberCanonical,
                        StartTime = m_ConnectedDateTime.TrimMilliseconds()
                    }, out allRedialIds);

            CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "RedialEntryAddAction done");

            // Counts are read after the insert and sent as read, with no local adjustment.
            NumMessages numMessages = UserMessageCounts.GetMessageCounts(m_UserID, true);
            if (numMessages != null)
            {
                var msgCountChange = new TMessageCount
                {
                    NumMessages = numMessages,
                    OutgoingCallsChanged = true
                };
                ChangeManager.NotifyMessageCountChanged(m_UserID, msgCountChange);
                PushNotificationEndpoint.NotifyMessageCountChanged(m_UserID, msgCountChange);
            }

            ChangeManager.NotifyChanged(SubscriptionType.RedialItems, m_UserID, false, true);

            // Sent after the subscription change, with the new id and the list returned by the
            // adapter.
            LoadAndNotifyRedialItem(aRedialId, allRedialIds);
            SystemHealth.OnRedialItemEntry();

        }

        public override string ToString()
        {
            return String.Format("RedialEntryAddAction: {0},{1}",
                m_UserID, m_CalledNumber);
        }
    }
}
