/*
 * Counts repeated failures for one user ID against a limit held in the static MaxAttempts, which
 * Init loads from the first global configuration row. A new instance starts at one, Increase adds
 * at most one per second, and Reset sets the count back to zero, with each step traced against the
 * limit.
 */
using System;

namespace RenviLix.Security
{
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;

    /// <summary>
    /// Failed attempts (authentification)
    /// </summary>
    public class FailedAttempts
    {

        static STraceInfo ClassTrace = new STraceInfo(TraceModules.SelfcareWS, typeof(FailedAttempts));
        /// <summary>
        /// Stays -1 until Init finds a configuration row; any value of zero or less makes Increase
        /// reset the count instead of raising it.
        /// </summary>
        internal static short MaxAttempts = -1;
        int userID = 0;
        int counter = 0;
        DateTime lastAttempt;

        /// <summary>
        /// initialize class
        /// </summary>
        public static void Init()
        {
            DMGlobalConfig globalConfCache = new DMGlobalConfig();
            DataSetGlobalConfig globalConfig = new DataSetGlobalConfig();
            globalConfCache.fillDataSet(ref globalConfig);

            // With no rows, MaxAttempts keeps its previous value, which is -1 on the first run.
            if (globalConfig.GlobalConfig.Rows.Count > 0)
            {
                MaxAttempts = globalConfig.GlobalConfig[0].MaxFailedLoginAttempts;
            }
        }

        /// <summary>
        /// FailedAttempt, constructor
        /// </summary>
        /// <param name="userID">ID of user</param>
        public FailedAttempts(int userID)
        {
            ClassTrace.TraceWarning("FailedAttempts", "(UserID: {0}), Count: 1/{1}", userID
                                , MaxAttempts);
            this.userID  = userID;
            // The constructor itself counts the first failure, so a fresh instance already reports
            // Value 1.
            counter      = 1;
            lastAttempt  = DateTime.Now;
        }

        /// <summary>
        /// the number of failed attempts
        /// </summary>
        public int Value
        {
            get
            {
                return counter;
            }
        }

        /// <summary>
        /// Increase the counter
        /// </summary>
        public int Increase()
        {
            // Calls within one second of the last counted attempt leave both counter and
            // lastAttempt unchanged; with calls at 0 s (constructor, 1), 0.5 s (still 1) and 2 s,
            // the count becomes 2, because the 0.5 s call did not move lastAttempt.
            if (DateTime.Now.Subtract(lastAttempt).TotalMilliseconds > 1000)
            {
                if (MaxAttempts > 0)
                {
                    counter++;
                    lastAttempt = DateTime.Now;
                    ClassTrace.TraceWarning("Increase", "() UserID: {0}, Count: {1}/{2}", userID, counter, MaxAttempts);
                }
                else
                {
                    // A limit of zero or less turns counting off, so the count drops to 0 and
                    // lastAttempt is not advanced.
                    counter = 0;
                }
            }
            return counter;
        }

        /// <summary>
        /// Reset the counter (this object gets freed afterwards)
        /// </summary>
        public void Reset()
        {
            counter     = 0;
            // Moving lastAttempt here also means an Increase within the next second after a reset
            // is ignored.
            lastAttempt = DateTime.Now;
            ClassTrace.TraceInfo("Reset", "() UserID: {0}", userID);
        }

    }
}
