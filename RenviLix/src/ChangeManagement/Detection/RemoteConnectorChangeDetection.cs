/*
 * Keeps a snapshot of the remote connector configuration and reports whether a later configuration
 * differs from it. GetConfig copies the six certificate and enable settings directly, and copies
 * each of the four endpoints that is present through Helper.ApplyPropertyValues. ChangedConfig
 * copies only the scalar settings onto the snapshot under a change tracker, so endpoint
 * differences are not detected there. A detected change sends the updated snapshot to
 * ChangeManager.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.CDSSharedLib;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Transport;

// ReSharper disable once CheckNamespace
namespace RenviLix.ChangeManagement.Detection
{
    public class RemoteConnectorChangeDetection
    {
        private readonly GlobalConfigChangeLog _changeLog;

        /// <summary>
        /// Updated in place by every ChangedConfig call and exposed through OriginalConfig.
        /// </summary>
        private readonly TRemoteConnectorConfig _orignalConfig;

        public RemoteConnectorChangeDetection(RemoteConnectorConfig config)
        {
            _changeLog = new GlobalConfigChangeLog();
            _orignalConfig = GetConfig(config);
        }

        internal TRemoteConnectorConfig OriginalConfig => _orignalConfig;


        public bool DetectChanges(RemoteConnectorConfig config)
        {
            // Returns true when there is no snapshot; otherwise it returns the comparison result,
            // and the comparison also updates the snapshot.
            return _orignalConfig == null || ChangedConfig(_orignalConfig, config);
        }


        public static TRemoteConnectorConfig GetConfig(RemoteConnectorConfig config)
        {
            var tConfig = new TRemoteConnectorConfig();
            ApplyConfig(tConfig, config);

            // Each endpoint gets its own copy, and a missing endpoint stays null in the snapshot.
            if (config.AuthenticationEndpoint != null)
            {
                tConfig.AuthenticationEndpoint = GetConfig(config.AuthenticationEndpoint);
            }
            else
            {
                tConfig.AuthenticationEndpoint = null;
            }
            if (config.AuthenticationFallbackEndpoint != null)
            {
                tConfig.AuthenticationFallbackEndpoint = GetConfig(config.AuthenticationFallbackEndpoint);
            }
            else
            {
                tConfig.AuthenticationFallbackEndpoint = null;
            }
            if (config.ConnectorEndpoint != null)
            {
                tConfig.ConnectorEndpoint = GetConfig(config.ConnectorEndpoint);
            }
            else
            {
                tConfig.ConnectorEndpoint = null;
            }
            if (config.ConnectorFallbackEndpoint != null)
            {
                tConfig.ConnectorFallbackEndpoint = GetConfig(config.ConnectorFallbackEndpoint);
            }
            else
            {
                tConfig.ConnectorFallbackEndpoint = null;
            }
            return tConfig;
        }


        internal static TEndPoint GetConfig(EndPoint config)
        {
            TEndPoint e = new TEndPoint();
            Helper.ApplyPropertyValues(e, config);
            return e;
        }



        private static void ApplyConfig(TRemoteConnectorConfig tconfig, RemoteConnectorConfig config)
        {
            tconfig.RootCertificateThumbprint = config.RootCertificateThumbprint;
            tconfig.ServerCertificateThumbprint = config.ServerCertificateThumbprint;
            tconfig.ClientCertificateThumbprint = config.ClientCertificateThumbprint;
            // The mode enum is stored as its integer value on the transport object.
            tconfig.CertificateMode = (int)config.CertificateMode;
            tconfig.Enabled = config.Enabled;
            tconfig.SystemManagedCertificateSecurity = config.SystemManagedCertificateSecurity;
        }



        internal bool ChangedConfig(TRemoteConnectorConfig config, RemoteConnectorConfig changedConfig)
        {
            // This method detects changes to a RemoteConnectorConfig
            // It will proces any changes and generate notifications when necessary.


            var tracker = new ChangeTracker(true);
            // Unlike the fax checks, the log's current entry is not cleared first; only its name
            // and ID are set.
            _changeLog.CurrentName = "Remote Connector Config";
            _changeLog.CurrentID = config.Id;
            config.Log = _changeLog;

            config.PropertyChanged += tracker.PropertyChangedEventHandler;
            //Apply the changes in DataRow values to wscf config.
            ApplyConfig(config, changedConfig);
            config.PropertyChanged -= tracker.PropertyChangedEventHandler;

            config.StopLog();

            // The snapshot passed on already holds the new values, since ApplyConfig wrote them
            // onto it.
            if (tracker.HasBeenChanged)
            {
                //Config has been changed, so notify that there is new RemoteConnectorConfiguration
                // ReSharper disable once RedundantArgumentDefaultValue
                ChangeManager.NotifyRemoteConnectorConfigChanged(config.Id, config);
            }
            return tracker.HasBeenChanged;
        }
    }
}
