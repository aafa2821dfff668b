namespace Velvodex.Core.PresenceSync.Contracts.Interfaces
{
    /// <summary>
    /// Receives presence changes. CdsSubsystem raises it with a one-item list per notification, and
    /// only for users of the local site.
    /// </summary>
    public delegate void NotifyVelvodexPresenceChangedCallback(System.Collections.Generic.IEnumerable<Velvodex.Core.PresenceSync.Contracts.Model.CdsRestApiUserPresence> userStatesChanged);

    /// <summary>
    /// This interface abstracts all the communication with the VelvodexWare
    /// </summary>
    public interface ICdsSubsystem
    {
        event NotifyVelvodexPresenceChangedCallback OnNotifyVelvodexPresenceChanged;

        /// <summary>
        /// Raised only when a received configuration actually changed a stored value.
        /// </summary>
        event System.EventHandler OnNotifyConfigurationChanged;

        /// <summary>
        /// Raised when the server status notification reports the server as active.
        /// </summary>
        event System.EventHandler OnNotifyIpPbxServerStarted;

        /// <summary>
        /// Start cyclically sync the user list from VelvodexWare
        /// </summary>
        void StartUserSync(System.Threading.CancellationToken stoppingToken);

        /// <summary>
        /// Connect the websocket connection to the CDS.
        /// </summary>
        void Connect(System.Threading.CancellationToken stoppingToken);
    }
}
