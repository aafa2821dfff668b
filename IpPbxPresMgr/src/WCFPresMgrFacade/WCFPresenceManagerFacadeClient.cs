/*
 * WCF client for the data store's presence manager facade. Each method passes its arguments
 * unchanged to the channel and returns its result, so calls are synchronous and raise the
 * channel's communication and fault exceptions. Binding and endpoint are fixed at construction,
 * and instances come from ConnectionFactory. A failed call can leave the channel faulted, which is
 * why the callers here abort instead of closing.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxPresMgr.WCFPresMgrFacade
{
    /// <summary>
    /// Client of the presence manager facade of the configuration data store (the client class
    /// that goes with the generated contract in WCFPresMgrFacade.cs).
    /// </summary>
    public class WCFPresenceManagerFacadeClient : ClientBase<IWCFPresenceManagerFacade>, IWCFPresenceManagerFacade
    {
        /// <summary>
        /// ClientBase creates and opens the channel on first use, not here.
        /// </summary>
        public WCFPresenceManagerFacadeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public TPresenceConfiguration ReadConfiguration() => Channel.ReadConfiguration();

        /// <summary>
        /// Both lists travel in one request; NotifyPhonebookStateToCDSAction sends its whole batch
        /// this way.
        /// </summary>
        public void SetMultiplePhonebookStatus(UserPhonebookStatus[] aUserStatusList, UserPhonebookRichStatus[] aRichUserStatusList) => Channel.SetMultiplePhonebookStatus(aUserStatusList, aRichUserStatusList);

        public Version GetVersion() => Channel.GetVersion();

        public void ReceiveSyncMessage(int iPortID, string SyncMessage, string CallbackAddress) => Channel.ReceiveSyncMessage(iPortID, SyncMessage, CallbackAddress);

        public void UpdateCallbackAddress(int portId, string callbackAddress) => Channel.UpdateCallbackAddress(portId, callbackAddress);

        public void SetIpPbxSrvRunningState(bool bIsRunning) => Channel.SetIpPbxSrvRunningState(bIsRunning);

        /// <summary>
        /// SetIFBStateAction passes its master-or-standalone flag here.
        /// </summary>
        public void OnActivate(bool bIsMaster) => Channel.OnActivate(bIsMaster);

        public void OnDeactivate() => Channel.OnDeactivate();

        public void UpdateActiveCallList(TActiveCall[] aNewActiveCalls, int[] aRemovedActiveCalls) => Channel.UpdateActiveCallList(aNewActiveCalls, aRemovedActiveCalls);

        public void AddUserDevice(string sSessionID, TUserDevice tUserDevice) => Channel.AddUserDevice(sSessionID, tUserDevice);

        /// <summary>
        /// The IP address comes before the session id, here and in RemoveTrunkDevice.
        /// </summary>
        public void RemoveUserDevice(int iUserID, string sIpAddress, string sSessionID) => Channel.RemoveUserDevice(iUserID, sIpAddress, sSessionID);

        public void AddTrunkDevice(string sSessionID, TTrunkDevice tTrunkDevice) => Channel.AddTrunkDevice(sSessionID, tTrunkDevice);

        public void RemoveTrunkDevice(int iTrunkID, string sIpAddress, string sSessionID) => Channel.RemoveTrunkDevice(iTrunkID, sIpAddress, sSessionID);

        public void AnnounceUserPresenceDataChange(int iUserId) => Channel.AnnounceUserPresenceDataChange(iUserId);

        public void Ping() => Channel.Ping();

        public void ResetDeviceLists() => Channel.ResetDeviceLists();

        public void ReceiveAvatarBitmapsMessage(int iPortID, TAvatarBitmap[] bitmaps) => Channel.ReceiveAvatarBitmapsMessage(iPortID, bitmaps);
    }
}
