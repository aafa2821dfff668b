/*
 * Forwards device and notify-info calls to one DeviceList that the class builds when it is first
 * used; the private constructor leaves the static _singleton as the only instance, so every caller
 * shares the same lists. Most static methods pass their arguments straight through and return the
 * list's result unchanged. GetTrunkDeviceInfo adds a FirstOrDefault over the list result, and the
 * event-type overload of SetLorveniaProvisioningNotifyInfo reads an existing entry and edits it in
 * place. That overload only acts once the object-taking overload has stored an entry for the same
 * MAC address; otherwise it just traces a warning.
 */
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using SWConfigDataSharedLib.Tracing;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;

namespace RenviLix.Server.Devices
{
    /// <summary>
    /// Process-wide static front for a single DeviceList holding connected user and trunk devices
    /// and pending notify info; every call goes to that one instance.
    /// </summary>
    internal class DeviceListManager
    {
        /// <summary>
        /// Used only by the event-type setter below, for its normal and warning traces.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.CdsWs, typeof(DeviceListManager));

        /// <summary>
        /// The one list behind every static method; it is assigned only in the constructor, so it
        /// is set before any static call reaches it.
        /// </summary>
        private DeviceList _DeviceList;

        /// <summary>
        /// Built by the type's static initializer, which runs before the first static method call.
        /// </summary>
        private static DeviceListManager _singleton = new DeviceListManager();

        /// <summary>
        /// Private, so no other instance can be made and callers can only go through the static
        /// methods.
        /// </summary>
        private DeviceListManager()
        {
            _DeviceList = new DeviceList();
        }

        /// <summary>
        /// Clears every list held by the shared instance, for all callers.
        /// </summary>
        public static void ResetDeviceLists()
        {
            _singleton._DeviceList.Clear();
        }

        /// <summary>
        /// The device is stored under its SIP session ID; RemoveUserDevice needs that same session
        /// ID together with the user ID.
        /// </summary>
        public static void AddUserDevice(string sipSessionId, TUserDevice tUserDevice)
        {
            _singleton._DeviceList.AddUserDevice(sipSessionId, tUserDevice);
        }

        public static bool RemoveUserDevice(int userId, string sipSessionId)
        {
            return _singleton._DeviceList.RemoveUserDevice(userId, sipSessionId);
        }

        /// <summary>
        /// Takes only the user ID, unlike RemoveUserDevice, which also needs a session ID; the
        /// list's bool result is returned unchanged.
        /// </summary>
        public static bool RemoveAllUserDevices(int userId)
        {
            return _singleton._DeviceList.RemoveAllUserDevices(userId);
        }

        internal static SqlDateTime GetLatestUserLoginTime(int userId)
        {
            return _singleton._DeviceList.GetLatestUserLoginTime(userId);
        }
        /// <summary>
        /// Each overload forwards to the DeviceList overload with the same out parameter type,
        /// TUserDeviceSmall here and UserDeviceInfo below.
        /// </summary>
        internal static SqlDateTime GetLatestUserLoginTime(int userId, out List<TUserDeviceSmall> smallDeviceList)
        {
            return _singleton._DeviceList.GetLatestUserLoginTime(userId, out smallDeviceList);
        }

        internal static SqlDateTime GetLatestUserLoginTime(int userId, out List<UserDeviceInfo> deviceInfoList)
        {
            return _singleton._DeviceList.GetLatestUserLoginTime(userId, out deviceInfoList);
        }

        internal static TUserDevice[] GetUserDevices(int? userId)
        {
            return _singleton._DeviceList.GetUserDevices(userId);
        }

        internal static string GetSipUserSessionIdByMacAddress(string hardwareId)
        {
            return _singleton._DeviceList.GetSipUserSessionIdByMacAddress(hardwareId);
        }
        internal static void SendNotifyMeOnNextNewUserDevice(int userId)
        {
            _singleton._DeviceList.SendNotifyMeOnNextNewUserDevice(userId);
        }
        /// <summary>
        /// The optional argument is passed on unchanged, so calling with no argument makes the same
        /// list call as passing null.
        /// </summary>
        internal static ICollection<UserDeviceInfo> GetUserDeviceInfoList(int? userId = null)
        {
            return _singleton._DeviceList.GetUserDeviceInfoList(userId);
        }

