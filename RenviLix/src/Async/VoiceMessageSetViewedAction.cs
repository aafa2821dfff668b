/*
 * Marks one voice message as viewed or not viewed and spreads the change. The adapter sets the
 * viewed state and returns the updated message; if it reports failure, nothing else happens. The
 * group's unread counter moves by -1 when the message is marked viewed and by +1 when it is marked
 * unviewed, and the owning user's cached unread count changes the same way. Every affected user
 * then gets new counts, a call journal update carrying the message, and a voice message notice.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.Server.Messages;

namespace RenviLix.Async
{
	internal class VoiceMessageSetViewedAction : CallEntryAction
	{
		private string _authorizedUser;

		private string _reason;
		
		private int _callId;
		
		private bool _viewed;
		
		public VoiceMessageSetViewedAction(int callId, bool viewed, string authorizedUser, string reason)
			: base(0)
		{
			_authorizedUser = authorizedUser;
			_reason = reason;
			_callId = callId;
			_viewed = viewed;
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter,
			VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"VoiceMessageSetViewedAction({m_UserID})");
			
			if (! voiceMessageDataAdapter.SetVoiceMessageViewedAt(_callId, _viewed, _authorizedUser, out var voiceMessage))
			{
				return;
			}

			var callJournalUpdate = new CallJournalUpdate
			{
				VoiceMessages = new List<VoiceMessage>
				{
					voiceMessage
				}
			};

			var userIds = new List<int>();
			
			if (voiceMessage.GroupId.HasValue)
			{
				// The total stays unchanged, and the unread count changes by -1 for viewed or +1
				// for unviewed. The assignment replaces the empty list, so the owner added below
				// comes after the group members.
				userIds = UserMessageCounts.IncreaseGroupCount(voiceMessage.GroupId.Value, 0, _viewed ? -1 : 1)
					.Select(x => x.UserId).ToList();
			}

			if (voiceMessage.UserId.HasValue)
			{
				m_UserID = voiceMessage.UserId.Value;
				userIds.Add(voiceMessage.UserId.Value);
				// Only the cached counts object is adjusted, and a null result leaves the count
				// unchanged.
				var numMessages = UserMessageCounts.GetMessageCounts(voiceMessage.UserId.Value, false);
				if (numMessages != null)
				{
					numMessages.NewVoiceMessages += _viewed ? -1 : 1;
				}
			}

			// The name is looked up for m_UserID, which is still 0 when the message has no user.
			if (string.IsNullOrEmpty(_authorizedUser))
			{
				var user = new UserDataAdapter();
				_authorizedUser = user.GetUserName(m_UserID);
			}

			UserMessageCounts.NotifyUserWithChangedMessageCount(userIds);

			userIds.ForEach(x =>
			{
				callJournalUpdate.UserId = x;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, removeVoiceMessage:false);
			});

			CallEntryManager.ClassTrace.Trace("ProcessAction", $"Done VoiceMessageSetViewedAction({m_UserID}) by {voiceMessage.ViewedBy} Reason: {_reason}");
		}
		
		public override string ToString()
		{
			return $"{nameof(VoiceMessageSetViewedAction)}: {_callId}";
		}
	}
}
