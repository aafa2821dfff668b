using System;
using System.Collections.Generic;

using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller;

using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;

using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;
using RenviLix.Transport.InternalNumbers;
using RenviLix.WebSockets;

namespace RenviLix.ChangeManagement.Detection
{
	/// <summary>
	/// This class uses a collection of detector classes
	/// to determine the changes in a group of internal numbers.
	/// The constructors create each detector, which at construction time
	/// records the initial state in the detector classes by
	/// creating transport objects for each.
	/// When the detectChanges method is called, the first call
	/// populates the database in the detector object with the initial
	/// 'before' transport objects, the second call compares whatever data
	/// is supplied, and records the differences to the log file.
	/// </summary>
	public class InternalNumberEnumChangeDetector
	{
		static STraceInfo ClassTrace = new STraceInfo(TraceModules.CONFIG_DATA_WS_DATA_ACCESS, typeof(InternalNumberEnumChangeDetector));
		InternalNumberChangeDetection internalNumber = null;
		PublicNumberChangeDetection publicNumber = null;
		InternalNumberEnumChangeLog changeLog = null;

		// Since these objects are loaded dynamically in the consumer classes
		// call the static method first to ensure class loading and registering
		// a change handler.
		public static TInternalNumber GetConfig(DataSetInternalNumbers.InternalNumbersRow numberRow)
		{
			return InternalNumberChangeDetection.getConfig(numberRow);
		}

		/// <summary>
		/// Logs and notifies the removal of a single number without building a detector; the true
		/// flag marks it as deleted.
		/// </summary>
		public static void OnDeleteNumber(TInternalNumber number)
		{
			InternalNumberEnumChangeLog log = new InternalNumberEnumChangeLog();
			log.LogInternalRemoved(number, null);

			// The change log is written after the notification is sent, so a failing notify leaves
			// the removal unlogged.
			ChangeManager.NotifyInternalNumberChanged(number.InternalNumberID, number, true, false);

			log.WriteChangeLog();
		}
		/// <summary>
		/// GetConfig is called twice, so the log entry and the notification each get their own
		/// transport object built from the same row.
		/// </summary>
		public static void OnCreateNumber(DataSetInternalNumbers.InternalNumbersRow number)
		{
			InternalNumberEnumChangeLog log = new InternalNumberEnumChangeLog();
			log.LogInternalAdded(GetConfig(number), null);
			ChangeManager.NotifyInternalNumberChanged(number.InternalNumberID, GetConfig(number), false, true);
			log.WriteChangeLog();
		}

		/// <summary>
		/// This is constructed with a TInternalNumberEnum that contains
		/// the 'before' state of the objects the detectors are interested in.
		/// </summary>
		/// <param name="tEnum"></param>
		public InternalNumberEnumChangeDetector(DataSetInternalNumbers ds, TInternalNumberEnum tEnum)
		{
			changeLog = new InternalNumberEnumChangeLog();
			StopWatch stopWatch = new StopWatch();
			internalNumber = new InternalNumberChangeDetection(ds, tEnum, changeLog);
			publicNumber = new PublicNumberChangeDetection(ds, tEnum, changeLog);
			stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
		}

		/// <summary>
		/// Single-entry form: the number detector keeps only the row, while the public number
		/// detector also takes the matching enum entry.
		/// </summary>
		public InternalNumberEnumChangeDetector(DataSetInternalNumbers.InternalNumbersRow numberRow, TInternalNumberEnum.TInternalNumberEntry tEntry)
		{
			changeLog = new InternalNumberEnumChangeLog();
			internalNumber = new InternalNumberChangeDetection(numberRow, changeLog);
			publicNumber = new PublicNumberChangeDetection(numberRow, tEntry, changeLog);
		}

		/// <summary>
		/// The main method is called after the new 'after' state of a collection
		/// of internal numbers is loaded, to detect, log and record config changes
		/// using the change detectors, whose change results
		/// are recorded in the change log, which at the end
		/// of all detector runs is output to the log file.
		/// </summary>
		/// <param name="ds"></param>
		public void DetectChanges(DataSetInternalNumbers ds)
		{
			StopWatch stopWatch = new StopWatch();
			internalNumber.DetectChanges(ds);
			publicNumber.DetectChanges(ds);
			stopWatch.Stop(ClassTrace, "DetectChanges", TimeSpan.FromMilliseconds(200));

			// Log the changes
			changeLog.WriteChangeLog();

			// Runs after the log is written and only reads the changed user and group sets
			// collected by the detectors in this call.
			checkAdditionalNotifies();
		}

		/// <summary>
		/// Intended for instances made with the single-row constructor, matching the per-row state
		/// captured there.
		/// </summary>
		public void DetectChanges(DataSetInternalNumbers.InternalNumbersRow numberRow)
		{
			internalNumber.DetectChanges(numberRow);
			publicNumber.DetectChanges(numberRow);

			// Log the changes
			changeLog.WriteChangeLog();

			checkAdditionalNotifies();
		}

		private void checkAdditionalNotifies()
		{
			// A HashSet is used so a user reached both directly and through one or more groups is
			// notified only once.
			HashSet<int> usersToNotify = new HashSet<int>();
			if (internalNumber != null)
			{
				foreach (var userId in internalNumber.UsersWithChangedInternal)
				{
					usersToNotify.Add(userId);
				}
				// The data adapter is created only when at least one group changed, which avoids a
				// group lookup on runs with no group changes.
				if (internalNumber.GroupsWithChangedInternal.Count > 0)
				{
					MobileClientDataAdapter dataAdapter = new MobileClientDataAdapter();
					foreach (var groupId in internalNumber.GroupsWithChangedInternal)
					{
						var userIds = dataAdapter.GetUsersInGroup(groupId);
						foreach (var userId in userIds)
							usersToNotify.Add(userId);
					}
				}
			}
			if (publicNumber != null)
			{
				foreach (var userId in publicNumber.UsersWithChangedPublic)
				{
					usersToNotify.Add(userId);
				}
				if (publicNumber.GroupsWithChangedPublic.Count > 0)
				{
					MobileClientDataAdapter dataAdapter = new MobileClientDataAdapter();
					foreach (var groupId in publicNumber.GroupsWithChangedPublic)
					{
						var userIds = dataAdapter.GetUsersInGroup(groupId);
						foreach (var userId in userIds)
							usersToNotify.Add(userId);
					}
				}
			}
			// Each user gets two messages: a numbers push and a client data update that reloads
			// only the references of the "default" list.
			foreach (var userId in usersToNotify)
			{
				PushNotificationEndpoint.NotifyNumbers(userId);
                UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
                {
                    ContainedClientDataUpdateTypes = UserClientDataUpdateType.References,
                    UserId = userId,
                    ReloadContent = ReloadContent.OnlyReferences,
                    ListName = "default"
                });
            }
		}

		public bool IsPhonebookReloadRequired
		{
			get
			{
				return changeLog.ReloadPhoneBookRequired;
			}
		}
	} // End of Class
}
