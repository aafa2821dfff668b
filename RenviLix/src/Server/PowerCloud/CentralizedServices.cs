/*
 * Event names and event types for the centralized services, plus the callback signature that
 * receives an event together with the websocket that delivered it.
 */
using IpPbx.Cloud.RegistrationApi.Model.Model;

namespace RenviLix.Server.PowerCloud
{
    public enum EventName
    {
        ReRegisterInstance,
        FeatureProfilesChanged,
        MaxConferenceRoomsChanged,
        NotifyServerCacheReload,
        NotifyUpdateFirmwareInformation,
        ResetRemoteStatus,
        UpdateFederationConfig,
        SendWelcomeMails,
        ReloadResellerInfo,
        EnqueueCertRenewals,
        PutFileDataLocationConfiguration,
        CheckForAbandonedRpsRegistrations,
    }

    /// <summary>
    /// Event categories, numbered 0 to 2 in declared order.
    /// </summary>
    public enum EventType
    {
        Notify,
        Action,
        Property
    }

    public delegate void NotifyCallback(CentralizedServicesWebsocket sender, CentralizedServicesEvent notify);
}
