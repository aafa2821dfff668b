/*
 * Keeps Teams direct-routing public numbers in step with their provisioning tasks. Database views
 * from ProvisioningTasksDataAdapter show which numbers need an assign or remove task, and those
 * tasks are then handed to ProvisioningTasks.Instance.ProcessTasks. In memory, a cache of
 * provisioned Teams users keyed by user id is kept next to one regless presence publication per
 * user, and those publications are sent through SyncManager. A single timer periodically compares
 * cloud users from CentralizedServicesApi with the database, queues corrective tasks and
 * republishes the device registrations. One ReaderWriterLockSlim guards the cache and also keeps
 * two task-adding runs from overlapping.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server.Licensing;
using RenviLix.Server.Monitoring;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.ProvisioningTasks.Model;
using RenviLix.Server.SyncManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace RenviLix.Server.ProvisioningTasks
{
	/// <summary>
	/// All members are static, so the lock, cache, timer and counter are shared across the whole
	/// process.
	/// </summary>
	internal class PublicNumberProvisioningTasks
	{
		internal static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.IXTENEXProvisioningTasks, typeof(global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks));

		/// <summary>
		/// Guards both dictionaries and the initialized flag.
		/// InternalAddMissingPublicNumberProvisioningTasks also takes it as a write lock, but with
		/// a one-second timeout, so a task-adding run never overlaps a cache update.
		/// </summary>
		private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

		/// <summary>
		/// Provisioned Teams users keyed by user id. LoadTeamsDirectRoutingUserList fills it in
		/// full, and OnPublicNumberProvisioningTaskChanged updates it one task at a time.
		/// </summary>
		private static readonly Dictionary<int, TeamsDirectRoutingUserInfo> _teamsDirectRoutingUsersList = new Dictionary<int, TeamsDirectRoutingUserInfo>();

		/// <summary>
		/// Holds one regless publication per cached user, under the same keys as the user list. The
		/// timer resends them to keep the device registration valid, and a publication sent with
		/// zero validity withdraws the registration.
		/// </summary>
		private static readonly Dictionary<int, TRegLessPublication> _teamsDirectDeviceRegistrations = new Dictionary<int, TRegLessPublication>();

		/// <summary>
		/// While false, GetTeamsDirectRoutingUserList reloads from the database. Only a completed
		/// load sets it to true, and ClearTeamsDirectRoutingUserList sets it back to false.
		/// </summary>
		private static bool _teamsUserListInitialized = false;

		/// <summary>
		/// A one-shot timer (AutoReset false) created on the first StartTimer call. Each Elapsed
		/// run re-arms it after its work is done.
		/// </summary>
		private static System.Timers.Timer _timer = null;

		/// <summary>
		/// Created lazily in WritePerformanceCounterValue. It is checked for null again after
		/// creation, so a creation that yields null simply skips the update.
		/// </summary>
		private static PerformanceCounter _performanceCounterMsTeamsUsersConfigured = null;

		/// <summary>
		/// Stops the timer if it exists, then re-arms it. With a null timeSpan, an existing timer
		/// keeps its current interval. A newly created timer falls back to 2000 minutes plus
		/// SRandom.Next(60) minutes, so a draw of 30 gives 2030 minutes. The 5-minutes-plus-random
		/// value in the initializer is overwritten below before the first Start.
		/// </summary>
		private static void StartTimer(TimeSpan? timeSpan)
		{
			if (_timer != null)
			{
				// Reusing the current interval lets callers that pass null, such as
				// PublicateReglessDevices, restart the timer without resetting its schedule to the
				// default.
				if (!timeSpan.HasValue)
				{
					timeSpan = TimeSpan.FromMilliseconds(_timer.Interval);
				}
				_timer.Stop();
			}
			if (_timer == null)
			{
				_timer = new System.Timers.Timer
				{
					AutoReset = false,
					Interval = TimeSpan.FromMinutes(5 + SRandom.GetRandom().Next(1600)).TotalMilliseconds
				};
				// The handler captures the timeSpan of the call that created the timer. Later
				// StartTimer calls change the interval, but they do not change this captured
				// value.
				_timer.Elapsed += delegate
				{
					// Reconciliation with the cloud runs first, then the publications are resent.
					// PublicateReglessDevices calls StartTimer(null) itself, and the two lines
					// after it then set the interval again and restart the timer.
					ValidateProvisioningState();
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.PublicateReglessDevices();
					// The next run comes after the captured span, or after 2000 minutes plus a
					// random 0-59 range from SRandom.Next(60) when no span was given.
					_timer.Interval = (timeSpan ?? TimeSpan.FromMinutes(2000 + SRandom.GetRandom().Next(60))).TotalMilliseconds;
					_timer.Start();
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("StartTimer", $"Next run at {DateTime.Now.AddMilliseconds(_timer.Interval)}.");
				};
			}
			// This applies to both a new and a restarted timer. A 10-minute span, for example,
			// puts the first run 600000 ms away.
			_timer.Interval = (timeSpan ?? TimeSpan.FromMinutes(2000 + SRandom.GetRandom().Next(60))).TotalMilliseconds;
			_timer.Start();
			global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("StartTimer", $"Timer started. First run at {DateTime.Now.AddMilliseconds(_timer.Interval)}.");
		}

		/// <summary>
		/// Public entry point for scheduling validation with an explicit delay. If this call
		/// creates the timer, the same span also becomes the repeat interval.
		/// </summary>
		public static void StartTimerForValidateProvisioningState(TimeSpan timeSpan)
		{
			StartTimer(timeSpan);
		}

		/// <summary>
		/// Returns at once; the work runs on a thread-pool task. Exceptions are caught and traced
		/// inside, so nothing is observed by the caller.
		/// </summary>
		public static void AddMissingPublicNumberProvisioningTasks()
		{
			Task.Run(delegate
			{
				InternalAddMissingPublicNumberProvisioningTasks();
			});
		}

		/// <summary>
		/// Cleans up abandoned tasks first, then decides on a task for each number the adapter
		/// flags. Task processing starts only if either list had entries. After that the change log
		/// is written and the performance counter is refreshed.
		/// </summary>
		private static void InternalAddMissingPublicNumberProvisioningTasks()
		{
			global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", "Starting...");
			// Doubles as a run guard. A concurrent run, or a reader holding the lock for more than
			// one second, makes this call return without doing any work.
			if (!_lock.TryEnterWriteLock(1000))
			{
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", "Another thread is already adding provisioning tasks. Skipping this run.");
				return;
			}
			try
			{
				// Entries are attributed to "System" and written once at the end, and only if
				// there are any.
				ChangeLog changeLog = new ChangeLog("System");
				ProvisioningTasksDataAdapter provisioningTasksDataAdapter = new ProvisioningTasksDataAdapter();
				// Without the platform nothing is queued, and the finally block still releases the
				// lock.
				if (!provisioningTasksDataAdapter.IsAudioCodesLivePlatformConfigured())
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", "Stopped no AudioCodes Live Platform configured.");
					return;
				}
				// Abandoned tasks are handled before the per-number pass, and both passes share
				// the same adapter instance.
				List<AbandonedPublicNumberProvisioningTask> abandonedNumberProvisioningTasks = provisioningTasksDataAdapter.GetAbandonedNumberProvisioningTasks();
				foreach (AbandonedPublicNumberProvisioningTask abandonedTask in abandonedNumberProvisioningTasks)
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ProcessAbandonedTask(abandonedTask, provisioningTasksDataAdapter);
				}
				List<PublicNumberProvisioningViewEntry> publicNumbersRequiringAttention = provisioningTasksDataAdapter.GetPublicNumbersRequiringAttention();
				foreach (PublicNumberProvisioningViewEntry viewEntry in publicNumbersRequiringAttention)
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ProcessPublicNumber(viewEntry, provisioningTasksDataAdapter, changeLog);
				}
				// Processing starts whenever either list was non-empty, even if
				// ProcessPublicNumber decided that no task was needed for every entry.
				if (abandonedNumberProvisioningTasks.Any() || publicNumbersRequiringAttention.Any<PublicNumberProvisioningViewEntry>())
				{
					ProvisioningTasks.Instance.ProcessTasks();
				}
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", "Done");
				if (changeLog.Count > 0)
				{
					changeLog.WriteChangeLog();
				}
				// The counter is refreshed only when the run succeeds; an exception thrown earlier
				// skips it.
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.WritePerformanceCounterValue(provisioningTasksDataAdapter);
			}
			catch (Exception ex)
			{
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("AddMissingPublicNumberProvisioningTasks", "An error occurred while adding missing provisioning tasks for public numbers. ex: " + ex.Message);
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceException(ex);
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Sets the Teams-user counter to the number of provisioned public numbers stored in the
		/// database.
		/// </summary>
		private static void WritePerformanceCounterValue(ProvisioningTasksDataAdapter da)
		{
			if (_performanceCounterMsTeamsUsersConfigured == null)
			{
				_performanceCounterMsTeamsUsersConfigured = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.Number_of_MsTeams_Users_configured);
			}
			if (_performanceCounterMsTeamsUsersConfigured != null)
			{
				_performanceCounterMsTeamsUsersConfigured.RawValue = da.GetProvisionedPublicNumberCount();
			}
		}

		/// <summary>
		/// Loads from the database on first use, then returns a new list of the cached values,
		/// copied under a read lock. Callers can enumerate the result while the cache keeps
		/// changing.
		/// </summary>
		public static List<TeamsDirectRoutingUserInfo> GetTeamsDirectRoutingUserList()
		{
			if (!_teamsUserListInitialized)
			{
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.LoadTeamsDirectRoutingUserList();
			}
			_lock.EnterReadLock();
			try
			{
				return _teamsDirectRoutingUsersList.Values.ToList();
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Sends a removal notice for every cached user (second argument true = removed, third
		/// false = not added, matching the flag order in OnPublicNumberProvisioningTaskChanged). It
		/// then withdraws all device registrations and marks the cache for reload on the next read.
		/// </summary>
		public static void ClearTeamsDirectRoutingUserList()
		{
			_lock.EnterWriteLock();
			try
			{
				foreach (TeamsDirectRoutingUserInfo info in _teamsDirectRoutingUsersList.Values)
				{
					ChangeManager.NotifyMsTeamsDirectRoutingUser(new TeamsDirectRoutingUserInfo
					{
						Number = info.Number,
						UserId = info.UserId
					}, true, false);
				}
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClearDeviceRegistratons();
				_teamsDirectRoutingUsersList.Clear();
				_teamsUserListInitialized = false;
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Both callers already hold the write lock. Every publication gets zero validity, the
		/// whole set is queued as one SyncManager batch, the count goes to SystemHealth, and the
		/// map is emptied. With an empty map, an empty batch and a count of 0 are still sent.
		/// </summary>
		private static void ClearDeviceRegistratons()
		{
			foreach (TRegLessPublication publication in _teamsDirectDeviceRegistrations.Values)
			{
				publication.PeriodOfValidity = TimeSpan.Zero;
			}
			RenviLix.Server.SyncManager.SyncManager.AddAction(new RenviLix.Server.SyncManager.SyncManager.AddManyRegLessPresencePublicationsAction(_teamsDirectDeviceRegistrations.Values.ToArray<TRegLessPublication>()));
			SystemHealth.OnPostManyPresencePublications(_teamsDirectDeviceRegistrations.Count);
			_teamsDirectDeviceRegistrations.Clear();
		}

		/// <summary>
		/// The database query runs before the write lock is taken, so readers are blocked only
		/// while the cache is swapped. Two rows with the same UserId make ToDictionary throw before
		/// any state changes, and the flag stays false.
		/// </summary>
		private static void LoadTeamsDirectRoutingUserList()
		{
			Dictionary<int, TeamsDirectRoutingUserInfo> dictionary = new ProvisioningTasksDataAdapter().GetProvisionedPublicNumbers().ToDictionary((PublicNumberProvisioningViewEntry x) => x.UserId, (PublicNumberProvisioningViewEntry x) => new TeamsDirectRoutingUserInfo
			{
				Number = x.Number,
				UserId = x.UserId
			});
			_lock.EnterWriteLock();
			try
			{
				// Old registrations are withdrawn with zero validity before the rebuild, so users
				// no longer provisioned lose their device entry. The rebuilt publications are not
				// sent here; the next PublicateReglessDevices sends them.
				_teamsDirectRoutingUsersList.Clear();
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClearDeviceRegistratons();
				foreach (KeyValuePair<int, TeamsDirectRoutingUserInfo> keyValuePair in dictionary)
				{
					_teamsDirectRoutingUsersList[keyValuePair.Key] = keyValuePair.Value;
					// Each user gets a publication valid for 3600 minutes (60 hours), with the
					// public number used as the device id.
					_teamsDirectDeviceRegistrations[keyValuePair.Key] = new TRegLessPublication
					{
						UserId = keyValuePair.Key,
						PublicationType = ERegLessPublicationType.TeamsAppDeviceRegistration,
						PeriodOfValidity = TimeSpan.FromMinutes(3600.0),
						CannotModifyLoginStatus = false,
						DeviceName = "DirectRouting",
						DeviceUuId = keyValuePair.Value.Number,
						Version = "1.0"
					};
				}
				_teamsUserListInitialized = true;
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Resends every current publication as one batch to renew its validity. It then re-arms
		/// the timer with its existing interval.
		/// </summary>
		public static void PublicateReglessDevices()
		{
			RenviLix.Server.SyncManager.SyncManager.AddAction(new RenviLix.Server.SyncManager.SyncManager.AddManyRegLessPresencePublicationsAction(_teamsDirectDeviceRegistrations.Values.ToArray<TRegLessPublication>()));
			SystemHealth.OnPostManyPresencePublications(_teamsDirectDeviceRegistrations.Count);
			global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.StartTimer(null);
		}

		/// <summary>
		/// Applies one task to the cache. A successful Teams task adds or replaces the user, and
		/// any other result removes it. Only a real addition (user not cached before) or a real
		/// removal notifies ChangeManager and sends a publication. Replacing an existing user
		/// silently updates the stored number, but not the publication's device id.
		/// </summary>
		public static void OnPublicNumberProvisioningTaskChanged(int taskId)
		{
			PublicNumberProvisioningViewEntry publicNumberProvisioningTask = new ProvisioningTasksDataAdapter().GetPublicNumberProvisioningTask(taskId);
			// An unknown task id leaves the cache and the publications unchanged.
			if (publicNumberProvisioningTask == null)
			{
				return;
			}
			_lock.EnterWriteLock();
			try
			{
				// flag means the user was removed and flag2 means the user was newly added; at
				// most one of them becomes true.
				bool flag = false;
				bool flag2 = false;
				TeamsDirectRoutingUserInfo teamsDirectRoutingUserInfo = null;
				if (publicNumberProvisioningTask.IsTeamsNumber && publicNumberProvisioningTask.TaskResult == ProvTaskResult.Success)
				{
					flag2 = !_teamsDirectRoutingUsersList.ContainsKey(publicNumberProvisioningTask.UserId);
					_teamsDirectRoutingUsersList[publicNumberProvisioningTask.UserId] = new TeamsDirectRoutingUserInfo
					{
						Number = publicNumberProvisioningTask.Number,
						UserId = publicNumberProvisioningTask.UserId
					};
					// Reads back the stored entry so that the notification carries the new number.
					teamsDirectRoutingUserInfo = _teamsDirectRoutingUsersList[publicNumberProvisioningTask.UserId];
				}
				else
				{
					// The info is read before Remove so the notification still has the removed
					// user's data. Removing a key that is not there returns false, so flag stays
					// false.
					_teamsDirectRoutingUsersList.TryGetValue(publicNumberProvisioningTask.UserId, out teamsDirectRoutingUserInfo);
					flag = _teamsDirectRoutingUsersList.Remove(publicNumberProvisioningTask.UserId);
				}
				// When either flag is true the info is non-null: the add branch has just stored
				// it, and a successful Remove implies TryGetValue found it.
				if ((teamsDirectRoutingUserInfo != null) & (flag2 || flag))
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("OnPublicNumberProvisioningTaskChanged", string.Format("Teams direct routing status changed for user {0} with number {1}, Added {2}, Removed {3}", new object[]
					{
						publicNumberProvisioningTask.UserId,
						publicNumberProvisioningTask.Number,
						flag2,
						flag
					}));
					ChangeManager.NotifyMsTeamsDirectRoutingUser(teamsDirectRoutingUserInfo, flag, flag2);
					TRegLessPublication requestData;
					// If no publication is stored, one is created and kept, even for a removal.
					// That way the zero-validity withdrawal below always has an object to send.
					if (!_teamsDirectDeviceRegistrations.TryGetValue(publicNumberProvisioningTask.UserId, out requestData))
					{
						requestData = new TRegLessPublication
						{
							UserId = publicNumberProvisioningTask.UserId,
							PublicationType = ERegLessPublicationType.TeamsAppDeviceRegistration,
							PeriodOfValidity = TimeSpan.FromMinutes(3600.0),
							CannotModifyLoginStatus = false,
							DeviceName = "DirectRouting",
							DeviceUuId = publicNumberProvisioningTask.Number,
							Version = "1.0"
						};
						_teamsDirectDeviceRegistrations[publicNumberProvisioningTask.UserId] = requestData;
					}
					// A removal sends zero validity to withdraw the device; an addition renews the
					// validity to 3600 minutes.
					requestData.PeriodOfValidity = (flag ? TimeSpan.Zero : TimeSpan.FromMinutes(3600.0));
					RenviLix.Server.SyncManager.SyncManager.AddAction(new RenviLix.Server.SyncManager.SyncManager.AddRegLessPresencePublicationAction(requestData));
					if (flag)
					{
						// The entry is dropped only after its withdrawal is queued, so the timer
						// does not resend it.
						_teamsDirectDeviceRegistrations.Remove(publicNumberProvisioningTask.UserId);
					}
				}
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Runs two passes over the database view keyed by number. First, a number present in the
		/// cloud whose view entry is not a complete Teams assignment gets a remove task. Second, a
		/// complete Teams entry whose number is missing from the cloud gets an assign task, if its
		/// last task was a remove or an aborted assign. Task processing then runs and the change
		/// log is written. Errors are only traced, and no lock is taken.
		/// </summary>
		public static void ValidateProvisioningState()
		{
			try
			{
				ProvisioningTasksDataAdapter provisioningTasksDataAdapter = new ProvisioningTasksDataAdapter();
				if (!provisioningTasksDataAdapter.IsAudioCodesLivePlatformConfigured())
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ValidateProvisioningState", "AudioCodes Live Platform is not configured.");
				}
				else
				{
					ChangeLog changeLog = new ChangeLog("Validation");
					using (CentralizedServicesApi centralizedServicesApi = new CentralizedServicesApi())
					{
						// The return value is not used.
						centralizedServicesApi.GetApiVersion();
						// .Result blocks until the query completes. A fault surfaces as an
						// AggregateException, which the first catch traces.
						List<AudioCodesUser> result = centralizedServicesApi.GetAudioCodesUsers(LicenseManager.InstanceId).Result;
						// Two view rows with the same number make ToDictionary throw, and this run
						// ends in the general catch.
						Dictionary<string, PublicNumberProvisioningViewEntry> dictionary = provisioningTasksDataAdapter.GetPublicNumbersProvisioningCompleteView().ToDictionary((PublicNumberProvisioningViewEntry x) => x.Number);
						// Cloud users without a public number are skipped, and cloud numbers
						// missing from the database view are ignored.
						foreach (AudioCodesUser audioCodesUser in from x in result
						where !string.IsNullOrEmpty(x.GetPublicNumber())
						select x)
						{
							PublicNumberProvisioningViewEntry publicNumberProvisioningViewEntry;
							if (dictionary.TryGetValue(audioCodesUser.GetPublicNumber(), out publicNumberProvisioningViewEntry))
							{
								// An entry counts as correct only if it is a Teams number with a
								// feature and a non-empty Oid; anything else still present in the
								// cloud gets a remove task.
								if (publicNumberProvisioningViewEntry.IsTeamsNumber && publicNumberProvisioningViewEntry.FeatureId != null && !string.IsNullOrEmpty(publicNumberProvisioningViewEntry.Oid))
								{
									global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ValidateProvisioningState", string.Format("Public number {0} is correctly provisioned for user {1} with Teams feature.", publicNumberProvisioningViewEntry.Number, publicNumberProvisioningViewEntry.UserId));
								}
								else
								{
									int? publicNumberProvisioningTasksId = publicNumberProvisioningViewEntry.ProvisioningTasksId;
									// With a previous task, the assign case and the other case
									// both queue a remove task and log it; they differ only in
									// trace level. Without a previous task, a remove task is
									// queued but no change-log entry is written.
									if (publicNumberProvisioningTasksId != null)
									{
										if (provisioningTasksDataAdapter.GetProvisioningTask(publicNumberProvisioningTasksId.Value).TaskType == ProvTaskType.AssignPublicNumber)
										{
											global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", string.Format("Public number {0} is not correctly provisioned for user {1}. No Teams number expected. But the number is still provisioned.", publicNumberProvisioningViewEntry.Number, publicNumberProvisioningViewEntry.UserId));
											global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(provisioningTasksDataAdapter, ProvTaskType.RemovePublicNumber, publicNumberProvisioningViewEntry);
											changeLog.Add(new ChangeInfo
											{
												ItemAttributeName = publicNumberProvisioningViewEntry.Number,
												ItemName = publicNumberProvisioningViewEntry.UserName,
												Type = KindOfChange.AddRemovePublicNumber,
												NewValue = "Remove"
											});
										}
										else
										{
											global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ValidateProvisioningState", string.Format("Public number {0} is not yet correctly provisioned for user {1}. No Teams number expected. Deprovisioning task is ongoing.", publicNumberProvisioningViewEntry.Number, publicNumberProvisioningViewEntry.UserId));
											global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(provisioningTasksDataAdapter, ProvTaskType.RemovePublicNumber, publicNumberProvisioningViewEntry);
											changeLog.Add(new ChangeInfo
											{
												ItemAttributeName = publicNumberProvisioningViewEntry.Number,
												ItemName = publicNumberProvisioningViewEntry.UserName,
												Type = KindOfChange.AddRemovePublicNumber,
												NewValue = "Remove"
											});
										}
									}
									else
									{
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", string.Format("Public number {0} is not correctly provisioned for user {1}. No Teams number expected. But the number is still provisioned.", publicNumberProvisioningViewEntry.Number, publicNumberProvisioningViewEntry.UserId));
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(provisioningTasksDataAdapter, ProvTaskType.RemovePublicNumber, publicNumberProvisioningViewEntry);
									}
								}
							}
						}
						// A second lookup of cloud users, keyed by number. Two cloud users with
						// the same number throw here in the same way as the first dictionary.
						Dictionary<string, AudioCodesUser> dictionary2 = (from x in result
						where !string.IsNullOrEmpty(x.GetPublicNumber())
						select x).ToDictionary((AudioCodesUser x) => x.GetPublicNumber());
						foreach (PublicNumberProvisioningViewEntry publicNumberProvisioningViewEntry2 in dictionary.Values)
						{
							if (publicNumberProvisioningViewEntry2.IsTeamsNumber && !string.IsNullOrEmpty(publicNumberProvisioningViewEntry2.Oid))
							{
								// Entries without a previous task, or whose number the cloud
								// already reports, are not touched here.
								if (publicNumberProvisioningViewEntry2.FeatureId != null && publicNumberProvisioningViewEntry2.ProvisioningTasksId != null && !dictionary2.ContainsKey(publicNumberProvisioningViewEntry2.Number))
								{
									ProvisioningTask provisioningTask = provisioningTasksDataAdapter.GetProvisioningTask(publicNumberProvisioningViewEntry2.ProvisioningTasksId.Value);
									if (provisioningTask.TaskType == ProvTaskType.RemovePublicNumber)
									{
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", string.Format("Public number {0} is not correctly provisioned for user {1}. Teams number is expected. But the number is not provisioned.", publicNumberProvisioningViewEntry2.Number, publicNumberProvisioningViewEntry2.UserId));
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(provisioningTasksDataAdapter, ProvTaskType.AssignPublicNumber, publicNumberProvisioningViewEntry2);
										changeLog.Add(new ChangeInfo
										{
											ItemAttributeName = publicNumberProvisioningViewEntry2.Number,
											ItemName = publicNumberProvisioningViewEntry2.UserName,
											Type = KindOfChange.AddRemovePublicNumber,
											NewValue = "Assign"
										});
									}
									else if (provisioningTask.TaskType == ProvTaskType.AssignPublicNumber && provisioningTask.TaskState == ProvTaskState.Aborted)
									{
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", string.Format("Public number {0} is not correctly provisioned for user {1}. Teams number is expected. But the number is not provisioned.", publicNumberProvisioningViewEntry2.Number, publicNumberProvisioningViewEntry2.UserId));
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(provisioningTasksDataAdapter, ProvTaskType.AssignPublicNumber, publicNumberProvisioningViewEntry2);
										changeLog.Add(new ChangeInfo
										{
											ItemAttributeName = publicNumberProvisioningViewEntry2.Number,
											ItemName = publicNumberProvisioningViewEntry2.UserName,
											Type = KindOfChange.AddRemovePublicNumber,
											NewValue = "Assign"
										});
									}
									else
									{
										global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ValidateProvisioningState", string.Format("Public number {0} is not yet provisioned for user {1}. Teams number is expected. Provisioning Task is ongoing.", publicNumberProvisioningViewEntry2.Number, publicNumberProvisioningViewEntry2.UserId));
									}
								}
							}
						}
						// Runs even when this pass queued no task.
						ProvisioningTasks.Instance.ProcessTasks();
						if (changeLog.Count > 0)
						{
							changeLog.WriteChangeLog();
						}
					}
				}
			}
			catch (AggregateException ex)
			{
				// Each inner exception, for example from the cloud user query, is traced on its
				// own. The run then ends without processing tasks or writing the change log.
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", "AggregateException: " + ex.Message);
				foreach (Exception ex2 in ex.InnerExceptions)
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", "InnerException: " + ex2.Message);
				}
			}
			catch (Exception ex3)
			{
				// Any other error, such as duplicate keys in the lookups, is traced here. Because
				// the exception does not leave this method, the timer handler still goes on to
				// republish and re-arm.
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceError("ValidateProvisioningState", "AggregateException: " + ex3.Message);
			}
		}

		/// <summary>
		/// Picks at most one task per number from the entry's current task. Teams-ready entry
		/// (Teams, feature, Oid): no task or a remove task gets a new assign; an unsuccessful
		/// assign is retried; a successful assign needs nothing. Entry not Teams-ready: an
		/// unsuccessful remove is retried; any assign gets a remove; anything else only logs a
		/// warning.
		/// </summary>
		private static void ProcessPublicNumber(PublicNumberProvisioningViewEntry viewEntry, ProvisioningTasksDataAdapter da, ChangeLog log)
		{
			if (viewEntry.IsTeamsNumber && viewEntry.FeatureId != null && !string.IsNullOrEmpty(viewEntry.Oid))
			{
				if (viewEntry.ProvisioningTasksId == null || viewEntry.TaskType == ProvTaskType.RemovePublicNumber)
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", $"Adding provisioning task for user {viewEntry.UserId} with number {viewEntry.Number}.");
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(da, ProvTaskType.AssignPublicNumber, viewEntry);
					log.Add(new ChangeInfo
					{
						ItemAttributeName = viewEntry.Number,
						ItemName = viewEntry.UserName,
						Type = KindOfChange.AddRemovePublicNumber,
						NewValue = "Assigned"
					});
					return;
				}
				// Both operands are evaluated, since & is used on two bools. A successful assign
				// skips this block and returns without a change.
				if ((viewEntry.TaskType == ProvTaskType.AssignPublicNumber) & (viewEntry.TaskResult != ProvTaskResult.Success))
				{
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", string.Format("Re-adding provisioning task for user {0} with number {1} because the previous task result is {2}.", viewEntry.UserId, viewEntry.Number, viewEntry.TaskResult));
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(da, ProvTaskType.AssignPublicNumber, viewEntry);
					log.Add(new ChangeInfo
					{
						ItemAttributeName = viewEntry.Number,
						ItemName = viewEntry.UserName,
						Type = KindOfChange.AddRemovePublicNumber,
						NewValue = "Assigned(Retry)"
					});
				}
				return;
			}
			// For example, a number whose Teams feature was removed and whose remove task failed
			// or was aborted is retried here with a fresh remove task.
			if (viewEntry.TaskType == ProvTaskType.RemovePublicNumber && viewEntry.TaskResult != ProvTaskResult.Success)
			{
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", string.Format("Re-adding remove provisioning task for user {0} with number {1} because the previous task result is {2}.", viewEntry.UserId, viewEntry.Number, viewEntry.TaskResult));
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(da, ProvTaskType.RemovePublicNumber, viewEntry);
				log.Add(new ChangeInfo
				{
					ItemAttributeName = viewEntry.Number,
					ItemName = viewEntry.UserName,
					Type = KindOfChange.AddRemovePublicNumber,
					NewValue = "Remove(Retry)"
				});
				return;
			}
			// Any assign, even a successful one, is reversed with a remove task once the entry is
			// no longer Teams-ready.
			if (viewEntry.TaskType == ProvTaskType.AssignPublicNumber)
			{
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("AddMissingPublicNumberProvisioningTasks", string.Format("Adding remove provisioning task for user {0} with number {1}.", viewEntry.UserId, viewEntry.Number));
				global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.AddOrReplacePublicNumberProvisioningTasks(da, ProvTaskType.RemovePublicNumber, viewEntry);
				log.Add(new ChangeInfo
				{
					ItemAttributeName = viewEntry.Number,
					ItemName = viewEntry.UserName,
					Type = KindOfChange.AddRemovePublicNumber,
					NewValue = "Remove"
				});
				return;
			}
			global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceWarning("AddMissingPublicNumberProvisioningTasks", string.Format("No provisioning task needed for user {0} with number {1}. This number should not be in list.", viewEntry.UserId, viewEntry.Number));
		}

		/// <summary>
		/// Cleans up tasks whose number has gone. A successful assign with a known principal name
		/// is replaced by a remove task for the same number. A failed or aborted assign is deleted,
		/// and a successful remove is deleted. Other combinations are kept, including a successful
		/// assign without a principal name and a remove that did not succeed.
		/// </summary>
		private static void ProcessAbandonedTask(AbandonedPublicNumberProvisioningTask abandonedTask, ProvisioningTasksDataAdapter da)
		{
			if (abandonedTask == null)
			{
				return;
			}
			if (abandonedTask.TaskType == ProvTaskType.AssignPublicNumber)
			{
				if (abandonedTask.TaskResult == ProvTaskResult.Success && !string.IsNullOrEmpty(abandonedTask.UserPrincipalName))
				{
					// Has the same shape as the request built in
					// AddOrReplacePublicNumberProvisioningTasks, but without the license field;
					// the response starts with an empty status.
					var requestDocument = new
					{
						InstanceId = LicenseManager.InstanceId,
						UserPrincipalName = abandonedTask.UserPrincipalName,
						Number = abandonedTask.Item,
						TaskType = ProvTaskType.RemovePublicNumber
					};
					var responseDocument = new
					{
						Status = string.Empty
					};
					da.AddProvisioningTask(abandonedTask.Item, JsonConvert.SerializeObject(requestDocument), JsonConvert.SerializeObject(responseDocument), ProvTaskType.RemovePublicNumber);
					// The old task is deleted only after its replacement has been added. If the
					// add throws, the old task stays in place.
					da.RemoveProvisioningTask(abandonedTask.Id);
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ProcessAbandonedTask", "Added provisioning task for user " + abandonedTask.UserPrincipalName + " to remove number " + abandonedTask.Item + " because public number has been removed");
				}
			}
			// These are separate ifs, but a successful assign matches only the first block and a
			// failed or aborted assign only this one, so no task is removed twice.
			if (abandonedTask.TaskType == ProvTaskType.AssignPublicNumber)
			{
				if (abandonedTask.TaskResult == ProvTaskResult.Aborted || abandonedTask.TaskResult == ProvTaskResult.Failed)
				{
					da.RemoveProvisioningTask(abandonedTask.Id);
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ProcessAbandonedTask", $"Removed abandoned provisioning task with id {abandonedTask.Id} for user {abandonedTask.UserPrincipalName} because it's an assign number task that has been abandoned with result {abandonedTask.TaskResult}.");
				}
			}
			if (abandonedTask.TaskType == ProvTaskType.RemovePublicNumber)
			{
				if (abandonedTask.TaskResult == ProvTaskResult.Success)
				{
					da.RemoveProvisioningTask(abandonedTask.Id);
					global::RenviLix.Server.ProvisioningTasks.PublicNumberProvisioningTasks.ClassTrace.TraceInfo("ProcessAbandonedTask", $"Removed provisioning task with id {abandonedTask.Id} for user {abandonedTask.UserPrincipalName} because it's a remove number task that has been finished successfully.");
				}
			}
		}

		/// <summary>
		/// Replaces any existing task for the entry with a new one of the given type. If the view
		/// has no principal name, it is taken from the UserPrincipalName property of the old task's
		/// JSON request. The new request also carries the available add-on licenses for the Teams
		/// feature.
		/// </summary>
		private static void AddOrReplacePublicNumberProvisioningTasks(ProvisioningTasksDataAdapter da, ProvTaskType taskType, PublicNumberProvisioningViewEntry viewEntry)
		{
			string text = viewEntry.UniquePrincipalName;
			int? provisioningTasksId = viewEntry.ProvisioningTasksId;
			if (provisioningTasksId != null)
			{
				if (string.IsNullOrEmpty(text))
				{
					// Throws if the stored request is not a JSON object. A missing property
					// returns null and leaves text as it was.
					JToken jToken = JsonConvert.DeserializeObject<JObject>(da.GetProvisioningTask(viewEntry.ProvisioningTasksId.Value).RequestDocument).GetValue("UserPrincipalName");
					if (jToken != null)
					{
						text = jToken.Value<string>();
					}
				}
				// The old task is removed, whatever its state, before the new request is built.
				da.RemoveProvisioningTask(viewEntry.ProvisioningTasksId.Value);
			}
			var value = new
			{
				InstanceId = LicenseManager.InstanceId,
				UserPrincipalName = text,
				Number = viewEntry.Number,
				TaskType = taskType,
				AvailableLicenses = CloudLicenseBroker.Get().GetUserAddOnFeatureAvailableLicenses(FeatureListBase.SClVelvodexDirect4MSTeams)
			};
			var value2 = new
			{
				Status = string.Empty
			};
			// The public number id and the number tie the task to its view row; the principal name
			// chosen above goes only inside the serialized request document.
			da.AddPublicNumberProvisioningTask(viewEntry.PublicNumberId, viewEntry.Number, viewEntry.UniquePrincipalName, JsonConvert.SerializeObject(value), JsonConvert.SerializeObject(value2), taskType);
		}
	}
}
