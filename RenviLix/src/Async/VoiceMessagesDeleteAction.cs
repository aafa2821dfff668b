/*
 * Deletes all voice messages of one user or one group, together with their stored files, and tells
 * the affected users. Messages are loaded for the user when its id is positive and for the group
 * when its id is positive; if both are set, the group's list replaces the user's. Each message is
 * deleted in its own try block, and the affected users are collected in _userIds. Afterwards those
 * users get new counts, refreshed user and group quota info, and a call journal update with the
 * removed call ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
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
	internal class VoiceMessagesDeleteAction : CallEntryAction
	{
		private string _authorizedUser;

		private string _reason;

		/// <summary>
		/// Holds 0 when no group was given; ProcessAction treats a positive value as the group to
		/// clear.
		/// </summary>
		private int _groupId;
		
		private HashSet<int> _userIds;

		public VoiceMessagesDeleteAction(int? userId, int? groupId, string authorizedUser, string reason) : base(userId.GetValueOrDefault())
		{
			_authorizedUser = authorizedUser;
			_reason = reason;
			_groupId = groupId.GetValueOrDefault();
			_userIds = new HashSet<int>();
		}

		public override void ProcessAction(DMPhoneCalls dm, CallJournalDataAdapter callJournalDataAdapter, VoiceMessageDataAdapter voiceMessageDataAdapter)
		{
			CallEntryManager.ClassTrace.TraceInfo("ProcessAction", $"VoiceMessagesDeleteAction(userId: {m_UserID}, groupId: {_groupId})");
			
			var messages = new List<VoiceMessage>();
			if (m_UserID > 0)
			{
				messages = voiceMessageDataAdapter.GetUserVoiceMessages(m_UserID);
			}
			
			if (_groupId > 0)
			{
				messages = voiceMessageDataAdapter.GetGroupVoiceMessages(_groupId);
			}
            
			// With no messages, or with neither id positive, nothing is notified, not even quota
			// info.
			if (messages.Count == 0)
			{
				return;
			}
            	
			messages.ForEach(message =>
			{
				DeleteVoiceMessage(voiceMessageDataAdapter, message);
			});
			
			UserMessageCounts.NotifyUserWithChangedMessageCount(_userIds);

			if (m_UserID != 0)
			{
				ChangeManager.NotifyUserQuotaInfoChanged(UserFileQuotas.Get().LoadUserFileQuotaInfo(m_UserID));
			}

			if (_groupId != 0)
			{
				ChangeManager.NotifyGroupQuotaInfoChanged(UserFileQuotas.Get().LoadGroupFileQuotaInfo(_groupId));
			}
			var callJournalUpdate = new CallJournalUpdate()
			{
				RemovedVoiceMessages = messages.Select(x => x.CallId).ToList()
			};
			
			_userIds.ToList().ForEach(x =>
			{
				callJournalUpdate.UserId = x;
				UserNotifyQueue.NotifyCallJournal(callJournalUpdate);
				ChangeManager.NotifyVoiceMessage(callJournalUpdate, removeVoiceMessage:true);
			});
			
			CallEntryManager.ClassTrace.Trace("ProcessAction", $"Done VoiceMessagesDeleteAction({m_UserID}) by {_authorizedUser} Reason: {_reason}");
		}

		/// <summary>
		/// Deletes the message row, then its file row, then lowers the counters, and removes S3
		/// data last. If the adapter reports failure, the method returns early with no counter
		/// change. Errors are logged and not rethrown, so the remaining messages are still
		/// processed.
		/// </summary>
		private void DeleteVoiceMessage(VoiceMessageDataAdapter da, VoiceMessage message)
		{
			try
			{
				// The out parameter swaps in the adapter's returned message, which supplies the
				// file id and counter data used below.
				if (! da.DeleteVoiceMessage(message.CallId, out message))
				{
					return;
				}

				Guid? fileDataId = null;
        	    
				var dataset = new DataSetFiles();
				var dm = new DMFiles();
				dm.fillDataSetWithFile(ref dataset, message.FileId, IsolationLevel.ReadCommitted);
				var fileDataLocation = dataset.Files.FirstOrDefault()?.FileDataLocation;
				// FileDataLocation is compared as a byte, and only S3-stored files have a data id
				// to remove afterwards.
				if (fileDataLocation.HasValue && fileDataLocation.Value == (byte)FileDataLocation.S3)
				{
					fileDataId = dataset.Files.FirstOrDefault()?.FileDataID;
				}

				dataset.Files.FirstOrDefault()?.Delete();

				dm.updateDataSetWithoutFileData(dataset);

				if (message.GroupId.HasValue)
				{
					// The total drops by 1, and the unread count drops by 1 only when the message
					// had not been viewed yet.
					UserMessageCounts.IncreaseGroupCount(message.GroupId.Value, -1, message.ViewedAt.HasValue ? 0 : -1).ForEach(x =>
					{
						_userIds.Add(x.UserId);
					});
				}

				if (message.UserId.HasValue)
				{
					_userIds.Add(message.UserId.Value);
					UserMessageCounts.UpdateUserVoiceMessageCount(message.UserId.Value, -1, message.ViewedAt.HasValue ? 0 : -1);
				}
				
				if (fileDataId != null)
				{
					S3FileDataManager.Delete((Guid) fileDataId);
				}
			}
			catch (Exception ex)
			{
				CallEntryManager.ClassTrace.TraceError("DeleteVoiceMessage", $"Deleting voice message with userid: {message.UserId} callId: {message.CallId} failed: {ex.Message}");
			}
		}

		public override string ToString()
		{
			return $"{nameof(VoiceMessagesDeleteAction)}: {m_UserID}";
		}
	}
}
