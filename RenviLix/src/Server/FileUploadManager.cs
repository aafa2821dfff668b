/*
 * Keeps a process-wide registry of chunked upload jobs. Each job writes its bytes to database
 * records, to file-system storage through FileDataManager, or to a job object supplied by
 * S3FileDataManager, chosen when the job is created from a category or an explicit location, with
 * the database job as the fallback. Callers create a job, fetch it by ID and feed it chunks until
 * one arrives with completed set; the job is removed from the registry once it is also committed,
 * or once it is cancelled by the caller or by timeout. A one-minute, non-repeating timer drives
 * HouseKeeping, which rolls the daily performance counters, times out and removes jobs, and on the
 * active master deletes unreferenced file data not held by a live job, sweeps S3 on its own
 * counter and corrects files stored at the wrong location. The registry, the registered IDs and
 * the counters live in the singleton, which is also the lock for the static methods and
 * HouseKeeping; each job locks itself for its own state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.FileAdapter;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Common;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.FileDataLocations;
using RenviLix.Server.S3ObjectSorage;
using RenviLix.Server.Monitoring;
using RenviLix.WebServices;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.Server
{
	/// <summary>
	///     Handles chunked upload of files
	/// </summary>
	public partial class FileUploadManager
	{
		/// <summary>
		/// Stores the upload in database records through DbFileDataAdapter; chunks are appended in
		/// the order AddChunk is called and Offset only goes to the trace, so callers must send
		/// chunks in sequence.
		/// </summary>
		public class DatabaseUploadJob : UploadJob
		{
			/// <summary>
			/// Shared by all database jobs, so a run of failing inserts writes a single event-log
			/// entry; any successful AddChunk clears it and the next failure is logged again.
			/// </summary>
			private static bool ms_EventlogWritten;
			private DbFileDataAdapter da;

			public DatabaseUploadJob(Guid JobID)
				: base(JobID)
			{
				da = new DbFileDataAdapter();
			}

			public override void AddChunk(int Offset, byte[] data, bool completed)
			{
				try
				{
					// The lock serializes chunks, Cancel and CheckTimeout on this job, so a
					// timeout cannot delete data in the middle of a write.
					lock (this)
					{
						// A job cancelled by the caller or by CheckTimeout has already had its
						// data deleted, so further chunks are refused with the same error GetJob
						// gives for an unknown ID.
						if (m_Cancelled)
							throw new STimeoutException(false, SMessageResources.SID_UPLOAD_JOB_NOT_FOUND);

						ClassTrace.TraceInfo("AddChunk", "{0},{1},{2}", Offset, m_JobID, completed);

						m_LastAccess = DateTime.Now;

						// The first call creates the record even when its data is empty; later
						// empty chunks are skipped, so a final empty chunk that only carries
						// completed leaves the stored bytes unchanged.
						if (m_FirstChunk)
						{
							da.CreateFileData(m_JobID, data, false);
							m_FirstChunk = false;
						}
						else
						{
							if (data.Length != 0)
								da.AppendFileData(m_JobID, data);
						}

						// Refreshed again after the write, so the idle time checked by
						// CheckTimeout counts from the end of a slow database call rather than its
						// start.
						m_LastAccess = DateTime.Now;

						// Marking the record valid and the job finished stops CheckTimeout from
						// cancelling it; Cancel and CheckTimeout return early for finished jobs,
						// so they do not decrement the active count again.
						if (completed)
						{
							da.SetFileDataValidFlag(m_JobID, true);
							m_Finished = true;
							Interlocked.Decrement(ref ms_Singleton.m_NumActiveTransactions);
						}

						m_LastAccess = DateTime.Now;
					}
					// Reached only after a successful chunk, which re-arms the one-entry event-log
					// guard.
					ms_EventlogWritten = false;
				}
				catch (System.Data.SqlClient.SqlException ex)
				{
					// The catch runs after the lock is released; the partly written record is
					// deleted and the SqlException leaves wrapped in UserDbException.
					da.DeleteFileData(m_JobID);
					if (!ms_EventlogWritten)
					{
						// Only write one event to eventlog!
						SEventLog.Log(SEventLog.IpPbxService.ConfigData, EventLogEntryType.Error,
							EventCategoryConfigDataStore.MessageIDs.CannotInsertIntoDataBaseException,
							ex.Message);
					}
					ms_EventlogWritten = true;
					throw new UserDbException(ex);
				}
			}

			/// <summary>
			/// Used by Cancel and CheckTimeout to remove whatever has been stored under this job
			/// ID.
			/// </summary>
			public override void DeleteFileData()
			{
				da.DeleteFileData(m_JobID);
			}

			public override FileDataLocation FileDataLocation
			{
				get { return FileDataLocation.FileDataLocationDatabase; }
			}

			public override int FileSize
			{
				get
				{
					// A null size is reported as a missing file; otherwise the stored size is
					// narrowed to int.
					var l_fileSize = da.GetFileSize(m_JobID);
					if (l_fileSize == null)
						throw new SArgumentException(SMessageResources.SID_FILE_DOES_NOT_EXIST);
					return (int)l_fileSize;
				}
			}

			/// <summary>
			/// Builds the job's data from an existing record in one step: the whole source is read
			/// into memory, written as this job's record and flagged valid, and the job is finished
			/// without any AddChunk call.
			/// </summary>
			public override bool CopyFile(Guid sourceFileDataId)
			{
				lock (this)
				{
					byte[] data = (byte[])da.GetFileData(sourceFileDataId);
					da.CreateFileData(m_JobID, data, false);
					da.SetFileDataValidFlag(m_JobID, true);
					m_Finished = true;
					return true;
				}
			}
		}

		/// <summary>
		/// Stores the upload through a FileDataManager bound to the job ID; unlike the database job
		/// it passes Offset to WriteChunk, so each chunk's position comes from the caller.
		/// </summary>
		public class FileSystemUploadJob : UploadJob
		{
			/// <summary>
			/// A separate guard from the database job's flag, so each job type logs its own first
			/// failure; it is cleared only after a non-empty chunk succeeds.
			/// </summary>
			private static bool ms_EventlogWritten;
			private FileDataManager m_dmFiles;

			public FileSystemUploadJob(Guid JobID)
				: base(JobID)
			{
				m_dmFiles = new FileDataManager(JobID);
			}

			public override void AddChunk(int Offset, byte[] data, bool completed)
			{
				try
				{
					lock (this)
					{
						if (m_Cancelled)
							throw new STimeoutException(false, SMessageResources.SID_UPLOAD_JOB_NOT_FOUND);

						ClassTrace.TraceInfo("AddChunk", "{0},{1},{2}", Offset, m_JobID, completed);

						m_LastAccess = DateTime.Now;
						// Empty chunks, such as a final one that only sets completed, write
						// nothing.
						if (data.Length != 0)
							m_dmFiles.WriteChunk(Offset, data);

						m_LastAccess = DateTime.Now;

						if (completed)
						{
							m_Finished = true;
							Interlocked.Decrement(ref ms_Singleton.m_NumActiveTransactions);
						}

						m_LastAccess = DateTime.Now;
					}
					if (data.Length != 0)
						ms_EventlogWritten = false;
				}
				catch (System.IO.IOException ex)
				{
					// Every failure path removes the data written so far before rethrowing with
					// the original stack; the STimeoutException thrown above for a cancelled job
					// also lands in the general catch below.
					DeleteFileData();
					ClassTrace.TraceWarning("AddChunk", "Failed with:");
					ClassTrace.TraceException(ex);
					if (!ms_EventlogWritten)
					{
						// Only write one event to eventlog!
						SEventLog.Log(SEventLog.IpPbxService.ConfigData, EventLogEntryType.Error,
							EventCategoryConfigDataStore.MessageIDs.FileOperationFailed,
							ex.Message);
					}
					ms_EventlogWritten = true;
					throw;
				}
				catch (UnauthorizedAccessException ex)
				{
					// Access denied is handled like an I/O error: traced, and written to the event
					// log only once per run of failures.
					DeleteFileData();
					ClassTrace.TraceWarning("AddChunk", "Failed with:");
					ClassTrace.TraceException(ex);
					if (!ms_EventlogWritten)
					{
						// Only write one event to eventlog!
						SEventLog.Log(SEventLog.IpPbxService.ConfigData, EventLogEntryType.Error,
							EventCategoryConfigDataStore.MessageIDs.FileOperationFailed,
							ex.Message);
					}
					ms_EventlogWritten = true;
					throw;
				}
				catch (Exception ex)
				{
					// Any other exception is traced but never written to the event log and leaves
					// the guard flag unchanged.
					DeleteFileData();
					ClassTrace.TraceWarning("AddChunk", "Failed with: (no eventlog)");
					ClassTrace.TraceException(ex);
					throw;
				}
			}

			public override void DeleteFileData()
			{
				m_dmFiles.DeleteFileData();
			}

			public override FileDataLocation FileDataLocation
			{
				get { return FileDataLocation.FileDataLocationFileSystem; }
			}

			public override int FileSize
			{
				get { return m_dmFiles.GetFileSize(); }
			}

			public override bool CopyFile(Guid sourceFileDataId)
			{
				return m_dmFiles.CopyFile(sourceFileDataId);
			}
		}

		/// <summary>
		/// Base for the storage-specific jobs; holds the lifecycle flags and the shared Cancel,
		/// CheckTimeout and CanBeRemoved logic, while subclasses supply the storage calls.
		/// </summary>
		public abstract class UploadJob
		{
			/// <summary>
			/// m_Cancelled and m_Finished are terminal: once either is set, Cancel and CheckTimeout
			/// do nothing, and m_Cancelled alone lets HouseKeeping drop the job.
			/// </summary>
			protected bool m_Cancelled;
			protected bool m_Commited;
			/// <summary>
			/// Tells the database job whether to create its record or append; the file-system job
			/// does not read it.
			/// </summary>
			protected bool m_FirstChunk;
			protected bool m_Finished;
			protected Guid m_JobID;
			/// <summary>
			/// Start of the idle period for CheckTimeout; set at construction so a job that never
			/// receives a chunk still times out.
			/// </summary>
			protected DateTime m_LastAccess;

			public UploadJob(Guid JobID)
			{
				m_JobID = JobID;
				m_FirstChunk = true;
				m_LastAccess = DateTime.Now;
				m_Cancelled = false;
				m_Finished = false;
				m_Commited = false;
			}

			public abstract void AddChunk(int Offset, byte[] data, bool completed);

			/// <summary>
			/// Called once per HouseKeeping pass. Example: with a 300 second timeout, an unfinished
			/// job whose last chunk came 320 seconds ago loses its data and is marked cancelled.
			/// </summary>
			public void CheckTimeout()
			{
				lock (this)
				{
					if (m_Finished) return;

					if (m_Cancelled) return;

					if (m_LastAccess + UploadTimeout < DateTime.Now)
					{
						try
						{
							ClassTrace.TraceWarning("CheckTimeout",
								"Job with ID {0} has timed out",
								m_JobID);

							// If deleting throws, the decrement and the flag are skipped, so the
							// job stays active and the next pass tries again.
							DeleteFileData();
							Interlocked.Decrement(ref ms_Singleton.m_NumActiveTransactions);
							m_Cancelled = true;
						}
						catch (Exception ex)
						{
							ClassTrace.TraceWarning("CheckTimeout", "Canceling Job Failed: {0}", ex.Message);
							if (ClassTrace.TraceSwitch.TraceVerbose)
								ClassTrace.TraceException(ex, true);
						}
					}
				}
			}

			public abstract void DeleteFileData();

			public abstract FileDataLocation FileDataLocation { get; }

			public abstract int FileSize { get; }

			/// <summary>
			/// Only sets the flag; HouseKeeping removes a job only when it is both committed and
			/// finished.
			/// </summary>
			public void Commit()
			{
				m_Commited = true;
			}

			/// <summary>
			/// Same steps as a timeout but without the idle check; a failed delete is traced and
			/// swallowed, leaving the job uncancelled.
			/// </summary>
			public void Cancel()
			{
				lock (this)
				{
					if (m_Finished) return;

					if (m_Cancelled) return;

					try
					{
						ClassTrace.TraceInfo(
							"Cancel",
							"Job with ID {0} will be canceled by user",
							m_JobID);

						DeleteFileData();
						Interlocked.Decrement(ref ms_Singleton.m_NumActiveTransactions);
						m_Cancelled = true;
					}
					catch (Exception e)
					{
						ClassTrace.TraceWarning("Cancel", "Canceling Job Failed: {0}",
							e.Message);

						if (ClassTrace.TraceSwitch.TraceVerbose)
							ClassTrace.TraceException(e, true);
					}
				}
			}

			/// <summary>
			/// HouseKeeping removes a job when this is true: once it is both finished and
			/// committed, or after any cancellation.
			/// </summary>
			public bool CanBeRemoved()
			{
				lock (this)
				{
					if (m_Finished && m_Commited) return true;

					if (m_Cancelled) return true;

					return false;
				}
			}

			public abstract bool CopyFile(Guid sourceFileDataId);
		}

		/// <summary>
		/// when the application starts, a singleton of this will be crerated and initialized.
		/// </summary>
		private FileUploadManager()
		{
			m_JobList = new Dictionary<Guid, UploadJob>(100);

			m_RegisteredFileDataIds = new HashSet<Guid>();
			timerControl = new System.Timers.Timer();
			// A one-minute interval; with AutoReset false each Elapsed fires once and HouseKeeping
			// restarts the timer at its end, so passes never overlap.
			timerControl.Interval=1000.0*60.0;
			timerControl.Enabled=true;
			timerControl.Elapsed += HouseKeeping;
			timerControl.AutoReset = false;

			m_NumActiveTransactions = 0;
		}

		/// <summary>
		/// Will be reset by housekeeping
		/// </summary>
		public static void ResetMovementInterval()
		{
			// Zero makes the next HouseKeeping pass reread the move ratio and restart the movement
			// countdown from the new base interval.
			lock (ms_Singleton)
			{
				ms_Singleton._movementHouseKeepingInterval = 0;
			}
		}

		#region Singleton to be used by service infrastructure
		internal static void ResetDailyPerformanceCounter()
		{
			// today starts null, so the first call after startup moves the day counters into the
			// last-day ones; afterwards this happens on the first pass of each new calendar day.
			if (today.HasValue && today == DateTime.Today)
			{
				return;
			}
			// move day performance counter to last day
			SDiagnostics.MovePerformanceCounterValue(SPerformanceCounterManager.CounterName.FileUploadCount_DAY, SPerformanceCounterManager.CounterName.FileUploadCount_LASTDAY_X86);
			SDiagnostics.MovePerformanceCounterValue(SPerformanceCounterManager.CounterName.FileDownloadCount_DAY, SPerformanceCounterManager.CounterName.FileDownloadCount_LASTDAY_X86);
			SDiagnostics.MovePerformanceCounterValue(SPerformanceCounterManager.CounterName.FileUploadBytes_DAY, SPerformanceCounterManager.CounterName.FileUploadBytes_LASTDAY_X86);
			SDiagnostics.MovePerformanceCounterValue(SPerformanceCounterManager.CounterName.FileDownloadBytes_DAY, SPerformanceCounterManager.CounterName.FileDownloadBytes_LASTDAY_X86);
			today = DateTime.Today;
		}

		private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(TraceModules.fileUploadTrace, typeof (FileUploadManager));
		/// <summary>
		/// Static fields initialize in declaration order, so ClassTrace exists before this
		/// constructor runs and UploadTimeout is set just after it.
		/// </summary>
		private static FileUploadManager ms_Singleton = new FileUploadManager();
		private Dictionary<Guid, UploadJob> m_JobList;
		private HashSet<Guid> m_RegisteredFileDataIds;
		private System.Timers.Timer timerControl;
		/// <summary>
		/// Read once from settings as whole seconds.
		/// </summary>
		private static TimeSpan UploadTimeout = new TimeSpan(0, 0, LoadSettingsSync.GetWSLibSettings().FileUploadTimeoutInSeconds);
		/// <summary>
		/// Decremented through Interlocked when a job finishes, times out or is cancelled;
		/// HasPendingChanges reads it.
		/// </summary>
		private long m_NumActiveTransactions;
		/// <summary>
		/// Zero means not yet loaded, which is also the value ResetMovementInterval sets; both
		/// counters count HouseKeeping passes, one per minute.
		/// </summary>
		private int _s3HouseKeepingInterval;
		private int _s3HouseKeepingCounter;
		private int _movementHouseKeepingInterval;
		private int _movementKeepingCounter;
		private static DateTime? today;
		private void HouseKeeping(Object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				ClassTrace.Trace("HouseKeeping", $"Starts with {m_JobList.Count} active uploads ");

				ResetDailyPerformanceCounter();

				Guid[] IDList;
				var dm = new DMFiles();
				Guid[] fileDataIdsToRemove;

				// The lock is the singleton itself, as in the static methods; keys are copied
				// under it and each job is then handled with the lock held only for dictionary
				// access, so CreateJob and GetJob are not blocked while jobs delete data.
				lock (this)
				{
					IDList = new Guid[m_JobList.Keys.Count];
					m_JobList.Keys.CopyTo(IDList, 0);
					fileDataIdsToRemove = dm.GetAbandonedFileDataIds();
				}

				foreach (var ID in IDList)
				{
					UploadJob job;
					lock (this)
					{
						job = m_JobList[ID];
					}
					// Timing out first lets a job cancelled in this pass be removed in the same
					// pass.
					job.CheckTimeout();
					if (job.CanBeRemoved())
					{
						lock (this)
						{
							m_JobList.Remove(ID);
						}
						ClassTrace.Trace("HouseKeeping", "Job removed: {0}", ID);
					}
				}

				// Storage cleanup and file moves run only on the active master; other instances
				// only time out and remove their own jobs.
				if (IFBManager.bIsActiveMaster)
				{
					// Locations in this list are excluded from the movement sweep; S3 is taken out
					// only when configured and connected, and the file system is added when
					// FileDataManager reports no connection.
					var noConnectionLocations = new List<FileDataLocation>{ FileDataLocation.FileDataLocationS3ObjectStorage };

					// Cleanup abandonned file data which was not removed by the DB-HouseKeeping due to retention time
					// if retention time is restored, the system will fix these data locations wrongly marked
					foreach (var fileDataId in fileDataIdsToRemove)
					{
						bool bInUse;
						lock (this)
						{
							// IDs still used by an upload or registered through RegisterFileDataId
							// are kept even if the database lists them as abandoned.
							bInUse = m_JobList.ContainsKey(fileDataId) || m_RegisteredFileDataIds.Contains(fileDataId);
						}
						if (!bInUse)
						{
							ClassTrace.TraceInfo("HouseKeeping", "Abandoned FileData {0} will be removed", fileDataId);
							// The cutoff passed is twelve minutes before now.
							var numRecordsDeleted = dm.DeleteFileData(fileDataId, DateTime.Now.Subtract(new TimeSpan(0, 12, 0)));
							ClassTrace.TraceVerbose("HouseKeeping", "Abandoned FileData removed={0}", numRecordsDeleted);
						}
					}

					// Anything in file-system storage with no file-system record in the database
					// and no active job is deleted.
					var fileDataIdsInTheStorage = FileDataManager.GetAllFileDataIDs();
					var fileDataIdInDb = dm.GetAllFileDataIDs(FileDataLocation.FileDataLocationFileSystem);
					foreach (var fileDataId in fileDataIdsInTheStorage)
					{
						bool bInUse;
						lock (this)
						{
							bInUse = m_JobList.ContainsKey(fileDataId);
						}
						if (!fileDataIdInDb.ContainsKey(fileDataId) && !bInUse)
						{
							ClassTrace.TraceInfo("HouseKeeping", "Abandoned FileData {0} will be removed from FS", fileDataId);
							var fileDataManager = new FileDataManager(fileDataId);
							fileDataManager.DeleteFileData();
							ClassTrace.TraceVerbose("HouseKeeping", "Abandoned FileData removed={0}", true);
						}
					}

					if (!FileDataManager.IsConnected())
					{
						noConnectionLocations.Add(FileDataLocation.FileDataLocationFileSystem);
					}

					if (S3FileDataManager.IsConfigured())
					{
						if (_s3HouseKeepingInterval == 0)
						{
							var gcDatamanager = new DMGlobalConfig();
							// Default 60 passes, raised to at least 11; the start counter is drawn
							// at random between 10 and the interval. Example: interval 60 and a
							// drawn 23 give a sweep on the 23rd pass, then every 60 passes while
							// connected.
							_s3HouseKeepingInterval = (int)gcDatamanager.ReadGlobalConfigItem("FileDataManager", "S3", "HouseKeepingInterval", 60, true);
							if (_s3HouseKeepingInterval < 11)
							{
								_s3HouseKeepingInterval = 11;
							}
							var rand = new System.Security.Cryptography.RNGCryptoServiceProvider();
							var secureRandom = new Org.BouncyCastle.Security.SecureRandom();
							_s3HouseKeepingCounter = secureRandom.Next(10, _s3HouseKeepingInterval);
						}

						var isS3Connected = S3FileDataManager.IsConnected();
						if (isS3Connected)
						{
							noConnectionLocations.Remove(FileDataLocation.FileDataLocationS3ObjectStorage);
						}

						ClassTrace.Trace("HouseKeeping", $"S3ObjectStorage configured. Connected: {isS3Connected}, S3HouseKeepingInterval: {_s3HouseKeepingInterval} Counter: {_s3HouseKeepingCounter}");

						// The counter keeps falling while S3 is unreachable, so the sweep runs on
						// the first connected pass after it reaches zero.
						_s3HouseKeepingCounter--;
						if (isS3Connected && _s3HouseKeepingCounter <= 0)
						{
							_s3HouseKeepingCounter = _s3HouseKeepingInterval;

							var fileDataIdsInStorage = S3FileDataManager.GetAllFileDataIds();
							var fileDataIdsInDatabase = dm.GetAllFileDataIDs(FileDataLocation.FileDataLocationS3ObjectStorage);
							// Fewer objects in storage than database records is only reported as a
							// warning; nothing is restored.
							if (fileDataIdsInStorage.Count < fileDataIdsInDatabase.Count)
							{
								ClassTrace.TraceWarning("HouseKeeping", $"There are file objects missing in storage. S3ObjectStorage connected. {fileDataIdsInStorage.Count} files in storage. {fileDataIdsInDatabase.Count} files with FileDataLocation S3ObjectStorage in files");

							}
							else
							{
								ClassTrace.Trace("HouseKeeping", $"S3ObjectStorage connected. {fileDataIdsInStorage.Count} files in storage. {fileDataIdsInDatabase.Count} files with FileDataLocation S3ObjectStorage in files");

							}
							foreach (var fileDataId in fileDataIdsInStorage)
							{
								bool bInUse;
								lock (this)
								{
									bInUse = m_JobList.ContainsKey(fileDataId);
								}
								// Objects with no S3 record in the database and no active upload
								// are deleted from S3 storage.
								if (!fileDataIdsInDatabase.ContainsKey(fileDataId) && !bInUse)
								{
									ClassTrace.TraceInfo("HouseKeeping", "Abandoned FileData {0} will be removed from S3 storage", fileDataId);
									S3FileDataManager.Delete(fileDataId);
									ClassTrace.TraceVerbose("HouseKeeping", "Abandoned FileData removed={0}", true);
								}
							}
						}
					}

					if (_movementHouseKeepingInterval == 0)
					{
						var fileDataLocationMoveRatio = GetFileDataLocationMoveRatio();
						// Example: a 5 minute base interval sets interval and counter to 5, the
						// decrement below makes it 4 this pass, so the sweep first runs on the
						// fifth pass and then every fifth. Under one minute is raised to 1, a
						// sweep every pass.
						_movementHouseKeepingInterval = (int)fileDataLocationMoveRatio.BaseInterval.TotalMinutes;
						if (_movementHouseKeepingInterval < 1)
						{
							_movementHouseKeepingInterval = 1;
						}

						_movementKeepingCounter = _movementHouseKeepingInterval;
						ClassTrace.Trace("HouseKeeping", $"File Movement. Movement Interval: {_movementHouseKeepingInterval} Counter: {_movementKeepingCounter}, MaxMovements in interval:{fileDataLocationMoveRatio.MaxMovements}");
					}
					else
					{
						ClassTrace.Trace("HouseKeeping", $"File Movement. Movement Interval: {_movementHouseKeepingInterval} Counter: {_movementKeepingCounter}");
					}
					_movementKeepingCounter--;
					if (_movementKeepingCounter <= 0)
					{
						_movementKeepingCounter = _movementHouseKeepingInterval;
						// Only the files returned here are checked, each by its own
						// CheckDataLocation, and SystemHealth's location category info is
						// refreshed afterwards.
						var couldMove = FileDataLocationFactory.Get().GetSomeFilesWithWrongLocation(noConnectionLocations);
						couldMove.ForEach((file) =>
						{
							ClassTrace.TraceInfo("HouseKeeping", $"Found one file with wrong file data location {file.Actual} that should be {file.Expected}");
							CheckDataLocation checkDataLocation = new CheckDataLocation();
							checkDataLocation.CheckAndUpdate(file.FileId);
						});

						SystemHealth.GetFileDataLocationCategoryInfo();
						// update premise categories
						SystemHealth.UpdateFileDataLocationCategoryInfo(CFilesFacadeImpl.GetFileDataLocationCategoryInfoInternal());
					}					
				}
			}
			catch (Exception ex)
			{
				// Any failure ends the pass early but is only traced; the timer is still restarted
				// below, so housekeeping keeps running.
				ClassTrace.TraceWarning("HouseKeeping", "Failed: {0}", ex.Message);
				if (ClassTrace.TraceSwitch.TraceVerbose)
					ClassTrace.TraceException(ex, true);
			}
			timerControl.Start();
			ClassTrace.TraceInfo("HouseKeeping", "done");
		}

		public static void Start()
		{
			// The S3 connection check runs in the background and is not awaited.
			ms_Singleton.timerControl.Start();
			FileDataManager.LoadFileDataManagerConfig(null);
			Task.Run(() => S3FileDataManager.IsConnected());
			ClassTrace.TraceInfo("Start", "()");
		}

		public static void Stop()
		{
			ms_Singleton.timerControl.Stop();
			ClassTrace.TraceInfo("Stop", "()");
		}

		public static bool HasPendingChanges()
		{
			// True while any counted job has not yet finished, timed out or been cancelled.
			return (Interlocked.Read(ref ms_Singleton.m_NumActiveTransactions) > 0);
		}


		/// <summary>
		/// File system is preferred, then S3, else database. Any exception falls back to a database
		/// job; a duplicate JobID makes Dictionary.Add throw again in the catch, and that exception
		/// reaches the caller.
		/// </summary>
		public static void CreateJob(Guid JobID, string Category)
		{
			lock (ms_Singleton)
			{
				try
				{
					ClassTrace.TraceInfo("CreateJob", "({0},{1})", JobID, Category);
					if (FileDataManager.IsResponsibleForCategory(Category))
					{
						ms_Singleton.m_JobList.Add(JobID, new FileSystemUploadJob(JobID));
						return;
					}

					if (S3FileDataManager.IsResponsibleForCategory(Category))
					{
						ms_Singleton.m_JobList.Add(JobID, S3FileDataManager.CreateUploadJob(JobID));
						return;
					}

					ms_Singleton.m_JobList.Add(JobID, new DatabaseUploadJob(JobID));
				}
				catch (Exception ex)
				{
					ClassTrace.TraceError("CreateJob", $"Failed: {ex.Message} creating job for FileDataLocation: Database");
					ms_Singleton.m_JobList.Add(JobID, new DatabaseUploadJob(JobID));
				}
			}
		}

		/// <summary>
		/// Shares the database fallback of the category overload, so an unknown location is logged
		/// as an error and still yields a database job.
		/// </summary>
		public static void CreateJob(Guid JobID, FileDataLocation dataLocation)
		{
			ClassTrace.TraceInfo("CreateJob", $"({JobID},{dataLocation}");

			lock (ms_Singleton)
			{
				try
				{
					switch (dataLocation)
					{
						case FileDataLocation.FileDataLocationDatabase:
							ms_Singleton.m_JobList.Add(JobID, new DatabaseUploadJob(JobID));
							break;
						case FileDataLocation.FileDataLocationFileSystem:
							ms_Singleton.m_JobList.Add(JobID, new FileSystemUploadJob(JobID));
							break;
						case FileDataLocation.FileDataLocationS3ObjectStorage:
							ms_Singleton.m_JobList.Add(JobID, S3FileDataManager.CreateUploadJob(JobID));
							break;
						default:
							throw new ArgumentOutOfRangeException(nameof(dataLocation), dataLocation, null);
					}
				}
				catch (Exception ex)
				{
					ClassTrace.TraceError("CreateJob", $"Failed: {ex.Message} creating job for FileDataLocation: Database");
					ms_Singleton.m_JobList.Add(JobID, new DatabaseUploadJob(JobID));
				}
			}
		}

		/// <summary>
		/// Throws STimeoutException for unknown IDs, including jobs HouseKeeping has already
		/// removed.
		/// </summary>
		public static UploadJob GetJob(Guid JobID)
		{
			lock (ms_Singleton)
			{
				if (!ms_Singleton.m_JobList.ContainsKey(JobID))
					throw new STimeoutException(false, SMessageResources.SID_UPLOAD_JOB_NOT_FOUND );
				return ms_Singleton.m_JobList[JobID];
			}
		}

		/// <summary>
		/// Registered IDs are shielded from the abandoned-data cleanup until released; the set
		/// holds each ID once, so one ReleaseFileDataId undoes any number of registrations.
		/// </summary>
		public static void RegisterFileDataId(Guid fileDataId)
		{
			lock (ms_Singleton)
			{
				ms_Singleton.m_RegisteredFileDataIds.Add(fileDataId);
			}
		}

		public static void ReleaseFileDataId(Guid fileDataId)
		{
			lock (ms_Singleton)
			{
				ms_Singleton.m_RegisteredFileDataIds.Remove(fileDataId);
			}
		}
		#endregion
	}
}
