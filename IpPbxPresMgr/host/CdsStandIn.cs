// Stand-in for the configuration data store's presence manager facade (018's
// RenviLix.PresMgr.WCFPresenceManagerFacadeImpl, which the data store service hosts): the real one
// reads the configuration from the data store's database and hands the calls on to its managers,
// and this example has no database. It serves a small configuration (one site, two users, one
// signal relation) and records the calls the presence manager makes, so the example can show them.
using System;
using System.Collections.Generic;
using IpPbxCDSSharedServiceLib.CDS;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;

namespace IpPbxPresMgr.Host
{
    /// <summary>
    /// Every method except ReadConfiguration and GetVersion only appends a line to Calls, so the
    /// calls have no other effect.
    /// </summary>
    public class WCFPresenceManagerFacadeImpl : IWCFPresenceManagerFacade
    {
        /// <summary>
        /// Shared by all instances. Entries are kept in call order, and anyone reading the list
        /// must lock on the list itself, because it is also the lock object.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        private static void Record(string sCall)
        {
            // Record locks on Calls, so entries added during concurrent calls are not lost.
            lock (Calls)
            {
                Calls.Add(sCall);
            }
        }

        /// <summary>Site 1 with alice (1, number 201) and bob (2, number 202); bob may receive alice's status.</summary>
        public TPresenceConfiguration ReadConfiguration()
        {
            Record("ReadConfiguration");
            // iLocalSiteID 1 matches the iSiteID of the single site and of both users.
            TPresenceConfiguration config = new TPresenceConfiguration { iLocalSiteID = 1 };
            // Only one site exists, and it has an empty standby host.
            config.colSiteList.Add(new TPresenceConfiguration.TIpPbxSite { gSiteID = new Guid("5d6b7e2a-0000-4000-8000-000000000001"), iSiteID = 1, sServerHost = "localhost", sStandbyServerHost = string.Empty, sSipRealm = "example.local" });
            // User ids 1 and 2 are the keys that the signal relation below refers to.
            config.colUserList.Add(new TPresenceConfiguration.TUser { iSiteID = 1, iUserID = 1, sName = "alice", asNumbers = new[] { "201" }, eLoginDeviceType = LoginDeviceType.LOGIN_ALL });
            config.colUserList.Add(new TPresenceConfiguration.TUser { iSiteID = 1, iUserID = 2, sName = "bob", asNumbers = new[] { "202" }, eLoginDeviceType = LoginDeviceType.LOGIN_ALL });
            // iSiteID and iUserID name the source, alice, and iSignalToSiteID and iSignalToUserID
            // name the receiver, bob.
            config.colSignalRelationList.Add(new TPresenceConfiguration.TSignalRelation { iSiteID = 1, iUserID = 1, eType = SignalType.Status, iSignalToSiteID = 1, iSignalToUserID = 2 });
            return config;
        }

        public void SetMultiplePhonebookStatus(UserPhonebookStatus[] aUserStatusList, UserPhonebookRichStatus[] aRichUserStatusList)
        {
            // Each array is walked in order, so plain statuses are recorded before rich ones. A
            // null array throws NullReferenceException.
            foreach (UserPhonebookStatus status in aUserStatusList)
                Record(string.Format("PhonebookStatus user {0}: {1} -> {2}", status.iUserID, status.eOldStatus, status.eStatus));
            foreach (UserPhonebookRichStatus status in aRichUserStatusList)
                Record(string.Format("PhonebookRichStatus user {0}: {1} -> {2}, away text '{3}'", status.iUserID, status.eOldStatus, status.eStatus, status.sAwayText));
        }

        /// <summary>
        /// Reports the version of the assembly that holds this class.
        /// </summary>
        public Version GetVersion() => typeof(WCFPresenceManagerFacadeImpl).Assembly.GetName().Version;

        /// <summary>
        /// Only the port id is recorded; the message text and the callback address are not kept.
        /// </summary>
        public void ReceiveSyncMessage(int iPortID, string SyncMessage, string CallbackAddress) => Record("ReceiveSyncMessage " + iPortID);

        public void UpdateCallbackAddress(int portId, string callbackAddress) => Record("UpdateCallbackAddress " + portId);

        public void SetIpPbxSrvRunningState(bool bIsRunning) => Record("SetIpPbxSrvRunningState " + bIsRunning);

        public void OnActivate(bool bIsMaster) => Record("OnActivate " + bIsMaster);

        public void OnDeactivate() => Record("OnDeactivate");

        /// <summary>
        /// Neither list is recorded, only the fact that the call happened.
        /// </summary>
        public void UpdateActiveCallList(TActiveCall[] aNewActiveCalls, int[] aRemovedActiveCalls) => Record("UpdateActiveCallList");

        /// <summary>
        /// A null tUserDevice throws NullReferenceException when its user id is read.
        /// </summary>
        public void AddUserDevice(string sSessionID, TUserDevice tUserDevice) => Record(string.Format("AddUserDevice {0} of user {1}", sSessionID, tUserDevice.m_iUserID));

        /// <summary>
        /// The IP address is not recorded, only the session id and the user id.
        /// </summary>
        public void RemoveUserDevice(int iUserID, string sIpAddress, string sSessionID) => Record(string.Format("RemoveUserDevice {0} of user {1}", sSessionID, iUserID));

        public void AddTrunkDevice(string sSessionID, TTrunkDevice tTrunkDevice) => Record("AddTrunkDevice " + sSessionID);

        public void RemoveTrunkDevice(int iTrunkID, string sIpAddress, string sSessionID) => Record("RemoveTrunkDevice " + sSessionID);

        public void AnnounceUserPresenceDataChange(int iUserId) => Record("AnnounceUserPresenceDataChange " + iUserId);

        public void Ping() => Record("Ping");

        public void ResetDeviceLists() => Record("ResetDeviceLists");

        public void ReceiveAvatarBitmapsMessage(int iPortID, TAvatarBitmap[] bitmaps) => Record("ReceiveAvatarBitmapsMessage " + iPortID);
    }
}
