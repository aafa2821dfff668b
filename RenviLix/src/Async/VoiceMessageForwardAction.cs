/*
 * Forwards a voice message as a queued call-entry action. ProcessAction lets the voice message
 * adapter make the copy and fill a CallJournalUpdate. It then raises the message counts of the
 * copy's group members and owner and sends one count notification for all of them. Last, each of
 * those users gets one call-journal notification and one voice-message notification.
 */
using System;
using System.Collections.Generic;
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
	/// Copies a voice message to another user or group (new call id and file id come from the
	/// caller); the copy starts unviewed, so the new owner's unread count grows by one.
	/// </summary>
	internal class VoiceMessageForwardAction : CallEntryAction
	{
		private readonly int _callId;
		private readonly int _forwardToGroupId;
		private readonly int _newCallId;
		private readonly Guid _newFileId;
		private readonly string _newCallingName;

		/// <summary>
		/// The target user id becomes m_UserID in the base action; a value of 0 is passed through
		/// as it is.
		/// </summary>
		public VoiceMessageForwardAction(int callId, int forwardToUserId, int forwardToGroupId, int newCallId, Guid newFileId, string newCallingName)
			: base(forwardToUserId)
		{
			_callId = callId;
			_forwardToGroupId = forwardToGroupId;
			_newCallId = newCallId;
			_newFileId = newFileId;
			_newCallingName = newCallingName;
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter,
			VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"VoiceMessageForwardAction({_callId} -> user {m_UserID}, group {_forwardToGroupId})");

			var callJournalUpdate = new CallJournalUpdate();
			var copy = voiceMessageDataAdapter.ForwardVoiceMessage(_callId, m_UserID, _forwardToGroupId, _newCallId, _newFileId, _newCallingName, callJournalUpdate);
			// No copy means the source message was not found, and nothing is counted or notified.
			if (copy == null)
			{
				CallEntryManager.ClassTrace.TraceWarning("ProcessAction", $"VoiceMessageForwardAction: voice message {_callId} not found");
				return;
			}
			// When the adapter left the message list empty, the copy alone is sent.
			if (callJournalUpdate.VoiceMessages == null || callJournalUpdate.VoiceMessages.Count == 0)
			{
				callJournalUpdate.VoiceMessages = new List<VoiceMessage> { copy };
			}

			var userIds = new List<int>();
			// A null or zero group id means no group; otherwise every member whose count was
			// raised is collected.
			if (copy.GroupId.HasValue && copy.GroupId.Value != 0)
			{
				foreach (var count in UserMessageCounts.IncreaseGroupCount(copy.GroupId.Value, 1, 1))
				{
					userIds.Add(count.UserId);
				}
			}
			// A copy can have both a group and a user, and then both counts change.
			if (copy.UserId.HasValue && copy.UserId.Value != 0)
			{
				userIds.Add(copy.UserId.Value);
				UserMessageCounts.UpdateUserVoiceMessageCount(copy.UserId.Value, 1, 1);
			}
			UserMessageCounts.NotifyUserWithChangedMessageCount(userIds);

			foreach (int userId in userIds)
			{
				// The same update object is reused; its UserId is set before each pair of
				// notifications.
				callJournalUpdate.UserId = userId;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, false, false, true);
			}
		}

		public override string ToString()
		{
			return $"{nameof(VoiceMessageForwardAction)}: {_callId} -> {_newCallId}";
		}
	}
}
