/*
 * Stores a newly recorded voice message and then spreads the change to the users it concerns. The
 * transcription state is decided first, and the message is saved with that state. The total and
 * unread counters of the target group's members and of the target user are then raised, and those
 * users are told their new counts. When transcription is on, the call is handed to the
 * transcription service. Each affected user then gets a call journal update and a voice message
 * notice, unless the adapter left no message list in the update; in that case a single notice
 * carrying the returned message goes to the first collected user.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.Server.Messages;
using RenviLix.Server.VoiceTranscriptions;

namespace RenviLix.Async
{
	internal class VoiceMessageAddAction : CallEntryAction
	{
		private NewVoiceMessageParameters _newVoiceMessageParameters;

		/// <summary>
		/// The base user id becomes 0 when the parameters carry no user, so m_UserID is only used
		/// below after UserId.HasValue has been checked.
		/// </summary>
		public VoiceMessageAddAction(NewVoiceMessageParameters parameters)
			: base(parameters.UserId.GetValueOrDefault())
		{
			_newVoiceMessageParameters = parameters;
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "VoiceMessageAddAction({0},{1})", m_UserID, _newVoiceMessageParameters.CallId);

			var callJournalUpdate = new CallJournalUpdate();
			
			// The state is chosen before saving so the stored row and the later upload decision
			// agree; only Initiated leads to UploadVoiceMessage.
			var transcriptionState = VoiceTranscriptions.IsVoiceTranscriptionEnabledAndLicensed(_newVoiceMessageParameters, voiceMessageDataAdapter) 
				? VoiceMessageTranscriptionState.Initiated
				: VoiceMessageTranscriptionState.None;
			
			// AddVoiceMessage fills callJournalUpdate as a side effect, and whether it set
			// VoiceMessages decides which notification path runs below.
			var voiceMessage = voiceMessageDataAdapter.AddVoiceMessage(_newVoiceMessageParameters, callJournalUpdate, transcriptionState);

			var userIds = new List<int>();
			if (_newVoiceMessageParameters.GroupId.HasValue)
			{
				// Both the total and the unread count rise by 1 for a new message. The returned
				// entries name the group members whose counts changed, and those members become
				// recipients.
				userIds.AddRange(UserMessageCounts.IncreaseGroupCount(_newVoiceMessageParameters.GroupId.Value, 1, 1)
					.Select(x => x.UserId));
			}

			if (_newVoiceMessageParameters.UserId.HasValue)
			{
				// The user is added after any group members, so the user is last in the list when
				// both a group and a user are set.
				userIds.Add(m_UserID);
				UserMessageCounts.UpdateUserVoiceMessageCount(m_UserID, 1, 1);
			}

			UserMessageCounts.NotifyUserWithChangedMessageCount(userIds);

			if (transcriptionState == VoiceMessageTranscriptionState.Initiated)
			{
				VoiceTranscriptions.Instance.UploadVoiceMessage(_newVoiceMessageParameters.CallId);
			}
			else
			{
				CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"No transcription, transcription state = {transcriptionState}");
			}

			// The update holds no message list from the adapter, so the returned message is added
			// by hand. Only the first user in userIds is notified, and no call journal notice is
			// sent.
			if (callJournalUpdate.VoiceMessages == null)
			{
				callJournalUpdate.AddVoiceMessage(voiceMessage);
				callJournalUpdate.UserId = userIds.First();
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, addVoiceMessage: true);
				CallEntryManager.ClassTrace.Trace("ProcessAction", $"NotifyVoiceMessage voice message with incomplete data sent. CallId: {voiceMessage.CallId}, State: {voiceMessage.TranscriptionState}");
				return;
			}

			// The same update object is reused for every recipient; only its UserId is set before
			// each pair of notifications.
			userIds.ForEach(userId =>
			{
				callJournalUpdate.UserId = userId;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				if (callJournalUpdate.VoiceMessages.Count > 0 && callJournalUpdate.VoiceMessages.Count > 0)
				{
					ChangeManager.NotifyVoiceMessage(callJournalUpdate, addVoiceMessage: true);
				}
			});
		}

		public override string ToString()
		{
			return $"{nameof(VoiceMessageAddAction)}: {m_UserID},{_newVoiceMessageParameters.CallId}";
		}
	}
}
