/*
 * Deletes a list of voice messages by call id, each with its stored file, and then tells every
 * affected user. Each id is looked up and deleted through the adapter. Ids that are not found or
 * fail to delete are logged and skipped, so the removal list holds only ids that were actually
 * deleted. For each deleted message, its file row is removed, its quota usage is given back, and
 * the group and user counters are lowered, with the affected users collected in _userIds. After
 * the loop those users receive new counts, refreshed quota info and a call journal update listing
 * the removed ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Common;
using RenviLix.ChangeManagement;
using RenviLix.Server;
using RenviLix.Server.Messages;
using RenviLix.Server.S3ObjectSorage;

namespace RenviLix.Async
{
	internal class VoiceMessageDeleteAction : CallEntryAction
	{
		private List<int> _callIds;

		private string _authorizedUser;

		private string _reason;
		
		/// <summary>
		/// Filled by UpdateMessageCounts during ProcessAction. Because it is a set, a user touched
		/// by several messages, or by both group and user, is notified once.
		/// </summary>
		private HashSet<int> _userIds;

		/// <summary>
		/// The base user id is 0 because the action is not tied to one user; the affected users
		/// come from the deleted messages.
		/// </summary>
		public VoiceMessageDeleteAction(List<int> callIds, string authorizedUser, string reason)
			: base(0)
		{
			_callIds = callIds;
			_authorizedUser = authorizedUser;
			_reason = reason;
			_userIds = new HashSet<int>();
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"VoiceMessageDeleteAction Reason: '{_reason}', Number of voice messages: {_callIds.Count}");
			CallEntryManager.ClassTrace.TraceVerbose("ProcessAction", "Called by '" + _authorizedUser + "' for Call Ids: " + string.Join(", ", _callIds));

			var removedCallIds = new List<int>();
			
			_callIds.ForEach(callId =>
			{
				var voiceMessage = voiceMessageDataAdapter.GetVoiceMessage(callId);

				if (voiceMessage == null)
				{
					CallEntryManager.ClassTrace.TraceWarning("ProcessAction", $"Could not get voice message for callId: {callId}.");
					return;
				}

				// The out parameter replaces voiceMessage with the adapter's returned object,
				// whose FileId, GroupId, UserId and ViewedAt drive the file and counter steps.
				if (!voiceMessageDataAdapter.DeleteVoiceMessage(voiceMessage.CallId, out voiceMessage))
				{
					CallEntryManager.ClassTrace.TraceWarning("ProcessAction", $"Could not delete voice message for callId: {callId}.");
					return;
				}
				removedCallIds.Add(callId);
				
				// DeleteFile catches its own errors, so the counters are still updated when file
				// removal fails.
				DeleteFile(voiceMessage.FileId);
				UpdateMessageCounts(voiceMessage);
			});
			
			UserMessageCounts.NotifyUserWithChangedMessageCount(_userIds);
			
			var callJournalUpdate = new CallJournalUpdate()
			{
				RemovedVoiceMessages = removedCallIds
			};

			_userIds.ToList().ForEach(userId =>
			{
				ChangeManager.NotifyUserQuotaInfoChanged(UserFileQuotas.Get().LoadUserFileQuotaInfo(userId));
				
				callJournalUpdate.UserId = userId;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, removeVoiceMessage:true);
			});
		}

		private void UpdateMessageCounts(VoiceMessage message)
		{
			if (message.GroupId.HasValue)
			{
				// The total drops by 1, and the unread count drops by 1 only if the message was
				// never viewed. For example, ViewedAt null gives (-1, -1), while a viewed message
				// gives (-1, 0).
				UserMessageCounts.IncreaseGroupCount(message.GroupId.Value, -1, message.ViewedAt.HasValue ? 0 : -1).ForEach(x =>
				{
					_userIds.Add(x.UserId);
				});
			}

			if (!message.UserId.HasValue) return;
			
			_userIds.Add(message.UserId.Value);
			UserMessageCounts.UpdateUserVoiceMessageCount(message.UserId.Value, -1, message.ViewedAt.HasValue ? 0 : -1);
		}

		/// <summary>
		/// Looks up the file row, subtracts its size from group and user quota usage, then deletes
		/// the row and writes the change. S3 data is removed only after that database update, so an
		/// exception there leaves the S3 object untouched. Any exception is logged and not
		/// rethrown.
		/// </summary>
		private void DeleteFile(Guid fileId)
		{
			try
			{
				Guid? fileDataId = null;
        	    
				var dataset = new DataSetFiles();
				var dm = new DMFiles();
				dm.fillDataSetWithFile(ref dataset, fileId, IsolationLevel.ReadCommitted);
				var fileRow = dataset.Files.FirstOrDefault();
				if (fileRow != null)
				{
					var fileDataLocation = (FileDataLocation) fileRow.FileDataLocation;
					if (fileDataLocation == FileDataLocation.S3)
					{
						// FileDataID is read only for S3-stored files; other locations have no
						// separate object to delete.
						fileDataId = dataset.Files.FirstOrDefault()?.FileDataID;
					}

					// A null or 0 owner id means there is no owner of that kind, so no usage is
					// charged back. The size is negated to reduce usage, for example 2048 bytes
					// becomes -2048.
					if (!fileRow.IsGroupIDNull() && fileRow.GroupID != 0)
						UserFileQuotas.Get()
							.AddGroupUsage(fileRow.GroupID, fileRow.Category, (IpPbx.Configuration.Model.Info.FileDataLocationInfo)fileDataLocation, -1 * fileRow.FileSize);
					if (!fileRow.IsUserIDNull() && fileRow.UserID != 0)
						UserFileQuotas.Get()
							.AddUserUsage(fileRow.UserID, fileRow.Category, (IpPbx.Configuration.Model.Info.FileDataLocationInfo)fileDataLocation, -1 * fileRow.FileSize);
				}

				dataset.Files.FirstOrDefault()?.Delete();

				dm.updateDataSetWithoutFileData(dataset);

				if (fileDataId != null)
				{
					S3FileDataManager.Delete((Guid)fileDataId);
				}
			}
			catch (Exception ex)
			{
				CallEntryManager.ClassTrace.TraceError("DeleteFile", $"Deleting file for fileId '{fileId}' failed: {ex.Message}");
			}
		}
		
		public override string ToString()
		{
			return $"{nameof(VoiceMessageDeleteAction)}: {m_UserID},{string.Join(", ", _callIds)}";
		}
	}
}
