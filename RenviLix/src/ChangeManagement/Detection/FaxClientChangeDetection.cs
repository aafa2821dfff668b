/*
 * Detects changes to per-user fax client local settings by keeping snapshot objects built from
 * data rows and copying later rows onto them. The constructors take the snapshots, and
 * DetectChanges picks the snapshot for a row's user. changedFaxClientConfig then labels the shared
 * change log with that user and copies the row onto the snapshot while a change tracker listens to
 * its property events. The snapshot then holds the new values for the next call.
 */
using System.Collections.Generic;
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    public class FaxClientChangeDetection
    {
        /// <summary>
        /// After the data set constructor this holds the last row's snapshot; the row constructor
        /// sets only this field.
        /// </summary>
        private TFaxClientLocalConfig faxClientConfig;
        /// <summary>
        /// Filled only by the data set constructor, where a later row with the same user ID
        /// replaces an earlier one.
        /// </summary>
        private readonly Dictionary<int, TFaxClientLocalConfig> faxClientConfigs = new Dictionary<int, TFaxClientLocalConfig>();
        private FaxServerChangeLog changeLog;


        public FaxClientChangeDetection(DataSetFaxServer ds, FaxServerChangeLog changeLog)
        {
            this.changeLog = changeLog;

            // Each row is kept as a snapshot by user ID; a row of another user is compared against
            // an empty configuration of its user.
            foreach (DataSetFaxServer.FaxClientLocalConfigRow faxClientRow in ds.FaxClientLocalConfig)
            {
                faxClientConfig = getConfig(faxClientRow);
                faxClientConfigs[faxClientConfig.UserID] = faxClientConfig;
            }
        }

        public FaxClientChangeDetection(DataSetFaxServer.FaxClientLocalConfigRow row, FaxServerChangeLog changeLog)
        {
            this.changeLog = changeLog;
            faxClientConfig = getConfig(row);

        }

        public void DetectChanges(DataSetFaxServer.FaxClientLocalConfigRow row)
        {
            TFaxClientLocalConfig config;
            // A full snapshot is built from the row only to read its user ID. With the row
            // constructor the dictionary is empty, so the row is applied to faxClientConfig
            // whatever its user ID. If the data set had no rows, a fresh config for row.UserID is
            // used and is not stored.
            if (!faxClientConfigs.TryGetValue(getConfig(row).UserID, out config))
                config = (faxClientConfigs.Count == 0 ? faxClientConfig : null) ?? new TFaxClientLocalConfig { UserID = row.UserID };
            changedFaxClientConfig(config, row);
        }

        /// <summary>
        /// Every row is compared against the snapshot held for its user, which is updated after
        /// each comparison.
        /// </summary>
        public void DetectChanges(DataSetFaxServer ds)
        {
            // Check for changes to items in the originals.
            foreach (DataSetFaxServer.FaxClientLocalConfigRow faxClientRow in ds.FaxClientLocalConfig)
            {
                DetectChanges(faxClientRow);
            }
        }


        internal static TFaxClientLocalConfig getConfig(DataSetFaxServer.FaxClientLocalConfigRow row)
        {
            var tConfig = new TFaxClientLocalConfig();
            applyEntry(tConfig, row);
            return tConfig;
        }

        private static void applyEntry(TFaxClientLocalConfig config, DataSetFaxServer.FaxClientLocalConfigRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        internal bool changedFaxClientConfig(TFaxClientLocalConfig config, DataSetFaxServer.FaxClientLocalConfigRow row)
        {
            var tracker = new ChangeTracker(false);

            changeLog.ClearCurrent();
            changeLog.CurrentID = config.UserID;
            changeLog.CurrentName = ObjectNames.GetUserName(config.UserID);
            config.Log = changeLog;

            // The tracker is attached only around applyEntry, so only values copied from this row
            // count as changes; DetectChanges ignores the returned flag.
            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyEntry(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            config.StopLog();

            return tracker.HasBeenChanged;
        }
    }
}
