/*
 * Reads database server details and size figures through one static instance, writes event-log
 * warnings when database or file-system free space runs low, and refreshes database statistics
 * every hour. Init builds the instance; its constructor reads the thresholds from settings, runs
 * UpdateInformations once, and then starts an hourly timer. Each timer tick runs
 * UpdateInformations and then UpdateStatistics, and that order matters because UpdateStatistics
 * skips its work when the refresh just before it stored an exception. GetCurrentDBSize and
 * TraceDBInfo read the cached fields of the instance, so Init must run before them and before
 * Deinit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server
{
    public class DBMaintenanceManager
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRACE_WSLIB_MODULE, typeof(DBMaintenanceManager));
        private SDBConnection m_Connection;
        /// <summary>
        /// Holds the exception from the latest UpdateInformations call and is the gate
        /// UpdateStatistics checks; a null connection or a configured cloud id returns early and
        /// leaves it untouched.
        /// </summary>
        private Exception m_LastException;
        private static DBMaintenanceManager singleton = null;

        /// <summary>
        /// These cached figures are reset to "unavailable" or zero at the start of every refresh,
        /// so a skipped refresh reports those placeholders instead of older values.
        /// </summary>
        private string sqlProductName;
		private string sqlEdition;
		private string sqlProductVersion;
		private string sqlFileVersion;
		private long sqlFileSizeKB;
		private long sqlUsedSizeKB;
		private bool isThrottled;
		private int sqlServerMajorVersion;
		private int sqlMaxFileSizeKB;
		private bool autoshrink;
		private bool autoclose;

        private PerformanceCounter m_PerfCounter;
        private Timer updateInfoTimer;
        /// <summary>
        /// Times of the last database and file-system warnings, which limit event-log entries to
        /// one a day and one every six hours.
        /// </summary>
        private DateTime m_LastDBWarningEventLog;
        private DateTime m_LastFSWarningEventLog;
        /// <summary>
        /// Kilobyte threshold for the remaining database space, which is the maximum file size
        /// minus the used size.
        /// </summary>
        private int DBFreeSpaceWarning;
        private long m_lFSMinFreeSpace;

		/// <summary>
		/// Initializes a new instance of the DBMaintenanceManager class.
		/// </summary>
		private DBMaintenanceManager(SDBConnection Connection)
		{
            // The counter can be null, which is why UpdateInformations checks it before storing
            // the used size.
            m_PerfCounter = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.DBSize, false);

            // Starting at MinValue puts the one-day and six-hour limits in the past, so the first
            // low-space check can log at once.
            m_LastDBWarningEventLog = DateTime.MinValue;
            m_LastFSWarningEventLog = DateTime.MinValue;

            // Turns the configured megabytes into kilobytes, the unit of the size fields: a
            // setting of 100 gives 102400.
            DBFreeSpaceWarning = LoadSettingsSync.GetWSLibSettings().FreeDBSpaceWarning * 1024;        // MB in kb
            // Compared later against GetAvailableSpace divided by 1024 with integer division.
            m_lFSMinFreeSpace = LoadSettingsSync.GetWSLibSettings().FreeFSSpaceWarning * 1024;              // MB in kb

			m_Connection = Connection;
            m_LastException = null;
            // The first refresh runs in the constructor before the timer exists, so Init waits for
            // the database read; its exceptions are caught inside the refresh.
            UpdateInformations();

            updateInfoTimer = new Timer();
            updateInfoTimer.Elapsed += new ElapsedEventHandler(updateInfoTimer_Elapsed);
            updateInfoTimer.AutoReset = true;
            // The timer only runs when a connection exists, so the parameterless Init never
            // reaches the handler, which reads m_Connection.DBInstance.
            updateInfoTimer.Enabled = m_Connection != null;
            updateInfoTimer.Interval = 3600000.0; // each hour
            if (m_Connection != null) updateInfoTimer.Start();
		}

        /// <summary>
        /// Runs on a timer thread each hour, refreshing the cached figures first so that
        /// UpdateStatistics sees any failure recorded by this pass.
        /// </summary>
        private void updateInfoTimer_Elapsed(object sender, ElapsedEventArgs e)
        {        
            UpdateInformations();
			UpdateStatistics();

            ClassTrace.Trace("updateInfoTimer_Elapsed", "(Instance:{0})", m_Connection.DBInstance);   
        }

        private void UpdateInformations()
        {
            sqlProductName = "unavailable";
			sqlEdition = "unavailable";
			sqlProductVersion = "unavailable";
			sqlFileVersion = "unavailable";
			sqlFileSizeKB = 0;
			sqlUsedSizeKB = 0;
			isThrottled = false;
			sqlServerMajorVersion = 0;
			sqlMaxFileSizeKB = 0;
			autoshrink = false;
			autoclose = false;

			// Skips the query when there is no connection or when a cloud instance id is
			// configured. An earlier failure does not block this call; a successful database read
			// clears m_LastException.
			if ((m_Connection == null) || (!String.IsNullOrEmpty(LoadSettingsSync.GetWSLibSettings().PowerCloud_InstanceId)))
			{
				ClassTrace.TraceWarning("UpdateInformations", "() Connection null");
				return;
			}

			try
			{
				// The out arguments write straight into the cached fields that the static
				// accessors read.
				m_Connection.ReadServerInformations(out sqlProductName, out sqlEdition, out sqlProductVersion, out sqlFileVersion, out sqlFileSizeKB,
					out sqlUsedSizeKB, out isThrottled, out sqlServerMajorVersion, out sqlMaxFileSizeKB);
				autoshrink = m_Connection.IsDatabaseOptionSet("IsAutoShrink");
				autoclose = m_Connection.IsDatabaseOptionSet("IsAutoClose");

				m_LastException = null;

                if (m_PerfCounter != null) m_PerfCounter.RawValue = sqlUsedSizeKB;

                // Warns only for a size-limited server. Example: max 2097152 KB and used 1996800
                // KB leave 100352 KB, which is at or below a 102400 KB threshold, so it logs if
                // the last warning is more than a day old.
                if (isThrottled && ((sqlMaxFileSizeKB - sqlUsedSizeKB) <= DBFreeSpaceWarning) && (m_LastDBWarningEventLog.AddDays(1) < DateTime.Now))
                {
                    m_LastDBWarningEventLog = DateTime.Now;
                    SEventLog.Log(SEventLog.IpPbxService.ConfigDataStore, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.DatabaseSizeExceeds80Pct, "");
                }
            }
			catch (Exception ex)
			{
				ClassTrace.TraceWarning("Update DB Information", "Failed : {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }
                m_LastException = ex;
			}

			try
			{
				if (FileDataManager.IsEnabled())
				{
					long availSpace = FileDataManager.GetAvailableSpace();
					DriveType fsType = (DriveType)FileDataManager.GetDriveType();

					// CD and network drives are ignored, and a negative available-space value
					// skips the check. Example: a threshold of 512000 and 409600000 available give
					// 400000, which is below it, so a warning is due.
					if ((fsType != DriveType.CDRom) && (fsType != DriveType.Network) && (availSpace >= 0) && ((availSpace / 1024) < m_lFSMinFreeSpace))
					{
						// Repeats the file-system warning at most once every six hours.
						if (m_LastFSWarningEventLog.AddHours(6) < DateTime.Now)
						{
							m_LastFSWarningEventLog = DateTime.Now;
							SEventLog.Log(SEventLog.IpPbxService.ConfigDataStore, EventLogEntryType.Warning, EventCategoryConfigDataStore.MessageIDs.FileSystemStorageBelowLimit, "");
						}
					}
				}
			}
			catch (Exception ex)
			{
				ClassTrace.TraceError("Update FS Information", "Failed : {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex, true);
                }
                // A file-system failure also sets m_LastException, which stops the following
                // statistics update.
                m_LastException = ex;
			}

			ClassTrace.TraceInfo("UpdateInformation", "()");
		}

		/// <summary>
		/// Create and initialize our DBMaintenanceManager class.
		/// </summary>
		/// <param name="con"></param>
        public static void Init(SDBConnection con)
        {
            // Each call replaces the static instance with a new one that has its own timer.
            singleton = new DBMaintenanceManager(con);
        }
        public static void Init() // init wothout DatabaseMaintenanceSQLServer connection string because it is not needed in a cluster
        {
            singleton = new DBMaintenanceManager(null);
        }

		/// <summary>
		/// Deinitialize the DBMaintenanceManager class.
		/// </summary>
		public static void Deinit()
		{
			// Stops the timer but keeps the instance, so the static accessors still work after
			// Deinit.
			singleton.updateInfoTimer.Enabled = false;
			singleton.updateInfoTimer.Stop();
		}

        public static void GetCurrentDBSize(out long DBUsedSpaceKB, out long DBMaxSpaceKB, out string DatabaseProduct)
        {
			// Refreshes synchronously before reading. When there is no connection or a cloud id is
			// set, the product string is "unavailable unavailable" and both sizes are 0.
			singleton.UpdateInformations();
            DatabaseProduct = string.Format("{0} {1}", singleton.sqlProductName, singleton.sqlEdition);
            DBUsedSpaceKB = singleton.sqlUsedSizeKB;
            DBMaxSpaceKB = singleton.sqlMaxFileSizeKB;
		}

        public static void TraceDBInfo(STraceInfo trace, bool updateInfo)
        {
            string sCurrentMethod = STrace.GetCurrentMethodName();
            try
            {
                if (updateInfo)
                {
                    singleton.UpdateInformations();
                }

                ClassTrace.Trace(sCurrentMethod, "Database Product Name: {0} {1}", singleton.sqlProductName, singleton.sqlEdition);
                ClassTrace.Trace(sCurrentMethod, "Database Product Version: {0}", singleton.sqlProductVersion);
                // The maximum size is printed only for a size-limited server; otherwise it shows
                // "unlimited".
                string sThrottleStatus = singleton.isThrottled ? string.Format("{0:n0} kb", singleton.sqlMaxFileSizeKB) : "unlimited";
                ClassTrace.Trace(sCurrentMethod, "Database Size: Used {0:n0} kb / Max {1}", singleton.sqlUsedSizeKB, sThrottleStatus);
                ClassTrace.Trace(sCurrentMethod, "Current Database File Size: {0:n0} kb ", singleton.sqlFileSizeKB);
                ClassTrace.Trace(sCurrentMethod, "Database Options: Autoclose: {0}, Autoshrink: {1}", singleton.autoclose, singleton.autoshrink);
                // The connection is null after the parameterless Init, so its instance and
                // database names are printed only when it exists.
                if (singleton.m_Connection != null)
                {
                    ClassTrace.Trace(sCurrentMethod, "Maintenance Connection Instance: {0}, Database: {1}", singleton.m_Connection.DBInstance, singleton.m_Connection.DBName);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(sCurrentMethod, "Failed: {0}", e.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(e, true);
                }
            }
        }

        /// <summary>
        /// Runs only after a successful refresh on the same connection and builds a new
        /// DMChangeManagement from its connection string on each call.
        /// </summary>
        private void UpdateStatistics()
        {
            // Also checks m_LastException, so statistics are not updated after a failure recorded
            // by the last UpdateInformations call.
            if ((m_Connection == null) || (m_LastException != null) || (!String.IsNullOrEmpty(LoadSettingsSync.GetWSLibSettings().PowerCloud_InstanceId)))
            {
                ClassTrace.TraceWarning("UpdateStatistics", "() Connection null");
                return;
            }

            try
            {
                ClassTrace.TraceInfo("UpdateStatistics", "()");

                DMChangeManagement cm = new DMChangeManagement(m_Connection.ConnectionString(false));
                cm.UpdateStatistics();

                ClassTrace.TraceInfo("UpdateStatistics", "done");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UpdataStatistics failed with: {0}", e.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(e, true);
                }
            }
        }
	}
}
