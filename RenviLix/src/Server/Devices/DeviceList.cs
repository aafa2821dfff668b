/*
 * Keeps an in-memory registry of the SIP sessions of registered user devices and trunk devices,
 * grouped first by user or trunk id and then keyed by SIP session id. AddUserDevice turns a
 * device's hardware field into a MAC or IPEI and records which session last registered that
 * address. It also sends the one-shot provisioning notify that SendNotifyMeOnNextNewUserDevice
 * arms. The remove methods undo session entries, and the query methods build info objects, small
 * device records or latest login times from the stored devices. Two more maps, filled only by
 * their Set methods, hold provisioning notify info per hardware id and device infos per DECT
 * system id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Text;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Attribute;
using IpPbx.Configuration.Model.DataAnnotations;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using IpPbxCDSSharedServiceLib.Variant;
using IpPbxCDSWebServicesLib.Common;
using RenviLix.Server.Devices.Model;
using RenviLix.Server.SystemPhones;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.Devices
{
    /// <summary>
    /// database of currently registered user and trunks 
    /// </summary>
    internal class DeviceList
    {
        #region Attributes

        /// <summary>
        /// User id to a map of SIP session id to that user's registered device; an inner map can
        /// stay empty, because lookups for an unknown user create it.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, TUserDevice>> _userDeviceMap;

        /// <summary>
        /// Trunk id to a map of SIP session id to trunk device, filled and created on lookup like
        /// the user map.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, TTrunkDevice>> _trunkDeviceMap;

        /// <summary>
        /// Per-user one-shot flag: true means the next AddUserDevice for that user notifies all of
        /// the user's devices, and then the flag is reset to false.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _usersWithNotifyFlag;

        /// <summary>
        /// Lowercased hardware id to provisioning notify info, written and read only through the
        /// Set/Get pair further down.
        /// </summary>
        private readonly ConcurrentDictionary<string, LorveniaProvisioningNotifyInfo> _deviceNotifyInfoMap;

        /// <summary>
        /// DECT system id to the device infos of that system; the inner collection is whatever list
        /// the setters stored.
        /// </summary>
        private readonly ConcurrentDictionary<int, ICollection<LorveniaDeviceInfo>> _baseDeviceInfoMap;

        /// <summary>
        /// Lowercased MAC or IPEI to the SIP session that most recently registered that address,
        /// used to find a device's session from its hardware id.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _macAddressSipSessionMap;

        #endregion

        #region Class methods

        /// <summary>
        /// One trace object shared by every instance; it is used both for logging and for checking
        /// the current trace level.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.WEBSERVICE_DEVICE, typeof (DeviceList));

        #endregion

        #region Constructor / Destructor

        internal DeviceList()
        {
            _userDeviceMap = new ConcurrentDictionary<int, ConcurrentDictionary<string, TUserDevice>>();
            _trunkDeviceMap = new ConcurrentDictionary<int, ConcurrentDictionary<string, TTrunkDevice>>();
            _usersWithNotifyFlag = new ConcurrentDictionary<int, bool>();
            _deviceNotifyInfoMap = new ConcurrentDictionary<string, LorveniaProvisioningNotifyInfo>();
            _baseDeviceInfoMap = new ConcurrentDictionary<int, ICollection<LorveniaDeviceInfo>>();
            _macAddressSipSessionMap = new ConcurrentDictionary<string, string>();
        }

        #endregion

        #region Public methods
        
        public void Clear()
        {
            // Each nested map is emptied before the outer maps drop it, so a nested map reference
            // already taken inside this class also ends up empty; the notify flags and the DECT
            // system infos are left in place.
            _userDeviceMap.Values.ToList().ForEach(x => x.Clear());
            _trunkDeviceMap.Values.ToList().ForEach(x => x.Clear());
            _userDeviceMap.Clear();
            _trunkDeviceMap.Clear();
            _deviceNotifyInfoMap.Clear();
            _macAddressSipSessionMap.Clear();
        }
        
        #endregion

        #region Private methods
        
        /// <summary>
        /// Returns list with devices of the user. If the user doesn't exist in database, a new list is created.
        /// If no user is given, all devices are returned.
        /// If any error occured null is returned.
        /// </summary>
        /// <param name="userId">UserId to search for</param>
        /// <returns></returns>
        private ConcurrentDictionary<string, TUserDevice> GetUserDeviceList(int? userId)
        {
            ConcurrentDictionary<string, TUserDevice> userDeviceList;
            // With a user id this lookup has a side effect: an unknown user gets an empty session
            // map added to _userDeviceMap, so even read-only callers leave an entry behind.
            if (userId.HasValue)
            {
                ClassTrace.TraceVerbose("GetUserDeviceList", "( UserID: {0} )", userId.Value);
                if (_userDeviceMap.TryGetValue(userId.Value, out userDeviceList) == false)
                {
                    userDeviceList = new ConcurrentDictionary<string, TUserDevice>();
                    // TryAdd fails only when another thread added a map for the same user between
                    // the two calls; the second TryGetValue then returns that map so both threads
                    // share one. Null comes back only if that entry was removed again in the
                    // meantime.
                    if (_userDeviceMap.TryAdd(userId.Value, userDeviceList) == false)
                    {
                        if (_userDeviceMap.TryGetValue(userId.Value, out userDeviceList) == false)
                        {
                            return null;
                        }
                    }
                }
                return userDeviceList;
            }

            ClassTrace.Trace("GetUserDeviceList", "No UserId given, get all devices");
            // Without a user id a new merged map is built as a snapshot, so adding to or removing
            // from the result never reaches the stored per-user maps.
            userDeviceList = new ConcurrentDictionary<string, TUserDevice>();
            foreach (var userDevice in _userDeviceMap)
            {
                foreach (var userSession in userDevice.Value)
                {
                    // TryAdd keeps the first device found for a session id: if user 5 and user 7
                    // both held session "s1", only the one enumerated first appears in the merged
                    // map.
                    userDeviceList.TryAdd(userSession.Key, userSession.Value);
                }
            }
            return userDeviceList;
        }

        /// <summary>
        /// Returns list with devices for Trunkd Device. If the trunk doesn't exist in
        /// database list is created else the existing list is returned.
        /// If any error occurred, null is returned.
        /// </summary>
        /// <param name="trunkId">ID of Trunk to search for</param>
        /// <returns></returns>
        private ConcurrentDictionary<string, TTrunkDevice> GetTrunkDeviceList(int trunkId)
        {
            ConcurrentDictionary<string, TTrunkDevice> trunkDeviceList;
            // Same create-on-miss pattern as GetUserDeviceList, so removing from or reading an
            // unknown trunk also adds an empty map for it.
            if (_trunkDeviceMap.TryGetValue(trunkId, out trunkDeviceList) == false)
            {
                trunkDeviceList = new ConcurrentDictionary<string, TTrunkDevice>();
                if (_trunkDeviceMap.TryAdd(trunkId, trunkDeviceList) == false)
                {
                    if (_trunkDeviceMap.TryGetValue(trunkId, out trunkDeviceList) == false)
                    {
                        return null;
                    }
                }
            }
            return trunkDeviceList;
        }

        #endregion

        #region Internal mathods

        /// <summary>
        /// Adding user device to database. 
        /// </summary>
        /// <param name="sipSessionId">sipsession ID of user</param>
        /// <param name="tUserDevice">user device struct</param>
        public void AddUserDevice(string sipSessionId, TUserDevice tUserDevice)
        {
            ClassTrace.Trace(
                "AddUserDevice",
                "( UserID: {0}, DeviceTypeName: {1}, IP:{2}, Session: {3}, MacAddress: {4})",
                tUserDevice.m_iUserID,
                tUserDevice.m_sDeviceName,
                tUserDevice.m_sIPAddress,
                sipSessionId,
                tUserDevice.m_sMacAddress);

            // The first registration of a user creates that user's session map here; null only
            // results from the concurrent add/remove case handled in GetUserDeviceList.
            var userDeviceList = GetUserDeviceList(tUserDevice.m_iUserID);
            if (userDeviceList == null)
                return;

            // The indexer overwrites, so a re-registration with the same session id replaces the
            // previous device for that session.
            userDeviceList[sipSessionId] = tUserDevice;

            string macAddress;
            // try to parse macAddress out of HardwareString
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(tUserDevice.m_sMacAddress, out macAddress))
            {
                tUserDevice.m_sMacAddress = macAddress;
            }
            else
            {
                string ipei;
                if (IpeiAttribute.TryGetIpeiFromHardwareId(tUserDevice.m_sMacAddress, out ipei))
                {
                    tUserDevice.m_sMacAddress = ipei;
                }
                else
                {
                    // verify macAddress as valid MacAddress
                    if (MacAddress.TryParseFromHexString(tUserDevice.m_sMacAddress, out macAddress))
                    {
                        tUserDevice.m_sMacAddress = macAddress;
                    }
                    else
                    {
                        // try parsing from userAgent
                        string capability = String.Empty;
                        
                        // An exception from the user agent parser is logged and swallowed so that
                        // the registration itself still completes.
                        try
                        {
                            macAddress = Provisioning.GetMacAddressFromSipUserAgentString(tUserDevice.m_sPlainUserAgent, out capability);
                        }
                        catch (Exception e)
                        {
                            ClassTrace.TraceError("AddUserDevice", "While parsing mac address: {0}", e.Message);
                            ClassTrace.TraceException(e, true);
                        }

                        if (String.IsNullOrEmpty(macAddress))
                        {
                            ClassTrace.TraceInfo("AddUserDevice", "macAddress: {0} is invalid.", tUserDevice.m_sMacAddress);
                            ClassTrace.TraceInfo("AddUserDevice", "userAgent: {0} can not be parsed.", tUserDevice.m_sPlainUserAgent);
                        }
                        else
                        {
                            tUserDevice.m_sMacAddress = macAddress;
                            ClassTrace.TraceInfo("AddUserDevice", "MacAddress: {0} parsed by {1} from {2}.", tUserDevice.m_sMacAddress, tUserDevice.m_sPlainUserAgent, capability);
                        }
                    }
                }
            }

            // The key is lowercased, as it is in RemoveUserDevice and
            // GetSipUserSessionIdByMacAddress, so lookups match regardless of case. A later
            // session from the same address overwrites the earlier one, so the map points at the
            // newest registration.
            if (string.IsNullOrEmpty(tUserDevice.m_sMacAddress) == false)
            {
                ClassTrace.TraceVerbose("AddUserDevice", "MacAddress: "+ tUserDevice.m_sMacAddress.ToLowerInvariant() + ", Session: "+sipSessionId);
                _macAddressSipSessionMap[tUserDevice.m_sMacAddress.ToLowerInvariant()] = sipSessionId;
            }

            bool notify;
            // A missing entry and a false flag both skip the notify; only a flag set by
            // SendNotifyMeOnNextNewUserDevice triggers it.
            if (_usersWithNotifyFlag.TryGetValue(tUserDevice.m_iUserID, out notify) && notify)
            {
                ClassTrace.Trace("AddUserDevice", $"(UserID: {tUserDevice.m_iUserID}, DeviceTypeName: {tUserDevice.m_sDeviceName}, IP:{tUserDevice.m_sIPAddress}, Session: {sipSessionId}) Send SystemPhoneNotify");
                new LorveniaDataAdapter();
                var userDevices = this.GetUserDeviceList(tUserDevice.m_iUserID);

                // The notify goes to every device of the user that has a non-empty address, not
                // only the one just added. A user with a desk phone and a handset who registers a
                // softphone gets all three notified if each has an address.
                foreach (var deviceEntry in userDevices)
                {                    
                    if (!string.IsNullOrEmpty(deviceEntry.Value.m_sMacAddress))
                    {
                        Provisioning.NotifyDevice(deviceEntry.Value.m_iUserID, deviceEntry.Value.m_sMacAddress);
                    }
                }
                // Resetting the flag makes the notify fire once per arming; the next registration
                // of this user sends nothing until the flag is set again.
                _usersWithNotifyFlag[tUserDevice.m_iUserID] = false;
            }

            // The dump walks every user's devices, so it is only built when verbose tracing is on.
            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                ClassTrace.TraceVerbose("Verbose List:");
                STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, VerboseUserDeviceList());
            }
        }

        /// <summary>
        /// Removing user device from database
        /// </summary>
        /// <param name="userId">userid</param>
        /// <param name="sipSessionId">SIP session ID for this device</param>
        /// <returns>true if device was found in database and removed successfully</returns>
        public bool RemoveUserDevice(int userId, string sipSessionId)
        {
            ClassTrace.Trace("RemoveUserDevice", "( UserID: {0}, sSessionID: {1})", userId, sipSessionId);            
            // For an unknown user this creates an empty session map through GetUserDeviceList and
            // then returns false, because the session is not found.
            var userDeviceList = GetUserDeviceList(userId);
            if (userDeviceList != null)
            {
                TUserDevice userDevice;
                if (userDeviceList.TryRemove(sipSessionId, out userDevice) == false)
                    return false;

                string sessionId;
                // A device whose address has no entry in the session map still counts as removed,
                // and true is returned.
                if (_macAddressSipSessionMap.TryGetValue(userDevice.m_sMacAddress.ToLowerInvariant(), out sessionId) == false)
                {
                    return true;                    
                }

                // The address mapping is removed only while it still points at this session. If
                // the same phone has since registered again, for example the map holds "s2" while
                // "s1" is removed, the mapping to "s2" is kept and a warning is logged.
                if (string.CompareOrdinal(sessionId, sipSessionId) == 0)
                {
                    ClassTrace.TraceVerbose("RemoveUserDevice", "MacAddress: " + userDevice.m_sMacAddress + ", Session: " + sipSessionId);
                    string sessionIdRemoved;
                    _macAddressSipSessionMap.TryRemove(userDevice.m_sMacAddress.ToLowerInvariant(), out sessionIdRemoved);
                }
                else
                {
                    ClassTrace.TraceWarning("RemoveUserDevice", "MacAddress: " + userDevice.m_sMacAddress + ", Current Session: " + sessionId +" is different to removed session "+ sipSessionId);
                }                                
               
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removing all user devices from database
        /// </summary>
        /// <param name="userId">userid</param>
        /// <returns>true if device was found in database and removed successfully</returns>
        public bool RemoveAllUserDevices(int userId)
        {
            ClassTrace.TraceInfo("RemoveAllUserDevices", "( UserID: {0}", userId);
            
            // Unlike the lookups, this checks for the key and does not create an entry for an
            // unknown user.
            if (_userDeviceMap.ContainsKey(userId))
            {
                _userDeviceMap[userId].Clear();
                // IsEmpty is checked after Clear because another thread may have added a device in
                // between; in that case the user's map is kept. True is returned whenever the user
                // had a map, even an empty one.
                if (_userDeviceMap[userId].IsEmpty)
                {
                    ConcurrentDictionary<string, TUserDevice> dictTx;
                    _userDeviceMap.TryRemove(userId, out dictTx);
                }
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adding trunkdevice to database
        /// </summary>
        /// <param name="sipSessionId">SessionID for this device</param>
        /// <param name="tTrunkDevice">DataStructure TTrunkDevice</param>
        public void AddTrunkDevice(string sipSessionId, TTrunkDevice tTrunkDevice)
        {
            // No trace is written here; the same session id replaces the stored device, and a null
            // from the concurrent case drops the device without notice.
            var trunkDeviceList = GetTrunkDeviceList(tTrunkDevice.m_iTrunkID);
            if (trunkDeviceList != null)
            {
                // User may be switching to another device without hanging up, so we cannot differentiate...
                // we will still allow multiple device for redundancy sake                
                trunkDeviceList[sipSessionId] = tTrunkDevice;
            }
        }

        /// <summary>
        /// Removing trunk device from database
        /// </summary>
        /// <param name="trunkId">UserID</param>
        /// <param name="sipSessionId">device ID</param>
        /// <returns>true if trunk is in database and removed successfully</returns>
        public bool RemoveTrunkDevice(int trunkId, string sipSessionId)
        {
            var trunkDeviceList = GetTrunkDeviceList(trunkId);
            if (trunkDeviceList != null)
            {
                TTrunkDevice tTrunkDevice;
                // Returns false when the session is unknown; an unknown trunk also gets an empty
                // map created by the lookup.
                return trunkDeviceList.TryRemove(sipSessionId, out tTrunkDevice);
            }
            return false;
        }

        /// <summary>
        /// Returns latest user login time of any user devices in SqlDateTime format
        /// </summary>
        /// <param name="userId">user ID</param>
        /// <returns>latest LoginTime, if no devices were found, Null is returned</returns>
        internal SqlDateTime GetLatestUserLoginTime(int userId)
        {
            var userDeviceList = this.GetUserDeviceList(userId);
            if (userDeviceList != null)
            {
                // DateTime.MinValue is the sentinel: DefaultIfEmpty supplies it when the user has
                // no devices, and it is returned as SqlDateTime.Null. Login times of 08:00 and
                // 09:30 give 09:30.
                DateTime latestLogin = (from c in userDeviceList.Values.ToList()
                                        select c.m_dLoginTime).DefaultIfEmpty(DateTime.MinValue).Max();

                if (latestLogin != DateTime.MinValue)
                    return new SqlDateTime(latestLogin);
                else
                    return SqlDateTime.Null;
            }
            return SqlDateTime.Null;
        }

        /// <summary>
        /// Returns latest user login time of any user devices in SqlDateTime format
        /// </summary>
        /// <param name="userId">user ID</param>
        /// <param name="smallDeviceList"></param>
        /// <returns>latest LoginTime, if no devices were found, Null is returned</returns>
        internal SqlDateTime GetLatestUserLoginTime(int userId, out List<TUserDeviceSmall> smallDeviceList)
        {
            var userDeviceList = this.GetUserDeviceList(userId);
            // Same result as the overload above, plus small device records. The list and the
            // maximum come from two separate passes over the map, so a device added between them
            // can appear in only one of them.
            smallDeviceList =(from c in userDeviceList.Values
                                    select  c.CreateSmallDevice()).ToList();
            

            DateTime latestLogin = (from c in userDeviceList.Values.ToList()
                                    select c.m_dLoginTime).DefaultIfEmpty(DateTime.MinValue).Max();

            if (latestLogin != DateTime.MinValue)
                return new SqlDateTime(latestLogin);
            else
                return SqlDateTime.Null;
        }

        /// <summary>
        /// Returns latest user login time of any user devices in SqlDateTime format
        /// </summary>
        /// <param name="userId">user ID</param>
        /// <param name="userDeviceInfoList"></param>
        /// <returns>latest LoginTime, if no devices were found, Null is returned</returns>
        internal SqlDateTime GetLatestUserLoginTime(int userId, out List<UserDeviceInfo> userDeviceInfoList)
        {
            var userDeviceList = this.GetUserDeviceList(userId);
            // The SIP session id comes from the dictionary key, because the device record itself
            // does not carry it; an unknown user yields an empty list and SqlDateTime.Null.
            userDeviceInfoList =
                (from c in userDeviceList
                 select
                 new UserDeviceInfo
                 {
                     DeviceName = c.Value.m_sDeviceName,
                     InternalDeviceType = c.Value.m_iDeviceType,
                     IpAddress = c.Value.m_sIPAddress,
                     IsCtiMaster = c.Value.m_bIsCTIMaster,
                     Language = c.Value.m_sLanguage,
                     LoginTime = c.Value.m_dLoginTime,
                     MacAddress = c.Value.m_sMacAddress,
                     OS = c.Value.m_sOS,
                     OSVersion = c.Value.m_sOSVersion,
                     PrivateIpAddress = c.Value.m_sPrivateIPAddress,
                     UserId = c.Value.m_iUserID,
                     Version = c.Value.m_sVersion,
                     SipSessionId = c.Key,
                     IsViaRemoteConnector = c.Value.m_bIsViaRemoteConnector
                 }).ToList();


            DateTime latestLogin = (from c in userDeviceList.Values.ToList()
                                    select c.m_dLoginTime).DefaultIfEmpty(DateTime.MinValue).Max();

            if (latestLogin != DateTime.MinValue)
                return new SqlDateTime(latestLogin);
            else
                return SqlDateTime.Null;
        }

        /// <summary>
        /// Returns a list of user devices that are currently registered as subscriber
        /// </summary>
        /// <param name="userId">ID of User: 0 for all devices</param>
        /// <returns></returns>
        internal List<TUserDeviceSmall> GetUserSmallDeviceList(int userId)
        {
            // Here 0 selects all users, whereas GetUserDevices and the info-list methods use null
            // for that.
            if (userId != 0)
            {
                var userDeviceList = this.GetUserDeviceList(userId);
                if (userDeviceList != null)
                {
                    var sList = new List<TUserDeviceSmall>(userDeviceList.Count);                    
                    foreach (TUserDevice tUserDevice in userDeviceList.Values.ToList())
                    {
                        sList.Add(tUserDevice.CreateSmallDevice());
                    }
                    return sList;
                }
                // Reached only in the concurrent case where GetUserDeviceList returns null; an
                // unknown user normally gets an empty map and an empty list from the branch above.
                return new List<TUserDeviceSmall>();
            }

            // The capacity assumes two devices per user; the list grows past that if needed.
            var deviceList = new List<TUserDeviceSmall>(_userDeviceMap.Count * 2);
            // ToList snapshots let the loops run while other threads add or remove users and
            // sessions.
            foreach (var userEntry in _userDeviceMap.Values.ToList())
            {                
                foreach (TUserDevice tUserDevice in userEntry.Values.ToList())
                {
                    deviceList.Add(tUserDevice.CreateSmallDevice());
                }
            }
            return deviceList;
        }


        internal void SendNotifyMeOnNextNewUserDevice(int userId)
        {
            // Setting the flag twice before the next registration still leads to a single notify
            // round in AddUserDevice.
            _usersWithNotifyFlag[userId] = true;            
        }

        /// <summary>
        /// Returns a list of user devices that are currently registered as subscriber
        /// </summary>
        /// <param name="userId">ID of User: null for all devices</param>
        /// <returns></returns>
        internal TUserDevice[] GetUserDevices(int? userId)
        {
            // With null, the result is the merged snapshot, so devices of different users that
            // share a session id collapse into one. With an unknown id, an empty map is created
            // and an empty array returned.
            var userDeviceList = GetUserDeviceList(userId);
            if (userDeviceList != null)
            {
                return userDeviceList.Values.ToArray();
            }
            return new TUserDevice[0];
        }

        /// <summary>
        /// Returns a list of user devices that are currently registered as subscriber
        /// </summary>
        /// <param name="userId">ID of User: null for all devices</param>
        /// <returns></returns>
        internal ICollection<UserDeviceInfo> GetUserDeviceInfoList(int? userId)
        {
            ConcurrentDictionary<string, TUserDevice> userDeviceList;
            // With an id, every session of that user becomes one UserDeviceInfo, with the session
            // id taken from the dictionary key.
            if (userId.HasValue)
            {
                userDeviceList = GetUserDeviceList(userId.Value);
                if (userDeviceList != null)
                {
                    return (from c in userDeviceList.ToList()
                            select
                            new UserDeviceInfo
                                {
                                    DeviceName = c.Value.m_sDeviceName,
                                    InternalDeviceType = c.Value.m_iDeviceType,
                                    IpAddress = c.Value.m_sIPAddress,
                                    IsCtiMaster = c.Value.m_bIsCTIMaster,
                                    Language = c.Value.m_sLanguage,
                                    LoginTime = c.Value.m_dLoginTime,
                                    MacAddress = c.Value.m_sMacAddress,
                                    OS = c.Value.m_sOS,
                                    OSVersion = c.Value.m_sOSVersion,
                                    PrivateIpAddress = c.Value.m_sPrivateIPAddress,
                                    UserId = c.Value.m_iUserID,
                                    Version = c.Value.m_sVersion,
                                    SipSessionId = c.Key,
                                    IsViaRemoteConnector = c.Value.m_bIsViaRemoteConnector
                                }).ToList();
                }
                return new Collection<UserDeviceInfo>();
            }

            var infoList = new List<UserDeviceInfo>();
            // Each user is read separately by recursion, so unlike GetUserDevices(null), devices
            // of two users that share a session id both appear. The key snapshot keeps concurrent
            // changes from breaking the loop.
            foreach (var userEntry in _userDeviceMap.Keys.ToList())
            {
                infoList.AddRange(GetUserDeviceInfoList(userEntry));
            }
            return infoList;
        }

        /// <summary>
        /// Returns a list of device trunks that are currently registered as subscriber
        /// </summary>
        /// <param name="trunkId">ID of Trunk: null for all devices</param>
        /// <returns></returns>
        internal ICollection<TrunkDeviceInfo> GetTrunkDeviceInfoList(int? trunkId)
        {
            ConcurrentDictionary<string, TTrunkDevice> trunkDeviceList;
            if (trunkId.HasValue)
            {
                trunkDeviceList = GetTrunkDeviceList(trunkId.Value);
                if (trunkDeviceList != null)
                {
                    // With an id, only the fields a trunk device carries are copied; an unknown
                    // trunk returns an empty collection after an empty map is created for it.
                    return (from c in trunkDeviceList.ToList()
                            select new TrunkDeviceInfo
                            {                                
                                InternalDeviceType = c.Value.m_iDeviceType,
                                IpAddress = c.Value.m_sIPAddress,
                                LoginTime = c.Value.m_dLoginTime,
                                Version = c.Value.m_sVersion,
                                SipSessionId = c.Key,
                                TrunkId = c.Value.m_iTrunkID
                            }).ToList();
                }
                return new Collection<TrunkDeviceInfo>();
            }

            var infoList = new List<TrunkDeviceInfo>();
            // Null gathers all trunks by recursion over a snapshot of the trunk ids.
            foreach (var userEntry in _trunkDeviceMap.Keys.ToList())
            {
                infoList.AddRange(GetTrunkDeviceInfoList(userEntry));
            }
            return infoList;
        }

        /// <summary>
        /// Returns login time of any trunk device
        /// </summary>
        /// <param name="trunkId"></param>
        /// <returns>latest LoginTime, if no devices were found, Null is returned</returns>
        internal SqlDateTime GetTrunkLoginTime(int trunkId)
        {
            var trunkDeviceList = GetTrunkDeviceList(trunkId);
            if (trunkDeviceList != null)
            {
                // there should be only one instance, but we've to support LB
                DateTime loginTime = (from c in trunkDeviceList.Values
                                      select c.m_dLoginTime).DefaultIfEmpty(DateTime.MinValue).FirstOrDefault();

                if (loginTime != DateTime.MinValue)
                    return new SqlDateTime(loginTime);
                else
                    return SqlDateTime.Null ;
            }
            return SqlDateTime.Null;
        }

        internal LorveniaProvisioningNotifyInfo GetLorveniaProvisioningNotifyInfo(string hardwareId)
        {
            LorveniaProvisioningNotifyInfo info;
            // The key is lowercased to match SetLorveniaProvisioningNotifyInfo; a null hardwareId
            // throws on ToLowerInvariant, and a missing entry returns null.
            if (_deviceNotifyInfoMap.TryGetValue(hardwareId.ToLowerInvariant(), out info))
            {
                return info;
            }
            return null;
        }

        internal void SetLorveniaDectSystemNotifyInfo(int dectSystemId, LorveniaDeviceInfo newInfo)
        {
            ICollection<LorveniaDeviceInfo> infos;
            if (_baseDeviceInfoMap.TryGetValue(dectSystemId, out infos))
            {
                // Only the first stored info with the same MacAddress is replaced. The break is
                // needed because removing from a List and then continuing the foreach would throw
                // on the next step.
                foreach (var info in infos)
                {
                    if (info.MacAddress != newInfo.MacAddress)
                        continue;
                    
                    infos.Remove(info);
                    break;
                }
               
                // The new info is appended whether or not an old one was removed, so the
                // collection must allow Add and Remove.
                infos.Add(newInfo);
            }
            else
            {
                // The first info for a DECT system starts a new List.
                _baseDeviceInfoMap[dectSystemId] = new List<LorveniaDeviceInfo> { newInfo };
            }
        }

        /// <summary>
        /// using this method if normal Set method to long
        /// </summary>
        /// <param name="dectSystemId"></param>
        /// <param name="infos"></param>
        internal void SetLorveniaDectSystemNotifyInfos(int dectSystemId, ICollection<LorveniaDeviceInfo> infos)
        {
            // The caller's collection reference is stored as is; later single Set calls for this
            // id add to and remove from that same collection.
            _baseDeviceInfoMap[dectSystemId] = infos;
        }

        internal void ResetLorveniaDectSystemNotifyInfo(int dectSystemId)
        {
            ICollection<LorveniaDeviceInfo> infos;
            // Removing an unknown DECT system id does nothing.
            _baseDeviceInfoMap.TryRemove(dectSystemId, out infos);
        }

        internal ICollection<LorveniaDeviceInfo> GetLorveniaDectSystemNotifyInfos(int dectSystemId)
        {
            ICollection<LorveniaDeviceInfo> infos;
            // Returns the stored collection itself, not a copy, or null when nothing is stored for
            // the id.
            if (_baseDeviceInfoMap.TryGetValue(dectSystemId, out infos))
            {
                return infos;
            }
            return null;
        }

        internal void SetLorveniaProvisioningNotifyInfo(string hardwareId, LorveniaProvisioningNotifyInfo info)
        {           
            // Overwrites any info stored for the same hardware id, ignoring case.
            _deviceNotifyInfoMap[hardwareId.ToLowerInvariant()] = info;
        }

        /// <summary>
        /// returns session id for device in form of MAC adress (using MacAddress or IPEI notation)
        /// </summary>
        /// <param name="hardwareId">MAC Address, IPEI</param>
        /// <returns>SessionId of Device</returns>
        internal string GetSipUserSessionIdByMacAddress(string hardwareId)
        {
            string macAddress = null;
            string ipei;

            string sessionId = null;            
            // The hardware id is tried both as a MAC and as an IPEI, and each form is lowercased
            // to match the keys that AddUserDevice writes.
            if (MacAddressAttribute.TryGetMacAddressFromHardwareId(hardwareId, out macAddress))
            {
                string foundSession;
                sessionId = _macAddressSipSessionMap.TryGetValue(macAddress.ToLowerInvariant(), out foundSession) ? foundSession : null;
            }

            if (IpeiAttribute.TryGetIpeiFromHardwareId(hardwareId, out ipei))
            {
                string foundSession;
                sessionId = _macAddressSipSessionMap.TryGetValue(ipei.ToLowerInvariant(), out foundSession) ? foundSession : null;
            }
            
            // An empty session id is treated like a missing one.
            if (string.IsNullOrEmpty(sessionId) == false)
            {
                ClassTrace.TraceVerbose("GetSipUserSessionIdByMacAddress", hardwareId + ": " + sessionId);
                return sessionId;
            }

            ClassTrace.TraceWarning("GetSipUserSessionIdByMacAddress", hardwareId + ": no session id found");
            // On a miss at verbose level, the whole address-to-session map is dumped so that the
            // trace shows which addresses are known.
            if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
            {
                var sb = new StringBuilder();
                _macAddressSipSessionMap.ToList().ForEach(v => sb.AppendLine(v.Key + ":" + v.Value));
                STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
            }

            // Here sessionId is null or empty, so callers must check the result before using it.
            return sessionId;
        }
        #endregion

        #region Non productive code
        
        private string VerboseUserDeviceList()
        {
            // Returns an empty string unless verbose tracing is on, so the text is built only when
            // it will be written.
            if (ClassTrace.TraceSwitch.TraceVerbose)
            {
                var text = new StringBuilder(1000);
                foreach (var userId in _userDeviceMap.Keys)
                {
                    var userDeviceList = GetUserDeviceList(userId);
                    if (userDeviceList != null)
                    {
                        text.AppendFormat("\nUser: {0}\n", userId);
                        // The ToList snapshot lets the dump enumerate while devices are being
                        // added or removed.
                        foreach (var device in userDeviceList.ToList())
                        {
                            text.AppendLine(
                                string.Format(
                                    "\tDev: {0}({1}), IP: {2}, LoginTime: {3}, Hardware address: {4}  UserAgent: '{5}' Session: {6}",
                                    device.Value.m_sDeviceName, device.Value.m_iDeviceType, device.Value.m_sIPAddress,
                                    device.Value.m_dLoginTime, device.Value.m_sMacAddress, device.Value.m_sPlainUserAgent, device.Key));
                        }
                    }
                }
                return text.ToString();
            }
            return string.Empty;
        }

        internal int UserDeviceCount()
        {
            // Counts sessions across all users; the empty maps that lookups leave behind add zero.
            return _userDeviceMap.Values.Sum(x => x.Count);
        }

        internal int TrunkDeviceCount()
        {
            // Counts trunk sessions the same way, summing the size of each trunk's session map.
            return _trunkDeviceMap.Values.Sum(x => x.Count);
        }

        #endregion
    }
}
