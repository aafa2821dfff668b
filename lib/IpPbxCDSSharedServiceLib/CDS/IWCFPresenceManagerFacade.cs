/*
 * Declares the WCF contract that lets the presence manager pull its configuration from the
 * configuration data store and push state back to it: phonebook states, active calls, device
 * sessions, sync and avatar messages, and its own activation state. Every operation is
 * request-reply with a fixed Action and ReplyAction, so the caller waits for the reply even on
 * void operations. Renaming a method here changes nothing on the wire, but changing an Action
 * string breaks dispatch with existing peers.
 */
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxCDSSharedServiceLib.CDS
{
    /// <summary>
    /// Service contract of the presence manager facade that the configuration data store hosts and
    /// the presence manager calls (configuration, device lists, phonebook states, sync messages).
    /// </summary>
    [ServiceContract]
    public interface IWCFPresenceManagerFacade {
        
        /// <summary>
        /// Returns the whole presence configuration in one reply, as a snapshot rather than a
        /// subscription.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReadConfiguration", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReadConfigurationResponse")]
        TPresenceConfiguration ReadConfiguration();
        
        /// <summary>
        /// Plain and rich states travel as two independent arrays in one call, so a batch can carry
        /// either kind or both, and neither array's length depends on the other's.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/SetMultiplePhonebookStatus", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/SetMultiplePhonebookStatusResponse")]
        void SetMultiplePhonebookStatus(UserPhonebookStatus[] aUserStatusList, UserPhonebookRichStatus[] aRichUserStatusList);
        
        /// <summary>
        /// System.Version is serializable, so the peer's version arrives as a value the caller can
        /// compare.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/GetVersion", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/GetVersionResponse")]
        System.Version GetVersion();
        
        /// <summary>
        /// The sync message is an opaque string, passed on together with the port it arrived on and
        /// the address to answer on.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveSyncMessage", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveSyncMessageResponse")]
        void ReceiveSyncMessage(int iPortID, string SyncMessage, string CallbackAddress);
        
        /// <summary>
        /// Carries only a new callback address for a port, with no sync message attached.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/UpdateCallbackAddress", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/UpdateCallbackAddressResponse")]
        void UpdateCallbackAddress(int portId, string callbackAddress);
        
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/SetIpPbxSrvRunningState", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/SetIpPbxSrvRunningStateResponse")]
        void SetIpPbxSrvRunningState(bool bIsRunning);
        
        /// <summary>
        /// Only activation says whether this side is master; OnDeactivate carries nothing.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/OnActivate", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/OnActivateResponse")]
        void OnActivate(bool bIsMaster);
        
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/OnDeactivate", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/OnDeactivateResponse")]
        void OnDeactivate();
        
        /// <summary>
        /// Incremental update: new calls arrive as full records, removed calls only as their int
        /// identifiers.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/UpdateActiveCallList", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/UpdateActiveCallListResponse")]
        void UpdateActiveCallList(TActiveCall[] aNewActiveCalls, int[] aRemovedActiveCalls);
        
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/AddUserDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AddUserDeviceResponse")]
        void AddUserDevice(string sSessionID, TUserDevice tUserDevice);
        
        /// <summary>
        /// Removal sends no device record, only the user id, IP address and session id that
        /// identify the device.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/RemoveUserDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/RemoveUserDeviceResponse")]
        void RemoveUserDevice(int iUserID, string sIpAddress, string sSessionID);
        
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/AddTrunkDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AddTrunkDeviceResponse")]
        void AddTrunkDevice(string sSessionID, TTrunkDevice tTrunkDevice);
        
        /// <summary>
        /// Trunks follow the same pattern as user devices: a full record on add, identifying values
        /// only on remove.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/RemoveTrunkDevice", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/RemoveTrunkDeviceResponse")]
        void RemoveTrunkDevice(int iTrunkID, string sIpAddress, string sSessionID);
        
        /// <summary>
        /// Carries only the user id and none of the changed data.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/AnnounceUserPresenceDataChange", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/AnnounceUserPresenceDataChangeResponse")]
        void AnnounceUserPresenceDataChange(int iUserId);
        
        /// <summary>
        /// Takes and returns nothing, so a normal return only shows that the channel and the
        /// service answer.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/Ping", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/PingResponse")]
        void Ping();
        
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/ResetDeviceLists", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ResetDeviceListsResponse")]
        void ResetDeviceLists();
        
        /// <summary>
        /// Avatar bitmaps arrive as an array, together with the port they came from.
        /// </summary>
        [OperationContract(Action="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveAvatarBitmapsMessage", ReplyAction="http://tempuri.org/IWCFPresenceManagerFacade/ReceiveAvatarBitmapsMessageResponse")]
        void ReceiveAvatarBitmapsMessage(int iPortID, TAvatarBitmap[] bitmaps);
    }
}
