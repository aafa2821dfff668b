/*
 * Recalculates the daylight-saving delta of every location at most once per configured interval,
 * and sends change notifications for all locations when the update reports changes.
 * DLSTCalculation creates the single instance on first use and then runs a check at once. The
 * constructor reads the last calculation time and the interval from global configuration and
 * starts a repeating timer that runs the same check. A completed calculation writes its time back
 * to global configuration, and a later construction starts from that stored time.
 */
using System;
using System.Timers;

using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Factories;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;

namespace RenviLix.Server
{
    /// <summary>
    /// Maintenance of Delta DST datafield of location table.
    /// </summary>
    public class DLSTManager
    {
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRACE_WSLIB_SETTINGS, typeof(DLSTManager));

        private static DLSTManager instance = null;

        private TimeSpan m_tInterval;
        private Timer m_Timer;
        private DateTime m_LastDLSTCalculation;

        private DLSTManager()
        {
            DMGlobalConfig gc = new DMGlobalConfig();

            // A value 32 days in the past is longer than the 7-day default interval, so the first
            // check calculates.
            m_LastDLSTCalculation = (DateTime)gc.ReadGlobalConfigItem("CDS", "GlobalConfig", "LastDLSTCalc", DateTime.Now.Subtract(new TimeSpan(32, 0, 0, 0)), false);

            // The interval is stored as text; if it cannot be parsed, seven days is used.
            if (!TimeSpan.TryParse((string)gc.ReadGlobalConfigItem("CDS", "GlobalConfig", "DLSTCalcInterval", System.TimeSpan.FromDays(7).ToString(), true), out m_tInterval))
            {
                m_tInterval = new TimeSpan(7, 0, 0, 0);
            }

            m_Timer = new System.Timers.Timer();
            m_Timer.AutoReset = true;
            m_Timer.Enabled = true;
            // One extra minute makes the elapsed time at a tick strictly exceed the interval.
            // Example: 7 days gives 604800000 + 60000 = 604860000 ms, so the comparison with ">"
            // passes.
            m_Timer.Interval = m_tInterval.TotalMilliseconds + System.TimeSpan.FromMinutes(1).TotalMilliseconds;
            m_Timer.Elapsed += new ElapsedEventHandler(m_Timer_Elapsed);
            m_Timer.Start();

            ClassTrace.Trace("DLSTManager", string.Format("Interval: {0}", m_tInterval));
        }

        private void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _DLSTCalculation();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("_DLSTCalculation", "_DLSTCalculation failed with {0}", exc.Message);
                ClassTrace.TraceException(exc, true);
            }
        }

        private void _DLSTCalculation()
        {
            System.TimeSpan toF = System.DateTime.Now.Subtract(m_LastDLSTCalculation);
            if (toF > m_tInterval)
            {
                ClassTrace.TraceInfo("_DLSTCalculation", "() Last calcualtion was {0} ago. Start new calculation:", toF);
                DMLocation l = new DMLocation();
                DataSetLocations locations = new DataSetLocations();
                // Loads every location with no ordering. updateDataSet writes the recalculated
                // rows back and reports in changed whether anything differed.
                l.fillDataSet(ref locations, new OrderBy[0], DMLocation.SubtableNames.None);
                bool changed;
                l.updateDataSet(locations, out changed);

                // The time is stored only after the update returns, so an exception leaves the old
                // time and the next tick tries again.
                m_LastDLSTCalculation = System.DateTime.Now;
                new DMGlobalConfig().WriteGlobalConfigItem("CDS", "GlobalConfig", "LastDLSTCalc", m_LastDLSTCalculation);

                // The elapsed time here is close to zero, so the traced next run is about one full
                // interval away.
                toF = System.DateTime.Now.Subtract(m_LastDLSTCalculation);
                ClassTrace.Trace("DLSTCalculation", string.Format("DLST of location calculated. Changes detected: {0}, Next calculation in {1}", changed, m_tInterval - toF));

                if (changed)
                {
                    // Every loaded location is notified, not only the rows that changed.
                    foreach (DataSetLocations.LocationsRow lr in locations.Locations)
                    {
                        ChangeManager.NotifyLocationEntryChanged(lr.LocationID, ChangeManagement.Detection.LocationChangeDetection.getConfig(lr), false, false);
                    }
                }
            }
            else
            {
                ClassTrace.Trace("DLSTCalculation", string.Format("() Last calculation was {0} ago. Skip new calculation. Next calculation in {1}", toF, m_tInterval - toF));
            }
        }

        /// <summary>
        /// Calculate new DST for locations if the last calculation is older than the configured interval.
        /// </summary>
        public static void DLSTCalculation()
        {
            try
            {
                // The instance is created on the first call, which also starts its timer.
                if (instance == null)
                {
                    instance = new DLSTManager();
                }

                instance._DLSTCalculation();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("DLST of location calculation failed.");
                ClassTrace.TraceException(ex);
            }
        }
    }
}
