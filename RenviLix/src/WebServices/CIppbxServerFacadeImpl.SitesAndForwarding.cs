/*
 * Web-service operations for a user's parallel-call numbers, connected sites and sync ports,
 * possible hits for a dialled number, voicemail counters and call-forwarding settings. Almost
 * every operation follows the same shape: it records the call with SDiagnostics, asserts the
 * caller's role, works through a data manager or data adapter, and turns any exception into a
 * FaultException<TException>. GetNumberPossibleHits is the one operation that asserts no role. The
 * write operations collect changes in a UserChangeLog and write it. They notify listeners only
 * when something changed. The forwarding setters first call CheckForforwardingEnabled, so a
 * blocked user gets no change at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Detection.Partials;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.Messages;
using RenviLix.Server.PhonebookManager;
using RenviLix.Server.SyncManager;
using RenviLix.Transport.IppbxServer;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebSockets;

namespace RenviLix.WebServices
{
	public partial class CIppbxServerFacadeImpl : IIppbxServerFacade
	{
		/// <summary>
		/// Makes the user's stored parallel-call numbers match Numbers: numbers in both are kept,
		/// new ones become rows and stored ones not requested are deleted. For example, stored
		/// {A,B} and Numbers {B,C} keeps B, adds C and deletes A.
		/// </summary>
		public void SetUserParallelCalls(int UserID, string[] Numbers)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetUserParallelCalls",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				// A zero user id fails before the role check, and the catch below turns it into a
				// fault like any other error.
				if (UserID == 0)
					throw new SSystemException("Missing valid user context");

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				// Holds stored rows keyed by number. Only the first stored row for a number is
				// tracked, so any later row with the same number is neither kept nor deleted.
				var entries = new Dictionary<string, DataSetPhoneClient.ParallelCallsRow>();
				var dm = new DMPhoneClient();
				var ds = new DataSetPhoneClient();
				dm.fillDataSetWithUserParallelCalls(ds, UserID);
				var log = new UserChangeLog();
				// The change detector is created from the dataset before any row is added or
				// deleted.
				var changeDetection = new ParallelCallChangeDetection(ds, log);

				List<string> handledNumbers;
				List<int> entryIdsToDelete;

				foreach (DataSetPhoneClient.ParallelCallsRow entry in ds.ParallelCalls.Rows)
				{
					if (!entries.ContainsKey(entry.Number))
						entries.Add(entry.Number, entry);
				}

				handledNumbers = new List<string>();
				// A requested number that is not stored is added once for every time it appears in
				// Numbers. A null Numbers throws here and ends as a fault.
				foreach (string num in Numbers)
				{
					if (entries.ContainsKey(num))
						handledNumbers.Add(num);
					else
						ds.ParallelCalls.AddParallelCallsRow(UserID, num);
				}

				// After this step, entries holds just the stored numbers the caller no longer
				// wants.
				foreach (string num in handledNumbers)
					entries.Remove(num);

				entryIdsToDelete = new List<int>();
				foreach (DataSetPhoneClient.ParallelCallsRow row in entries.Values)
				{
					// The EntryID is read before Delete, because ADO.NET does not allow reading
					// the current values of a deleted row.
					entryIdsToDelete.Add(row.EntryID);
					row.Delete();
				}

				// The rows are saved first, then change detection gets the deleted ids, then the
				// log is written. The deleted rows can no longer report their ids, so the detector
				// needs the list.
				dm.updateDataSetWithUserParallelCalls(ds);
				changeDetection.DetectChanges(ds, entryIdsToDelete);
				log.WriteChangeLog();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetUserParallelCalls", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the sync-ports view of connected sites as an enumeration built from a freshly
		/// filled dataset.
		/// </summary>
		public TSyncPortsViewEnum GetSyncPortsView()
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetSyncPortsView",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DMSyncManager dm = new DMSyncManager();
				DataSetSyncManager ds = new DataSetSyncManager();
				dm.fillDataSetWithConnectedSitesAndSyncPortsView(ds, true);

				TSyncPortsViewEnum enm = new TSyncPortsViewEnum(ds);
				// The dataset is cleared and disposed only after TSyncPortsViewEnum has been built
				// from it.
				ds.Clear();
				ds.Dispose();
				return enm;
			}
			catch (SArgumentException e)
			{
				// Argument errors are traced as warnings, and all other errors as errors. Both
				// kinds still reach the caller as faults.
				ClassTrace.TraceWarning("GetSyncPortsView", "{0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetSyncPortsView", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns the local site id from the sync manager after the usual diagnostics and role
		/// check.
		/// </summary>
		public int GetThisSiteID()
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetThisSiteID",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DMSyncManager dm = new DMSyncManager();
				return dm.GetLocalSiteID();
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetThisSiteID", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Loads the connected-site list and returns the first entry whose SiteGUID equals
		/// siteGuid, or null if none matches.
		/// </summary>
		public TConnectedSiteEnum.TConnectedSiteEntry GetConnectedSiteBySiteGuid(Guid siteGuid)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetConnectedSiteBySiteGuid",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DataSetSyncManager DsConnectedSites = new DataSetSyncManager();
				DMSyncManager dm = new DMSyncManager();
				// Uses the same fill arguments as GetConnectedSites, with 0 in the site-id
				// position, and filters by GUID in memory below.
				dm.fillDataSetWithConnectedSites(DsConnectedSites, 0, false, true, false);

				// This is a linear scan, so the cost grows with the number of connected sites.
				for (int i = 0; i < DsConnectedSites.ConnectedSites.Count; i++)
					if (DsConnectedSites.ConnectedSites[i].SiteGUID.Equals(siteGuid))
						return new TConnectedSiteEnum.TConnectedSiteEntry(DsConnectedSites.ConnectedSites[i], false);

				return null;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetConnectedSiteBySiteGuid", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Loads connected sites for siteId and returns only the first row. It returns null when
		/// the fill yields no rows.
		/// </summary>
		public TConnectedSiteEnum.TConnectedSiteEntry GetConnectedSiteBySiteId(int siteId)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetConnectedSiteBySiteId",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DataSetSyncManager DsConnectedSites = new DataSetSyncManager();
				DMSyncManager dm = new DMSyncManager();
				dm.fillDataSetWithConnectedSites(DsConnectedSites, siteId, false, true, false);

				if (DsConnectedSites.ConnectedSites.Count > 0)
					return new TConnectedSiteEnum.TConnectedSiteEntry(DsConnectedSites.ConnectedSites[0], false);

				return null;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetConnectedSiteBySiteId", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Returns every connected site from the fill as a TConnectedSiteEnum.
		/// </summary>
		public TConnectedSiteEnum GetConnectedSites()
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetConnectedSites",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				DataSetSyncManager DsConnectedSites = new DataSetSyncManager();
				DMSyncManager dm = new DMSyncManager();
				dm.fillDataSetWithConnectedSites(DsConnectedSites, 0, false, true, false);

				TConnectedSiteEnum enm = new TConnectedSiteEnum(DsConnectedSites, false);
				return enm;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("GetConnectedSites", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Counts how many public, internal, mobile and external numbers could match number, and
		/// whether one matches exactly. There is no role assertion here.
		/// </summary>
		public TNumberPossibleHitsResult GetNumberPossibleHits(string number, bool searchPublicNumbers,
			bool searchInternalNumbers, bool searchMobileNumbers, bool searchExternalNumbers)
		{
			// The check on TraceVerbose skips formatting the message unless verbose tracing is on.
			if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceVerbose("GetNumberPossibleHits",
				"Number: {0}, SearchPublicNumbers: {1}, SearchInternalNumbers: {2}, SearchMobileNumbers: {3}, SearchExternalNumbers: {4}",
				number, searchPublicNumbers, searchInternalNumbers, searchMobileNumbers, searchExternalNumbers);

			// A null or empty number returns all-zero counts with no exact match. It never reaches
			// the database or the diagnostics counter.
			if (string.IsNullOrEmpty(number))
				return new TNumberPossibleHitsResult(0, 0, 0, 0, false);

			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "GetNumberPossibleHits",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);

				DMIppbxServer dm = new DMIppbxServer();
				DataSetIppbxServer ds = new DataSetIppbxServer();

				dm.fillDataSetWithNumberPossibleHits(ref ds, number, searchPublicNumbers,
					searchInternalNumbers, searchMobileNumbers, searchExternalNumbers);

				// The query must yield exactly one summary row. Zero or several rows throw, and
				// the catch below turns that into a fault.
				if (ds.NumberPossibleHits.Rows.Count != 1)
					throw new Exception("Invalid row count returned (!=1). SQL Query returns an invalid result.");

				DataSetIppbxServer.NumberPossibleHitsRow row = (DataSetIppbxServer.NumberPossibleHitsRow)ds.NumberPossibleHits.Rows[0];
				TNumberPossibleHitsResult result = new TNumberPossibleHitsResult(row.PublicNumberHits,
					row.InternalNumberHits, row.MobileNumberHits, row.ExternalNumberHits, row.IsExactMatch);

				if (ClassTrace.TraceSwitch.TraceVerbose) ClassTrace.TraceVerbose("GetNumberPossibleHits",
					"Matches found for public numbers: {0}, internal numbers: {1}, mobile numbers: {2}, external numbers: {3}, exact match found: {4}",
					result.m_PublicNumberHits, result.m_InternalNumberHits, result.m_MobileNumberHits,
					result.m_ExternalNumberHits, result.m_IsExactMatch);

				return result;
			}
			catch (Exception e)
			{
				// The whole exception is traced here, not just its message as in the other
				// operations.
				ClassTrace.TraceException(e, true);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Blocks forwarding changes when the user's EnableForwardings value is present and equals
		/// 0. For example, 0 throws NOT_AUTHORIZED with the user's name, 1 passes, and a missing
		/// entry passes with only a warning.
		/// </summary>
		internal static void CheckForforwardingEnabled(int userId)
		{
			var functionalPermission = new UserProfileDataAdapter().GetKeyValuePairs(userId, UserProfileDataAdapter.KeyValuePairListName.Main, new[] { "EnableForwardings" }).FirstOrDefault();

			if (functionalPermission != null
				&& functionalPermission.ValueInt == 0
			)
			{
				throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NOT_AUTHORIZED, SMessageResources.ForwardingBlockedMemberGroup, ObjectNames.GetUserName(userId));
			}
			if (functionalPermission == null)
			{
				ClassTrace.TraceWarning(nameof(CheckForforwardingEnabled), "Functional permission 'EnableForwardings' of user {0} not set.", userId);
			}
		}

		/// <summary>
		/// Raises the user's new-voicemail count through the adapter and returns the new value. It
		/// also brings cached counts and listeners up to date.
		/// </summary>
		public int IncreaseVoicemail(int userID)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "IncreaseVoicemail",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				int NewVMCount = new UserDataAdapter().IncreaseVoicemail(userID);

				// get and alter the current event cache
				var eventCacheElement = UserMessageCounts.GetMessageCounts(userID, false);
				if (eventCacheElement != null)
				{
					eventCacheElement.NewVoicemails = NewVMCount;

					// One TMessageCount, flagged as a voicemail change, goes to both the change
					// manager and the push endpoint.
					var counts = new TMessageCount { NumMessages = eventCacheElement, VoiceMailChanged = true };
					ChangeManager.NotifyMessageCountChanged(userID, counts);
					PushNotificationEndpoint.NotifyMessageCountChanged(userID, counts);
				}

				// The user enum detector is told the new count whether or not a cache entry
				// existed.
				UserEnumChangeDetector.OnChangeVoicemailCounter(userID, NewVMCount);

				return NewVMCount;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("IncreaseVoicemail", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Works like IncreaseVoicemail, except the adapter sets the count from number. The method
		/// returns the count the adapter reports, which then drives the cache and notifications.
		/// </summary>
		public int SetNewVoicemailNum(int userID, int number)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetNewVoicemailNum",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

				int NewVMCount = new UserDataAdapter().SetNewVoicemailNum(userID, number);

				// get and alter the current event cache
				var eventCacheElement = UserMessageCounts.GetMessageCounts(userID, false);
				if (eventCacheElement != null)
				{
					eventCacheElement.NewVoicemails = NewVMCount;

					var counts = new TMessageCount { NumMessages = eventCacheElement, VoiceMailChanged = true };
					ChangeManager.NotifyMessageCountChanged(userID, counts);
					PushNotificationEndpoint.NotifyMessageCountChanged(userID, counts);
				}

				UserEnumChangeDetector.OnChangeVoicemailCounter(userID, NewVMCount);

				return NewVMCount;
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetNewVoicemailNum", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Turns the default forwarding on or off. It requires admin roles and needs forwarding to
		/// be allowed for the user.
		/// </summary>
		public void SetDefaultForwardingEnabled(int userID, bool value)
		{
			try
			{
				StopWatch sw = new StopWatch();
				SDiagnostics.OnCallReceived(ClassTrace, "SetDefaultForwardingEnabled",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);

				ClassTrace.TraceInfo("SetDefaultForwardingEnabled", "( userID: {0}, value: {1})", userID, value);

				// The permission check runs before the change log is created, so a blocked user
				// causes no write.
				CheckForforwardingEnabled(userID);

				UserChangeLog changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
				// The adapter reports each actual change through the callback into changeLog, and
				// returns the user's resulting forwarding configuration.
				var config = new UserForwardingDataAdapter().SetDefaultForwardingEnabled(userID, value, info => changeLog.Add(info));

				// An empty change log means nothing changed: no log is written and no notification
				// or sync happens.
				if (changeLog.Count > 0)
				{
					changeLog.WriteChangeLog();

					//Notify all connected clients about changed data.
					ForwardingChangeDetection.NotifyChanges(config);
					ClassTrace.TraceInfo("SetDefaultForwardingEnabled", "Presence data changed PresenceManager will be informed");

					// Beyond client notification, a sync update is queued and the phonebook is
					// marked dirty. The user's data action is then enqueued with enabled taken as
					// DefaultFwd greater than 0 and a null number sent as an empty string.
					SyncManager.EnqueueSendUpdateMessage();
					PhonebookManager.SetDirty(false);

					SyncManager.AddAction(new SyncManager.UpdateUserDataAction(config.UserId, (LoginDeviceType)config.LoginDeviceType, config.DefaultFwd > 0, config.DefaultFwdNum ?? string.Empty));
				}
				ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", sw.Stop().TotalMilliseconds);
			}
			catch (SSecurityAccessException fe)
			{
				// Authorization failures, including a blocked user, are traced as warnings. Any
				// other error is traced in full.
				ClassTrace.TraceWarning("SetDefaultForwardingEnabled", "Failed with {0}", fe.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(fe));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetDefaultForwardingEnabled", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Sets the default forwarding number through the same pipeline as
		/// SetDefaultForwardingEnabled. This includes the sync update, the phonebook dirty flag and
		/// the user data action when anything changed.
		/// </summary>
		public void SetDefaultForwardingNumber(int userID, string number)
		{
			try
			{
				StopWatch sw = new StopWatch();
				SDiagnostics.OnCallReceived(ClassTrace, "SetDefaultForwardingNumber",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);
				ClassTrace.TraceInfo("SetDefaultForwardingNumber", "( userID: {0}, number: {1})", userID, number);

				CheckForforwardingEnabled(userID);

				UserChangeLog changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
				var config = new UserForwardingDataAdapter().SetDefaultForwardingNumber(userID, number, info => changeLog.Add(info));

				if (changeLog.Count > 0)
				{
					changeLog.WriteChangeLog();

					//Notify all connected clients about changed data.
					ForwardingChangeDetection.NotifyChanges(config);
					ClassTrace.TraceInfo("SetDefaultForwardingEnabled", "Presence data changed PresenceManager will be informed");

					SyncManager.EnqueueSendUpdateMessage();
					PhonebookManager.SetDirty(false);

					SyncManager.AddAction(new SyncManager.UpdateUserDataAction(config.UserId, (LoginDeviceType)config.LoginDeviceType, config.DefaultFwd > 0, config.DefaultFwdNum ?? string.Empty));
				}
				ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", sw.Stop().TotalMilliseconds);
			}
			catch (SSecurityAccessException fe)
			{
				ClassTrace.TraceWarning("SetDefaultForwardingNumber", "Failed with {0}", fe.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(fe));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetDefaultForwardingNumber", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Turns forward-on-busy on or off. When something changed, it writes the change log and
		/// notifies clients only. No sync action is queued and the phonebook is not marked dirty.
		/// </summary>
		public void SetForwardOnBusyEnabled(int userID, bool value)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetForwardOnBusyEnabled",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				StopWatch sw = new StopWatch();

				// The parameters are traced before the role check, so rejected calls also show up
				// in the info trace.
				ClassTrace.TraceInfo("SetForwardOnBusyEnabled", "( userID: {0}, value: {1})", userID, value);

				SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);

				CheckForforwardingEnabled(userID);

				UserChangeLog changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
				var config = new UserForwardingDataAdapter().SetForwardOnBusyEnabled(userID, value, info => changeLog.Add(info));

				if (changeLog.Count > 0)
				{
					changeLog.WriteChangeLog();

					//Notify all connected clients about changed data.
					ForwardingChangeDetection.NotifyChanges(config);
				}
				ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", sw.Stop().TotalMilliseconds);
			}
			catch (SSecurityAccessException fe)
			{
				ClassTrace.TraceWarning("SetForwardOnBusyEnabled", "Failed with {0}", fe.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(fe));
			}
			catch (Exception e)
			{
				ClassTrace.TraceError("SetForwardOnBusyEnabled", "Failed with {0}", e.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}

		/// <summary>
		/// Sets the forward-on-busy number. It follows the same steps as SetForwardOnBusyEnabled:
		/// role check, forwarding permission check, adapter change with log callback, then log
		/// write and client notification only when something changed.
		/// </summary>
		public void SetForwardOnBusyNumber(int userID, string number)
		{
			try
			{
				SDiagnostics.OnCallReceived(ClassTrace, "SetForwardOnBusyNumber",
					SPerformanceCounterManager.CounterName.OnGenericCallCount, false);
				StopWatch sw = new StopWatch();
				ClassTrace.TraceInfo("SetForwardOnBusyNumber", "( userID: {0}, number: {1})", userID, number);

				SWSSecurityManager.AssertCallingPrincipalRole(adminRoles);

				CheckForforwardingEnabled(userID);

				UserChangeLog changeLog = new UserChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
				var config = new UserForwardingDataAdapter().SetForwardOnBusyNumber(userID, number, info => changeLog.Add(info));

				if (changeLog.Count > 0)
				{
					changeLog.WriteChangeLog();

					//Notify all connected clients about changed data.
					ForwardingChangeDetection.NotifyChanges(config);
				}
				ClassTrace.TraceInfo("SetForwardOnNoAnswerEnabled", "done in {0} ms", sw.Stop().TotalMilliseconds);
			}
			catch (SSecurityAccessException fe)
			{
				ClassTrace.TraceWarning("SetForwardOnBusyNumber", "Failed with {0}", fe.Message);
				throw new FaultException<TException>(SSoapException.CreateTException(fe));
			}
			catch (Exception e)
			{
				// Here the full exception is traced as well, which SetForwardOnBusyEnabled does
				// not do.
				ClassTrace.TraceError("SetForwardOnBusyNumber", "Failed with {0}", e.Message);
				ClassTrace.TraceException(e, true);
				throw new FaultException<TException>(SSoapException.CreateTException(e));
			}
		}
	}
}
