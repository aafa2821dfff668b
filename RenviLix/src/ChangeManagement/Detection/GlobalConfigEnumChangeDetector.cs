/*
 * Detects changes in the global server configuration by comparing the row given to a constructor
 * (the 'before' state) with the row later given to DetectChanges (the 'after' state). A
 * constructor and the DetectChanges overload taking the same row type must be used as a pair. The
 * GlobalConfigRow pair drives five detectors, while each ServerProperties pair drives only the
 * general one. Every constructor creates a fresh change log for the instance, and every
 * DetectChanges call ends by writing that log.
 */
using System;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;

namespace RenviLix.ChangeManagement.Detection
{
    public class GlobalConfigEnumChangeDetector
    {
        /// <summary>
        /// Every constructor creates this detector and every DetectChanges overload uses it. Of all
        /// the detectors, it is the only one that shares changeLog.
        /// </summary>
        private GlobalConfigChangeDetection globalConfig = null;
        /// <summary>
        /// This field and the three below it are set only by the GlobalConfigRow constructor. Only
        /// DetectChanges(GlobalConfigRow) reads them, and they stay null for the ServerProperties
        /// constructors.
        /// </summary>
        private GlobalMediaConfigChangeDetection globalMediaConfig = null;
        private GlobalRecordingConfigChangeDetection globalRecordingConfig = null;
        private GlobalFirmwareFTPConfigChangeDetection globalFtp = null;
        private GlobalUserConfigChangeDetection globalUser = null;
        /// <summary>
        /// Owned by this instance and filled only through globalConfig. It must exist before
        /// globalConfig is constructed, because the detector receives it in its constructor.
        /// </summary>
        private ChangeLog changeLog = null;
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CONFIG_DATA_WS_DATA_ACCESS, typeof(GlobalConfigEnumChangeDetector));

        public GlobalConfigEnumChangeDetector(DataSetGlobalConfig.GlobalConfigRow configRow)
        {
            changeLog = new GlobalConfigChangeLog();
            StopWatch stopWatch = new StopWatch();
            globalConfig = new GlobalConfigChangeDetection(configRow, changeLog);
            // The media, recording, FTP and user detectors receive only the row, so nothing they
            // find is added to changeLog here.
            globalMediaConfig = new GlobalMediaConfigChangeDetection(configRow);
            globalRecordingConfig = new GlobalRecordingConfigChangeDetection(configRow);
            globalFtp = new GlobalFirmwareFTPConfigChangeDetection(configRow);
            globalUser = new GlobalUserConfigChangeDetection(configRow);
            // Hands the elapsed construction time to the class trace, along with a 200 ms
            // threshold, under the name "()".
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Records the 'before' state of the general server properties only. Use
        /// DetectChanges(ServerPropertiesGeneralRow) with it.
        /// </summary>
        public GlobalConfigEnumChangeDetector(DataSetGlobalConfig.ServerPropertiesGeneralRow configRow)
        {
            changeLog = new GlobalConfigChangeLog();
            StopWatch stopWatch = new StopWatch();
            globalConfig = new GlobalConfigChangeDetection(configRow, changeLog);
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Recording server properties counterpart of the constructor above. Pair it with
        /// DetectChanges(ServerPropertiesRecordingRow).
        /// </summary>
        public GlobalConfigEnumChangeDetector(DataSetGlobalConfig.ServerPropertiesRecordingRow configRow)
        {
            changeLog = new GlobalConfigChangeLog();
            StopWatch stopWatch = new StopWatch();
            globalConfig = new GlobalConfigChangeDetection(configRow, changeLog);
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
        }
        /// <summary>
        /// SIP server properties counterpart. Pair it with DetectChanges(ServerPropertiesSIPRow).
        /// </summary>
        public GlobalConfigEnumChangeDetector(DataSetGlobalConfig.ServerPropertiesSIPRow configRow)
        {
            changeLog = new GlobalConfigChangeLog();
            StopWatch stopWatch = new StopWatch();
            globalConfig = new GlobalConfigChangeDetection(configRow, changeLog);
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// The main method is called to detect config changes
        /// using the change detectors, whose change results
        /// are recorded in the change log, which at the end
        /// of all detector runs is output to the log file.
        /// </summary>
        /// <param name="configRow"></param>
        public void DetectChanges(DataSetGlobalConfig.GlobalConfigRow configRow)
        {
            StopWatch stopWatch = new StopWatch();
            globalConfig.DetectChanges(configRow);
            globalMediaConfig.DetectChanges(configRow);
            globalRecordingConfig.DetectChanges(configRow);
            globalFtp.DetectChanges(configRow);
            globalUser.DetectChanges(configRow);
            // The stopwatch stops before the change log is written, so the time spent writing the
            // log is not included in the traced duration.
            stopWatch.Stop(ClassTrace, "DetectChanges", TimeSpan.FromMilliseconds(200));

            // Log the changes
            changeLog.WriteChangeLog();
        }
        /// <summary>
        /// Compares the 'after' general properties row with the state recorded by the matching
        /// constructor, then writes changeLog.
        /// </summary>
        public void DetectChanges(DataSetGlobalConfig.ServerPropertiesGeneralRow configRow)
        {
            StopWatch stopWatch = new StopWatch();
            globalConfig.DetectChanges(configRow);
            stopWatch.Stop(ClassTrace, "DetectChanges", TimeSpan.FromMilliseconds(200));

            // Log the changes
            changeLog.WriteChangeLog();
        }
        public void DetectChanges(DataSetGlobalConfig.ServerPropertiesRecordingRow configRow)
        {
            StopWatch stopWatch = new StopWatch();
            globalConfig.DetectChanges(configRow);
            stopWatch.Stop(ClassTrace, "DetectChanges", TimeSpan.FromMilliseconds(200));

            // Log the changes
            changeLog.WriteChangeLog();
        }
        public void DetectChanges(DataSetGlobalConfig.ServerPropertiesSIPRow configRow)
        {
            StopWatch stopWatch = new StopWatch();
            globalConfig.DetectChanges(configRow);
            stopWatch.Stop(ClassTrace, "DetectChanges", TimeSpan.FromMilliseconds(200));

            // Log the changes
            changeLog.WriteChangeLog();
        }
    } // End of Class

} // End of Namespace
