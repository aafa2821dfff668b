/*
 * Stores a new voice notice through the same adapter and counter path used for a new voice
 * message. The transcription state is fixed first and the notice is saved with it. The group
 * members' and the user's total and unread counters each rise by 1, and the affected users are
 * told their new counts. When transcription is initiated, the call is uploaded for transcription.
 * The users receive a call journal update and a voice message notice only when the adapter put a
 * message list into the update; otherwise the method ends after the counting.
 */
using System.Collections.Generic;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement;
using RenviLix.Server.Messages;
using RenviLix.Server.VoiceTranscriptions;

namespace RenviLix.Async
{
	internal class VoiceNoticeAddAction : CallEntryAction
	{
		private NewVoiceNoticeParameters _newVoiceNoticeParameters;

		/// <summary>
		/// Without a user id the base gets 0; m_UserID is only used after UserId.HasValue has been
		/// checked.
		/// </summary>
		public VoiceNoticeAddAction(NewVoiceNoticeParameters parameters)
			: base(parameters.UserId.GetValueOrDefault())
		{
			_newVoiceNoticeParameters = parameters;
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", "VoiceNoticeAddAction({0},{1})", m_UserID, _newVoiceNoticeParameters.CallId);

			var callJournalUpdate = new CallJournalUpdate();
			
			var transcriptionState = VoiceTranscriptions.IsVoiceTranscriptionEnabledAndLicensed(_newVoiceNoticeParameters, voiceMessageDataAdapter) 
				? VoiceMessageTranscriptionState.Initiated
				: VoiceMessageTranscriptionState.None;
			
			voiceMessageDataAdapter.AddVoiceMessage(_newVoiceNoticeParameters, callJournalUpdate, transcriptionState);

			var userIds = new List<int>();
			if (_newVoiceNoticeParameters.GroupId.HasValue)
			{
				userIds.AddRange(UserMessageCounts.IncreaseGroupCount(_newVoiceNoticeParameters.GroupId.Value, 1, 1)
					.Select(x => x.UserId));
			}

			if (_newVoiceNoticeParameters.UserId.HasValue)
			{
				userIds.Add(m_UserID);
				UserMessageCounts.UpdateUserVoiceMessageCount(m_UserID, 1, 1);
			}

			UserMessageCounts.NotifyUserWithChangedMessageCount(userIds);

			if (transcriptionState == VoiceMessageTranscriptionState.Initiated)
			{
				VoiceTranscriptions.Instance.UploadVoiceMessage(_newVoiceNoticeParameters.CallId);
			}
			else
			{
				// Logs the state of the first message the adapter put into the update, or an empty
				// value if it set none.
				CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"No transcription, transcription state = {callJournalUpdate.VoiceMessages?.FirstOrDefault()?.TranscriptionState}");
			}

			if (callJournalUpdate.VoiceMessages == null)
			{
				return;
			}

			userIds.ForEach(x =>
			{
				callJournalUpdate.UserId = x;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, addVoiceMessage:true);
			});
		}

		public override string ToString()
		{
			return $"{nameof(VoiceNoticeAddAction)}: {m_UserID},{_newVoiceNoticeParameters.CallId}";
		}
	}
}
