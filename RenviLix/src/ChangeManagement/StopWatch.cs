/*
 * Measures elapsed wall-clock time using DateTime.Now. It can optionally write that duration to a
 * trace, as a warning when it exceeds a threshold and as verbose output otherwise. Construction
 * starts the timing and Start restarts it. Each Stop overload measures from the latest Start
 * without resetting it, so Stop may be called repeatedly.
 */
using System;
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.ChangeManagement
{
    public class StopWatch
    {
        #region Methods

        public StopWatch()
        {
            Start();
        }

        /// <summary>
        /// Start the Stopwatch.
        /// </summary>
        public void Start()
        {
            startTime = DateTime.Now;
        }

        /// <summary>
        /// Returns the duration elapsed since Start().
        /// </summary>
        public TimeSpan Stop()
        {
            // Uses local time, so a system clock change between Start and Stop shifts the result.
            return DateTime.Now.Subtract(startTime);
        }

        public void Stop(STraceInfo trace, string method, TimeSpan warnLevel)
        {
            // Passing an empty string selects the shorter message format in the overload below.
            Stop(trace, method, warnLevel, "");
        }

        public void Stop(STraceInfo trace, string method, TimeSpan warnLevel, string details)
        {
            // A null trace or method makes the call a no-op, and no duration is measured or
            // traced.
            if (null == trace)
                return;
            if (null == method)
                return;

            TimeSpan interval = Stop();
            if (!string.IsNullOrEmpty(details))
            {
                // The comparison is strict, so an interval equal to warnLevel is traced as
                // verbose. For example, with warnLevel 500 ms, an elapsed time of 600 ms gives a
                // warning and 500 ms gives verbose output.
                if (interval > warnLevel)
                    trace.TraceWarning(method, "Duration: {0} ms / {1}", interval.TotalMilliseconds, details);
                else
                    trace.TraceVerbose(method, "Duration: {0} ms / {1}", interval.TotalMilliseconds, details);
            }
            else
            {
                if (interval > warnLevel)
                    trace.TraceWarning(method, "Duration: {0} ms", interval.TotalMilliseconds);
                else
                    trace.TraceVerbose(method, "Duration: {0} ms", interval.TotalMilliseconds);
            }
        }
        #endregion Methods

        #region Fields

        DateTime startTime;
        #endregion Fields
    }
}
