/*
 * Implements the presence manager's WCF facade as one shared service instance with multiple
 * concurrency, so calls can run in parallel on it. The facade keeps no state of its own: each call
 * is traced where needed and handed to a static manager. Sync, avatar and callback address
 * messages become actions queued on SyncManager rather than being processed during the call.
 * Device additions and removals go to DeviceListManager, and activation switches IFBManager and
 * BlobManager on or off together.
 */
using System;
using System.Net;
using System.ServiceModel;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using SWConfigDataSharedLib.Tracing;
using RenviLix.PresMgr.Transport;
using RenviLix.Server;
using RenviLix.Server.Devices;
using RenviLix.Server.PresMgrManager;
using RenviLix.Server.SyncManager;
using RenviLix.WebSockets;
using PhonebookManager = RenviLix.Server.PhonebookManager.PhonebookManager;

namespace RenviLix.PresMgr
{
    /// <summary>
    /// The data store's facade for the presence manager (017): it reads the presence configuration, reports
    /// phonebook states, registered devices and active calls, hands on sync and avatar messages received on
    /// trunks and tells the data store whether the PBX server runs and whether this server is active.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class WCFPresenceManagerFacadeImpl : IWCFPresenceManagerFacade
    {
        /// <summary>
        /// Shared by all calls; tracing goes to the presence manager trace module under this class.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.TM_PresenceMgr, typeof(WCFPresenceManagerFacadeImpl));

        public TPresenceConfiguration ReadConfiguration()
        {
            ClassTrace.TraceInfo("ReadConfiguration", "()");
            // Each call builds a new server configuration object and returns its Clone.
            return new TPresenceConfigurationServerImpl().Clone();
        }

        public void SetMultiplePhonebookStatus(UserPhonebookStatus[] aUserStatusList, UserPhonebookRichStatus[] aRichUserStatusList)
        {
            ClassTrace.TraceVerbose("SetMultiplePhonebookStatus", "({0}, {1})", aUserStatusList?.Length ?? 0, aRichUserStatusList?.Length ?? 0);
            // A null list counts as empty; plain statuses are applied before rich ones, so a user
            // in both lists gets the rich status last.
            foreach (UserPhonebookStatus status in aUserStatusList ?? new UserPhonebookStatus[0])
            {
                PhonebookManager.SetPhonebookStatus(status.iSiteID, status.iUserID, status.eStatus);
            }
            foreach (UserPhonebookRichStatus status in aRichUserStatusList ?? new UserPhonebookRichStatus[0])
            {
                PhonebookManager.SetPhonebookStatus(status.iSiteID, status.iUserID, status);
            }
        }

        public Version GetVersion()
        {
            // Reports the version of the assembly that contains this facade.
            return typeof(WCFPresenceManagerFacadeImpl).Assembly.GetName().Version;
        }

        public void ReceiveSyncMessage(int iPortID, string SyncMessage, string CallbackAddress)
        {
            ClassTrace.TraceInfo("ReceiveSyncMessage", "(Port {0}, {1})", iPortID, CallbackAddress);
            // The message is only queued here; an address that does not parse reaches the action
            // as null.
            SyncManager.AddAction(new SyncManager.ReceiveSyncMessageAction(iPortID, SyncMessage, ParseAddress(CallbackAddress)));
        }

        public void UpdateCallbackAddress(int portId, string callbackAddress)
        {
            ClassTrace.TraceInfo("UpdateCallbackAddress", "(Port {0}, {1})", portId, callbackAddress);
            SyncManager.AddAction(new SyncManager.ReceivePortCallbackUpdateAction(portId, ParseAddress(callbackAddress)));
        }

        /// <summary>While the PBX server is down, queued presence actions are dropped instead of sent.</summary>
        public void SetIpPbxSrvRunningState(bool bIsRunning)
        {
            ClassTrace.TraceInfo("SetIpPbxSrvRunningState", "({0})", bIsRunning);
            // The flag is inverted: a running PBX server means the presence manager is not marked
            // down.
            PresMgrAPIManager.SetPresMgrDown(!bIsRunning);
        }

        /// <summary>This server became the active one (master or standby): its site data and blob cache follow.</summary>
        public void OnActivate(bool bIsMaster)
        {
            ClassTrace.TraceInfo("OnActivate", "(Master {0})", bIsMaster);
            // IFBManager is switched on first, then the local site is checked with the master
            // flag, and the blob cache goes last.
            IFBManager.SetActiveState(true);
            SyncManager.CheckLocalSite(bIsMaster);
            BlobManager.SetActiveState(true);
        }

        public void OnDeactivate()
        {
            ClassTrace.TraceInfo("OnDeactivate", "()");
            // Deactivation switches off only IFBManager and BlobManager; SyncManager gets no call
            // here.
            IFBManager.SetActiveState(false);
            BlobManager.SetActiveState(false);
        }

        /// <summary>The shared active call contract carries no data yet, so the list is only traced.</summary>
        public void UpdateActiveCallList(TActiveCall[] aNewActiveCalls, int[] aRemovedActiveCalls)
        {
            // Only the counts are traced; null arrays count as 0.
            ClassTrace.TraceVerbose("UpdateActiveCallList", "({0} new, {1} removed)", aNewActiveCalls?.Length ?? 0, aRemovedActiveCalls?.Length ?? 0);
        }

        public void AddUserDevice(string sSessionID, TUserDevice tUserDevice)
        {
            // The session id is what later identifies this device when it is removed.
            DeviceListManager.AddUserDevice(sSessionID, tUserDevice);
        }

        public void RemoveUserDevice(int iUserID, string sIpAddress, string sSessionID)
        {
            DeviceListManager.RemoveUserDevice(iUserID, sSessionID);
        }

        public void AddTrunkDevice(string sSessionID, TTrunkDevice tTrunkDevice)
        {
            // Trunk devices are kept by DeviceListManager next to the user devices and are also
            // keyed by session id.
            DeviceListManager.AddTrunkDevice(sSessionID, tTrunkDevice);
        }

        public void RemoveTrunkDevice(int iTrunkID, string sIpAddress, string sSessionID)
        {
            DeviceListManager.RemoveTrunkDevice(iTrunkID, sSessionID);
        }

        public void AnnounceUserPresenceDataChange(int iUserId)
        {
            // Only the user id is passed on; the push endpoint tells the user's clients that the
            // presence configuration changed.
            PushNotificationEndpoint.NotifyUserPresenceConfigurationChanged(iUserId);
        }

        /// <summary>
        /// Does nothing; a call that completes without error shows that the service answers.
        /// </summary>
        public void Ping()
        {
        }

        public void ResetDeviceLists()
        {
            // Clears the device lists held by DeviceListManager.
            DeviceListManager.ResetDeviceLists();
        }

        public void ReceiveAvatarBitmapsMessage(int iPortID, TAvatarBitmap[] bitmaps)
        {
            ClassTrace.TraceInfo("ReceiveAvatarBitmapsMessage", "(Port {0}, {1})", iPortID, bitmaps?.Length ?? 0);
            // The bitmaps are queued as received, even when the array is null.
            SyncManager.AddAction(new SyncManager.ReceiveBitmapMessageAction(iPortID, bitmaps));
        }

        private static IPAddress ParseAddress(string address)
        {
            // IPAddress.TryParse fails on null, empty or malformed input, and each of these gives
            // null.
            return IPAddress.TryParse(address, out IPAddress parsed) ? parsed : null;
        }
    }
}
