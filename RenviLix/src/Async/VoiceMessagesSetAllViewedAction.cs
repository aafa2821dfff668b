/*
 * Changes the viewed state of voice messages in bulk, run as a call-entry action. ProcessAction
 * loads the user's or group's messages and writes each one whose state differs through the
 * adapter. It moves the unread count by the number of messages actually changed. It then sends one
 * count notification, plus a call-journal and a voice-message notification for each affected user.
 */
using System;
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
	/// <summary>
	/// Marks all voice messages of a user (groupId 0) or of a group (groupId set) as viewed or
	/// unviewed. Only messages whose state changes are written; the message counts are then
	/// reloaded and the owners notified with the changed messages.
	/// </summary>
	internal class VoiceMessagesSetAllViewedAction : CallEntryAction
	{
		private readonly int _groupId;
		private readonly string _authorizedUser;
		private readonly string _reason;
		private readonly bool _viewed;

		/// <summary>
		/// A null user id and a null group id both become 0, and a group id of 0 selects the user's
		/// own messages.
		/// </summary>
		public VoiceMessagesSetAllViewedAction(int? userId, int? groupId, string authorizedUser, string reason, bool viewed)
			: base(userId ?? 0)
		{
			_groupId = groupId ?? 0;
			_authorizedUser = authorizedUser;
			_reason = reason;
			_viewed = viewed;
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter,
			VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"VoiceMessagesSetAllViewedAction(user {m_UserID}, group {_groupId}, {_viewed})");

			List<VoiceMessage> messages = _groupId != 0
				? voiceMessageDataAdapter.GetGroupVoiceMessages(_groupId)
				: voiceMessageDataAdapter.GetUserVoiceMessages(m_UserID);

			var changed = new List<VoiceMessage>();
			// A null message list is treated as empty.
			foreach (var message in messages ?? new List<VoiceMessage>())
			{
				// A message counts as viewed when ViewedAt has a value; messages already in the
				// wanted state are skipped.
				if (message.ViewedAt.HasValue == _viewed)
				{
					continue;
				}
				// Only messages the adapter reports as updated are counted, using the row it
				// returns.
				if (voiceMessageDataAdapter.SetVoiceMessageViewedAt(message.CallId, _viewed, _authorizedUser, out var updated))
				{
					changed.Add(updated);
				}
			}
			if (changed.Count == 0)
			{
				return;
			}

			var userIds = new List<int>();
			if (_groupId != 0)
			{
				// Marking three messages viewed gives -3 for the group; marking them unviewed
				// gives +3.
				int delta = _viewed ? -changed.Count : changed.Count;
				userIds.AddRange(UserMessageCounts.IncreaseGroupCount(_groupId, 0, delta).Select(x => x.UserId));
			}
			else
			{
				userIds.Add(m_UserID);
				UserMessageCounts.UpdateUserVoiceMessageCount(m_UserID, 0, _viewed ? -changed.Count : changed.Count);
			}
			UserMessageCounts.NotifyUserWithChangedMessageCount(userIds);

			// Distinct makes sure each user is notified once, even if the count list names them
			// twice.
			foreach (int userId in userIds.Distinct())
			{
				// Each user gets a new update object, and all of them share the same changed list.
				var callJournalUpdate = new CallJournalUpdate { VoiceMessages = changed, UserId = userId };
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, false, false, false);
			}

			CallEntryManager.ClassTrace.Trace("ProcessAction", $"Done VoiceMessagesSetAllViewedAction: {changed.Count} messages by {_authorizedUser} Reason: {_reason}");
		}

		public override string ToString()
		{
			return $"{nameof(VoiceMessagesSetAllViewedAction)}: user {m_UserID}, group {_groupId}";
		}
	}
}