        internal static int UserDeviceCount()
        {
            return _singleton._DeviceList.UserDeviceCount();
        }

        internal static int TrunkDeviceCount()
        {
            return _singleton._DeviceList.TrunkDeviceCount();
        }

        public static void AddTrunkDevice(string sipSessionId, TTrunkDevice tTrunkDevice)
        {
            _singleton._DeviceList.AddTrunkDevice(sipSessionId, tTrunkDevice);
        }

        public static bool RemoveTrunkDevice(int trunkId, string sipSessionId)
        {
            return _singleton._DeviceList.RemoveTrunkDevice(trunkId, sipSessionId);
        }

        /// <summary>
        /// Calls the same list method as GetTrunkDeviceInfo, passing null where that method passes
        /// a trunk ID.
        /// </summary>
        internal static ICollection<TrunkDeviceInfo> GetTrunkDeviceInfoList()
        {
            return _singleton._DeviceList.GetTrunkDeviceInfoList(null);
        }

        internal static TrunkDeviceInfo GetTrunkDeviceInfo(int trunkId)
        {
            // Returns null when no device matches the trunk ID.
            return _singleton._DeviceList.GetTrunkDeviceInfoList(trunkId).FirstOrDefault();
        }

        internal static SqlDateTime GetTrunkLoginTime(int trunkId)
        {
            return _singleton._DeviceList.GetTrunkLoginTime(trunkId);
        }

        internal static LorveniaProvisioningNotifyInfo GetLorveniaProvisioningNotifyInfo(string macAddress)
        {
            return _singleton._DeviceList.GetLorveniaProvisioningNotifyInfo(macAddress);
        }

        /// <summary>
        /// Stores the whole object under the MAC address; the event-type overload below can only
        /// change entries stored here.
        /// </summary>
        internal static void SetLorveniaProvisioningNotifyInfo(string macAddress, LorveniaProvisioningNotifyInfo info)
        {
            _singleton._DeviceList.SetLorveniaProvisioningNotifyInfo(macAddress, info);
        }

        /// <summary>
        /// Changes only the event type of an existing entry; an unknown MAC address is traced as a
        /// warning and otherwise ignored.
        /// </summary>
        internal static void SetLorveniaProvisioningNotifyInfo(string macAddress, ProvisioningEventType provisioningEventType)
        {
            LorveniaProvisioningNotifyInfo info = _singleton._DeviceList.GetLorveniaProvisioningNotifyInfo(macAddress);
            // Null means no entry is stored for this MAC address, so the event type is dropped and
            // only the warning records it.
            if (info == null)
            {
                ClassTrace.TraceWarning("SetLorveniaProvisioningNotifyInfo", string.Format("{0} Not found. ProvEvent: {1}", macAddress, provisioningEventType));
                return;
            }

            ClassTrace.Trace("SetLorveniaProvisioningNotifyInfo", string.Format("{0}: ProvEvent: {1}", macAddress, provisioningEventType));
            // The object returned by the list is changed in place, so the list sees the new event
            // type without a further set call.
            info.EventType = provisioningEventType;
        }

        /// <summary>
        /// Both setters are keyed by the DECT system ID; this one takes a single info object and
        /// the next one a collection.
        /// </summary>
        internal static void SetLorveniaDectSystemNotifyInfo(int dectSystemId, LorveniaDeviceInfo info)
        {
            _singleton._DeviceList.SetLorveniaDectSystemNotifyInfo(dectSystemId, info);
        }

        internal static void SetLorveniaDectSystemNotifyInfos(int dectSystemId, ICollection<LorveniaDeviceInfo> infos)
        {
            _singleton._DeviceList.SetLorveniaDectSystemNotifyInfos(dectSystemId, infos);
        }

        internal static ICollection<LorveniaDeviceInfo> GetLorveniaDectSystemNotifyInfos(int dectSystemId)
        {
            return _singleton._DeviceList.GetLorveniaDectSystemNotifyInfos(dectSystemId);
        }

        /// <summary>
        /// Works on the same DECT system ID key that the set and get methods above use.
        /// </summary>
        internal static void ResetLorveniaDectSystemNotifyInfo(int dectSystemId)
        {
            _singleton._DeviceList.ResetLorveniaDectSystemNotifyInfo(dectSystemId);
        }
    }
}
