/*
 * Declares the WCF contract on which the configuration data store pushes changes into the presence
 * manager: sync broadcasts, routing, trunk and signalling configuration, single-user updates, rich
 * and away states, appointments, number and device availability, mobile devices and reg-less
 * publications. All operations are request-reply with fixed Action strings, and only
 * PresentityExits returns data. Parameter names become element names in the message body, so
 * renaming a parameter breaks existing callers even when its type stays the same.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Interfaces.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.Interfaces.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxCDSSharedServiceLib.PresMgr
{
    /// <summary>
    /// Service contract of the CDS facade that the presence manager hosts and the configuration
    /// data store calls to feed presence (configuration updates, rich states, appointments,
    /// devices, publications). The data store's client copy sends arrays where this contract
    /// takes lists; both have the same wire format.
    /// </summary>
    [ServiceContract]
    public interface IWCFCDSFacade
    {

        /// <summary>
        /// One message string goes to every receiver in the array.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/BroadcastSyncMessage", ReplyAction = "http://tempuri.org/IWCFCDSFacade/BroadcastSyncMessageResponse")]
        void BroadcastSyncMessage(TSyncMessageReceiver[] aReceivers, string msg);

        /// <summary>
        /// Routings use the nested TRouting type, the same type the full TPresenceConfiguration
        /// holds.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UpdateRoutingConfig", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UpdateRoutingConfigResponse")]
        void UpdateRoutingConfig(TPresenceConfiguration.TRouting[] acRoutings);

        /// <summary>
        /// Takes no arguments, so the receiver works from its own user and trunk state.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SendAllUserIntersiteStatusOnAllTrunks", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SendAllUserIntersiteStatusOnAllTrunksResponse")]
        void SendAllUserIntersiteStatusOnAllTrunks();

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SendUserBitmapsOnTrunks", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SendUserBitmapsOnTrunksResponse")]
        void SendUserBitmapsOnTrunks(TAvatarBitmap[] bitmaps);

        /// <summary>
        /// Away and appointment each carry their own text and expiration DateTime; the last two
        /// flags choose whether a federated appointment shows the user as away and whether it
        /// becomes the away text.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetRichStatus", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetRichStatusResponse")]
        void SetRichStatus(int iUserID, bool bIsAway, bool bDoNotDisturb, string sAwayText, DateTime dAwayExpirationDate, string sAppointmentText, DateTime dAppointmentExpirationDate, bool bShowMeAwayByFederatedAppointment, bool bShowFederatedAppointmentAsAwayText);

        /// <summary>
        /// New appointments arrive as full records and removed ones only as int ids;
        /// processBusyInfo is passed through unchanged with them.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetAppointments", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetAppointmentsResponse")]
        void SetAppointments(int iUserID, bool processBusyInfo, List<TAppointment> newAppointments, List<int> removedAppointments);

        /// <summary>
        /// Away detection applies to one device session of the user, not to the user as a whole.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetDetectedAwayStatus", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetDetectedAwayStatusResponse")]
        void SetDetectedAwayStatus(int iUserID, string sDeviceSessionID, bool bIsAway);

        /// <summary>
        /// The login time is a long rather than a DateTime; every other detail of the device is
        /// sent as a string.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/RegisterMobileDevice", ReplyAction = "http://tempuri.org/IWCFCDSFacade/RegisterMobileDeviceResponse")]
        void RegisterMobileDevice(int userID, string deviceName, string deviceSessionId, string ipAddress, string privateIPAddress, long loginTime, string version, string language, string os, string osVersion);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UnregisterMobileDevice", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UnregisterMobileDeviceResponse")]
        void UnregisterMobileDevice(int userId, string deviceSessionId);

        /// <summary>
        /// Needs only the user id, unlike UnregisterMobileDevice, which also names a device
        /// session.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UnregisterAllMobileDevices", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UnregisterAllMobileDevicesResponse")]
        void UnregisterAllMobileDevices(int userId);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/ReloadUserAndTrunks", ReplyAction = "http://tempuri.org/IWCFCDSFacade/ReloadUserAndTrunksResponse")]
        void ReloadUserAndTrunks();

        /// <summary>
        /// Although named for user group signalling, it takes a whole TPresenceConfiguration.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UpdateUserGroupSignallingConfig", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UpdateUserGroupSignallingConfigResponse")]
        void UpdateUserGroupSignallingConfig(TPresenceConfiguration cConfig);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/AddOrUpdateSingleUser", ReplyAction = "http://tempuri.org/IWCFCDSFacade/AddOrUpdateSingleUserResponse")]
        void AddOrUpdateSingleUser(TPresenceConfiguration.TUser user);

        /// <summary>
        /// The only operation with a result: a bool for the pair of site id and user id.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/PresentityExits", ReplyAction = "http://tempuri.org/IWCFCDSFacade/PresentityExitsResponse")]
        bool PresentityExits(int siteId, int userId);

        /// <summary>
        /// The reset flag and the lifetime in seconds apply to the whole batch of numbers sent for
        /// that device session.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetNumberAvailableStatus", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetNumberAvailableStatusResponse")]
        void SetNumberAvailableStatus(int iUserID, string sDeviceSessionID, TNumberStatus[] acNumbers, bool bResetAllOldStatusInformation, int iSecondsToLife);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetDeviceStateAvailable", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetDeviceStateAvailableResponse")]
        void SetDeviceStateAvailable(int iUserID, string sSessionID, bool bAvailable);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/SetBusyLineInfo", ReplyAction = "http://tempuri.org/IWCFCDSFacade/SetBusyLineInfoResponse")]
        void SetBusyLineInfo(int iUserID, string sDeviceSessionID, bool value);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UpdateTrunkConfig", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UpdateTrunkConfigResponse")]
        void UpdateTrunkConfig(TPresenceConfiguration.TTrunk[] aTrunks);

        /// <summary>
        /// The login device type is an int, not an enum; the forwarding flags travel together with
        /// the forwarding number.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/UpdateSingleUserConfig", ReplyAction = "http://tempuri.org/IWCFCDSFacade/UpdateSingleUserConfigResponse")]
        void UpdateSingleUserConfig(QualilifiedEntityID cEntityID, int eLoginDeviceType, bool bFwdToVoiceMail, bool bFwdToNum, string sFwdNum);

        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublication", ReplyAction = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublicationResponse")]
        void AddRegLessPublication(TRegLessPublication publication);

        /// <summary>
        /// Batch form of AddRegLessPublication, taking an array of the same record type.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublications", ReplyAction = "http://tempuri.org/IWCFCDSFacade/AddRegLessPublicationsResponse")]
        void AddRegLessPublications(TRegLessPublication[] publications);
    }
}
