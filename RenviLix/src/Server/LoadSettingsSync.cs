using System;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Properties;

namespace RenviLix.Server
{
    /// <summary>
    /// Helper class initializing the CDSLib.Settings object in a thead save way.
    /// 
    /// Accessing Properties.Settings.Default without lock may cause a time gap between upgrade and saving.
    /// During this time the object may return wrong content.
    /// This class helps to create a static object an providing a pointer to it thread saving. 
    /// </summary>
    public class LoadSettingsSync
    {
        protected static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRACE_WSLIB_SETTINGS, typeof(LoadSettingsSync));

        /// <summary>
        /// A private static string instance serves as the lock object and is exposed through Mutex
        /// so callers can join the same lock.
        /// </summary>
        private static object mutex = "LoadSettingsSync";
        private static RenviLix.Properties.Settings Settings = null;

        public static object Mutex
        {
            get { return mutex; }
        }

        /// <summary>
        /// Load the settings, this will also be done automatically at first access.
        /// </summary>
        public static void Init()
        {
            GetWSLibSettings();
        }

        /// <summary>
        /// Get settings object thread saved.
        /// </summary>
        /// <returns></returns>
        public static RenviLix.Properties.Settings GetWSLibSettings()
        {
            // Creation and upgrade run inside the lock, so no thread sees the settings object
            // between Upgrade and Save.
            lock (mutex)
            {
                if (Settings == null)
                {
                    Settings = new Properties.Settings();
                    CheckUpgrade();
                }
                return Settings;
            }
        }

        /// <summary>
        /// Check if the settings file was part of uspgrading or deal with the old and obsolete localuser settings file.
        /// If the upgrade flag is set, store the new settings imediatly.
        /// </summary>
        private static void CheckUpgrade()
        {
            if (Settings.NeedsUpgrade)
            {
                try
                {
                    Settings.Upgrade();
                    // The flag is cleared before Save so that the saved file records that the
                    // upgrade is done and it is not repeated at the next start.
                    Settings.NeedsUpgrade = false;
                    Settings.Save();
                    ClassTrace.Trace("CheckUpgrade", "Upgrade done");
                    ClassTrace.TraceVerbose("CheckUpgrade", "File: " + GetUserConfigFileLocation());
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("CheckUpgrade", "Failed:");
                    ClassTrace.TraceException(ex, true);
                }
            }
            else
            {
                ClassTrace.Trace("CheckUpgrade", "Upgrade not required");
            }
        }

        private static string GetUserConfigFileLocation()
        {
            return System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal)?.FilePath;
        }
    }
}
