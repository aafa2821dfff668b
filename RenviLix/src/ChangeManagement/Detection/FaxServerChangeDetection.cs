/*
 * Detects changes to the fax server configuration by holding one snapshot object and copying rows
 * onto it. A constructor builds the snapshot from a row. DetectChanges copies each row's values
 * onto that snapshot in place while a change tracker listens to its property events, and the
 * shared change log is labelled with the server ID. Afterwards the snapshot holds the new values
 * for the next call.
 */
using SWConfigDataLib.Datamanager;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;
using RenviLix.Transport.FaxServerConfig;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    public class FaxServerChangeDetection
    {
        /// <summary>
        /// Only one snapshot is kept: with several rows in the data set it holds the last one, and
        /// DetectChanges applies every row onto it, so each row is compared with the row before it.
        /// </summary>
        private TFaxServerConfig faxServerConfig;
        private FaxServerChangeLog changeLog;

        public FaxServerChangeDetection(DataSetFaxServer ds, TFaxServerConfigEnum tEnum, FaxServerChangeLog changeLog)
        {
            this.changeLog = changeLog;

            foreach (DataSetFaxServer.FaxServerConfigRow serverRow in ds.FaxServerConfig)
            {
                faxServerConfig = getConfig(serverRow);
            }
        }

        public FaxServerChangeDetection(DataSetFaxServer.FaxServerConfigRow serverRow, TFaxServerConfigEnum.TFaxServerConfigEntry server, FaxServerChangeLog changeLog)
        {
            this.changeLog = changeLog;
            faxServerConfig = getConfig(serverRow);
        }


        public void DetectChanges(DataSetFaxServer.FaxServerConfigRow serverRow)
        {
            // The snapshot is set only when the constructor saw a row.
            changedFaxServerConfig(faxServerConfig, serverRow);
        }

        public void DetectChanges(DataSetFaxServer ds)
        {
            // Check for changes to items in the originals.
            foreach (DataSetFaxServer.FaxServerConfigRow serverRow in ds.FaxServerConfig)
            {
                DetectChanges(serverRow);
            }
        }


        internal static TFaxServerConfig getConfig(DataSetFaxServer.FaxServerConfigRow row)
        {
            var tConfig = new TFaxServerConfig();
            applyEntry(tConfig, row);
            return tConfig;
        }

        private static void applyEntry(TFaxServerConfig config, DataSetFaxServer.FaxServerConfigRow row)
        {
            Helper.ApplyPropertyValues(config, row);
        }

        internal bool changedFaxServerConfig(TFaxServerConfig config, DataSetFaxServer.FaxServerConfigRow row)
        {
            var tracker = new ChangeTracker(false);

            changeLog.ClearCurrent();
            // The current name is a fixed label rather than a looked-up name, unlike the per-user
            // fax client check.
            changeLog.CurrentID = config.ServerID;
            changeLog.CurrentName = "Fax Server";
            config.Log = changeLog;

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            applyEntry(config, row);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            config.StopLog();

            return tracker.HasBeenChanged;
        }
    }
}
