/*
 * Detects changes to port bundles by comparing a 'before' snapshot, passed to a constructor, with
 * the 'after' data passed to detectChanges. Four detectors cover host enabling, ports, routed
 * numbers and routing time slices, and all of them add their findings to one shared PortChangeLog.
 * After they run, detectChanges reports the ID of the first 'Added' entry in that log to the
 * caller and then writes the log.
 */
using System;
using System.Linq;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport.PortBundle;

namespace RenviLix.ChangeManagement.Detection
{
    public class PortBundleEnumChangeDetector
    {
        private PortHostEnabledChangeDetection portHostEnabled;
        private PortChangeDetection portDetection;
        private RoutedNumbersChangeDetection routedNumbers;
        private RoutingTimeSliceChangeDetection timeslices;
        /// <summary>
        /// Shared by all four detectors, so one log holds the combined results that the portIdAdded
        /// search scans.
        /// </summary>
        private PortChangeLog changeLog;

        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.CONFIG_DATA_WS_DATA_ACCESS, typeof(PortBundleEnumChangeDetector));

        public PortBundleEnumChangeDetector(DataSetPortBundle ds, TPortBundleEnum tEnum)
        {
            changeLog = new PortChangeLog();
            StopWatch stopWatch = new StopWatch();
            portHostEnabled = new PortHostEnabledChangeDetection(ds, tEnum, changeLog);
            portDetection = new PortChangeDetection(ds, tEnum, changeLog);
            routedNumbers = new RoutedNumbersChangeDetection(ds, tEnum, changeLog);
            timeslices = new RoutingTimeSliceChangeDetection(ds, tEnum, changeLog);
            // The trace call passes the number of PortBundle rows in ds, for example "12
            // PortBundles".
            stopWatch.Stop(ClassTrace, "()", TimeSpan.FromMilliseconds(200), String.Format("{0} PortBundles", ds.PortBundle.Count));
        }

        /// <summary>
        /// Single-bundle variant. It records the state of one bundle row and its transport entry
        /// and does no timing. Pair it with detectChanges(PortBundleRow, out int?).
        /// </summary>
        public PortBundleEnumChangeDetector(DataSetPortBundle.PortBundleRow bundleRow, TPortBundleEnum.TPortBundleEntry tEntry)
        {
            changeLog = new PortChangeLog();
            portHostEnabled = new PortHostEnabledChangeDetection(bundleRow, tEntry, changeLog);
            portDetection = new PortChangeDetection(bundleRow, tEntry, changeLog);
            routedNumbers = new RoutedNumbersChangeDetection(bundleRow, tEntry, changeLog);
            timeslices = new RoutingTimeSliceChangeDetection(bundleRow, tEntry, changeLog);
        }

        public void detectChanges(DataSetPortBundle ds, out int? portIdAdded)
        {
            // Starts as null so that the caller gets null when no detector logs an addition.
            portIdAdded = null;
            StopWatch stopWatch = new StopWatch();
            portHostEnabled.detectChanges(ds);
            portDetection.DetectChanges(ds);
            routedNumbers.DetectChanges(ds);
            timeslices.DetectChanges(ds);
            stopWatch.Stop(ClassTrace, "detectChanges", TimeSpan.FromMilliseconds(200), String.Format("{0} PortBundles", ds.PortBundle.Count));
            // Takes the first Added change in GetChanges order. If the log holds a modification
            // for item 5 and then additions for items 7 and 9, portIdAdded becomes 7 and 9 is not
            // reported.
            var change = changeLog.GetChanges().FirstOrDefault(x => x.KindOfChange == IpPbx.Configuration.Model.Info.KindOfChange.Added);
            if (change != null)
            {
                portIdAdded = change.ItemID;
            }
            // The search above runs first, so the added ID is read from the log before the log is
            // written.
            changeLog.WriteChangeLog();
        }

        public void detectChanges(DataSetPortBundle.PortBundleRow bundleRow, out int? portIdAdded)
        {
            portIdAdded = null;
            portHostEnabled.detectChanges(bundleRow);
            portDetection.DetectChanges(bundleRow);
            routedNumbers.DetectChanges(bundleRow);
            timeslices.DetectChanges(bundleRow);
            // Same first-Added search as in the dataset overload, applied to the results for this
            // single bundle.
            var change = changeLog.GetChanges().FirstOrDefault(x => x.KindOfChange == IpPbx.Configuration.Model.Info.KindOfChange.Added);
            if (change != null)
            {
                portIdAdded = change.ItemID;
            }
            changeLog.WriteChangeLog();
        }
    }

}
