/*
 * Holds one registered device of a user. It keeps identity and network data copied from a
 * TUserDevice transport object at construction, call states reported through two channels, away
 * flags, and a per-number status map. The constructor derives the service type and initial
 * availability from DeviceType. CreateTransportObject copies the same fields back into a new
 * TUserDevice for a given user ID. IsUserLoginStateTrueByThisDevice maps the device type to the
 * LoginDeviceType bit it needs. SetNumberStatus fills a case-insensitive number-to-status map, and
 * AggregateNumberStatus merges that map into a dictionary supplied by the caller, which may
 * already hold other statuses, under a fixed priority order.
 */
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.Enumerations;
using IpPbxCDSSharedServiceLib.PresMgr.DataContracts;
using SWConfigDataSharedLib.Tracing;
using System;
using System.Collections.Generic;

namespace IpPbxPresMgr.PresentityManagement
{

    internal class UserDevice
    {
        /// <summary>
        ///	Constructor
        /// </summary>
        internal UserDevice(string sDeviceSessionId, TUserDevice tUserDevice)
        {
            DeviceSessionID = sDeviceSessionId;
            // Cast directly from the transport int. A value with no named DeviceType member still
            // casts and falls into the default paths: ServiceType.None and a login result of
            // false.
            DeviceType = (DeviceType)tUserDevice.m_iDeviceType;
            // Must follow the DeviceType assignment, because GetServiceType switches on it.
            m_eServiceType = GetServiceType();

            IpAddress = tUserDevice.m_sIPAddress;
            m_sMacAddress = tUserDevice.m_sMacAddress;
            m_bIsCTI = tUserDevice.m_bIsCTIMaster;
            m_sVersionString = tUserDevice.m_sVersion;
            m_dLoginTimeUTC = tUserDevice.m_dLoginTime;
            m_sDeviceName = tUserDevice.m_sDeviceName;
            m_sLanguage = tUserDevice.m_sLanguage;
            m_sOS = tUserDevice.m_sOS;
            m_sOSVersion = tUserDevice.m_sOSVersion;
            m_sPrivateIPAddress = tUserDevice.m_sPrivateIPAddress;
            m_bIsViaRemoteConnector = tUserDevice.m_bIsViaRemoteConnector;
            tUserDevice = null;

            m_PublicationList = new PublicationList();

            ServerUserCallState = SimpleUserCallState.NoCall;
            RestApiUserCallState = SimpleUserCallState.NoCall;

            // Numbers compare ignoring case under the invariant culture, so "ABC" and "abc" share
            // one entry. The capacity of 2 only presizes the map.
            m_dictNumberStatusList = new Dictionary<string, ENumberStatus>(2, StringComparer.InvariantCultureIgnoreCase);

            IsAwayStatusSet = false;
            IsAway = false;
            
            
            // Only RegLessApplicationPresenceOnly devices start unavailable; every other type
            // starts available.
            IsDeviceInStateAvailable = (DeviceType != DeviceType.RegLessApplicationPresenceOnly);
            HasBusyLine = false;
            AllLinesDisabled = false;
        }

        #region Properties

        internal DeviceType DeviceType { get; }
        public bool IsDeviceInStateAvailable { get; set; }

        public string DeviceSessionID { get; }

        //<summary>
        // User call state of the device registered on Siteserver
        //</summary>
        public SimpleUserCallState ServerUserCallState { get; set; }

        //<summary>
        // User call state of the device registered via Rest API
        //</summary>
        public SimpleUserCallState RestApiUserCallState { get; set; }

        //<summary>
        // returns the prioritized call state of ServerUserCallState or the RestApiUserCallState
        //</summary>
        public SimpleUserCallState UserCallState
        {
            get
            {
                // Example: a RestApi state of NoCall with server state X returns X. Any RestApi
                // state other than NoCall is returned, whatever the server reports.
                if (RestApiUserCallState == SimpleUserCallState.NoCall)
                    return ServerUserCallState;

                return RestApiUserCallState;
            }
        }

        /// <summary>
        /// if true then a second line is busy on this device, this device is in busy on busy situation
        /// </summary>
        public bool HasBusyLine { get; set; }

        /// <summary>
        /// if true then all lines are disabled and the watching subscribers are gettning a busy state
        /// </summary>
        public bool AllLinesDisabled { get; set; }

        /// <summary>
        /// its only for a RegLessDevice this setting of away status
        /// </summary>
        public bool RegLessIsAway { get; set; }

        /// <summary>
        /// its only for a RegLessDevice this setting of dnd status
        /// </summary>
        public bool RegLessIsDoNotDisturb { get; set; }

        #endregion

        #region services
        /// <summary>
        /// Device types not listed, including VelvodexItCTIMaster, get ServiceType.None.
        /// </summary>
        private ServiceType GetServiceType()
        {
            // Starts from None and ORs flags in, so the result is a bit set. Only the first case
            // adds IM as well as Voice.
            ServiceType eServiceType = ServiceType.None;

            switch (DeviceType)
            {
                case DeviceType.VelvodexIt:
                    eServiceType |= ServiceType.IM;
                    eServiceType |= ServiceType.Voice;
                    break;
                case DeviceType.COMClient:
                case DeviceType.H323Client:
                case DeviceType.ISDN:
                case DeviceType.PhoneL6xx:
                case DeviceType.PhoneL6x:
                case DeviceType.VelvodexItNow:
                case DeviceType.PhoneLORVENIA:
                case DeviceType.DesktopAppMacOS:
                case DeviceType.MobileAppAndroid:
                case DeviceType.MobileAppIOS:
                case DeviceType.Dect5xx:
                case DeviceType.Dect8xx:
                case DeviceType.SIPClient3rdPty:
                case DeviceType.SIPClient3rdPtyExtended:
                case DeviceType.SIPClient3rdPtyNotMEMCompatible:
                case DeviceType.SIPClient3rdPtyDualModeCompatible:
                    eServiceType |= ServiceType.Voice;
                    break;
            }

            return eServiceType;
        }

        #endregion

        #region login state

        public bool IsUserLoginStateTrueByThisDevice(LoginDeviceType userLoginDeviceType)
        {
            bool result = false;

            // Each listed type tests one LoginDeviceType bit of the argument. For example, a
            // PhoneL6x device returns true only when ldtIp is set, and the same device with only
            // ldtDeskphone set returns false.
            switch (DeviceType)
            {
                case DeviceType.COMClient:
                case DeviceType.VelvodexIt:
                case DeviceType.VelvodexItCTIMaster:
                case DeviceType.MobileApplication:
                    if ((userLoginDeviceType & LoginDeviceType.ldtDeskphone) > 0)
                    {
                        result = true;
                    }
                    break;
                case DeviceType.H323Client:
                case DeviceType.IP600:
                    if ((userLoginDeviceType & LoginDeviceType.ldtRegisteredDevice) > 0)
                    {
                        result = true;
                    }
                    break;
                case DeviceType.PhoneL6xx:
                case DeviceType.PhoneL6x:
                    if ((userLoginDeviceType & LoginDeviceType.ldtIp) > 0)
                    {
                        result = true;
                    }
                    break;
                case DeviceType.VelvodexItNow:
                case DeviceType.PhoneLORVENIA:
                case DeviceType.DesktopAppMacOS:
                case DeviceType.MobileAppAndroid:
                case DeviceType.MobileAppIOS:
                case DeviceType.Dect5xx:
                case DeviceType.Dect8xx:
                case DeviceType.SIPClient3rdPty:
                case DeviceType.SIPClient3rdPtyExtended:
                case DeviceType.SIPClient3rdPtyNotMEMCompatible:
                case DeviceType.SIPClient3rdPtyDualModeCompatible:
                    if ((userLoginDeviceType & LoginDeviceType.ldtDeskPhoneApi) > 0)
                    {
                        result = true;
                    }
                    break;
                // MEM and _3pccService count as logged in regardless of the flags passed.
                case DeviceType.MEM:
                case DeviceType._3pccService:
                    result = true;
                    break;
                case DeviceType.Conference:
                    if ((userLoginDeviceType & LoginDeviceType.ldtDeskPhoneApi) > 0)
                    {
                        result = true;
                    }
                    break;
                case DeviceType.Gateway:
                case DeviceType.Link:
                case DeviceType.SIPGateway3rdPty:
                    if ((userLoginDeviceType & LoginDeviceType.ldtLineApi) > 0)
                    {
                        result = true;
                    }
                    break;
                case DeviceType.RegLessApplication:
                    if ((userLoginDeviceType & LoginDeviceType.ldtComClientApi) > 0)
                    {
                        result = true;
                    }
                    break;
            }

            // Traced at info level on every call, including when the type is unlisted and the
            // result stays false.
            ClassTrace.TraceInfo(nameof(IsUserLoginStateTrueByThisDevice), "({0}), this type is {1}, result={2}", (int)userLoginDeviceType, DeviceType.ToString(), result);

            return result;
        }

        #endregion

        /// <summary>
        /// Only the user ID comes from the caller, since this class stores none. Call states, away
        /// flags, publications and number statuses are not copied into the transport object.
        /// </summary>
        internal TUserDevice CreateTransportObject(int iUserID)
        {
            TUserDevice TObject =
                new TUserDevice
                {
                    m_iUserID = iUserID,
                    m_dLoginTime = m_dLoginTimeUTC,
                    m_sIPAddress = IpAddress,
                    m_sVersion = m_sVersionString,
                    m_iDeviceType = (int)DeviceType,
                    m_bIsCTIMaster = m_bIsCTI,
                    m_sMacAddress = m_sMacAddress,
                    m_sOS = m_sOS,
                    m_sOSVersion = m_sOSVersion,
                    m_sPrivateIPAddress = m_sPrivateIPAddress,
                    m_sDeviceName = m_sDeviceName,
                    m_sLanguage = m_sLanguage,
                    m_bIsViaRemoteConnector = m_bIsViaRemoteConnector
                };

            return TObject;
        }

        /// <summary>
        /// Example: an existing map {"100": Busy} with new [{"200": Away}] and reset false holds
        /// both entries; with reset true, only "200" remains. A number repeated in acNumbers keeps
        /// its last status. acNumbers must not be null, because the foreach would throw.
        /// </summary>
        internal void SetNumberStatus(TNumberStatus[] acNumbers, bool bResetAllOldStatusInformation)
        {
            // clear information if bResetAllOldStatusInformation is active
            if (bResetAllOldStatusInformation)
            {
                m_dictNumberStatusList.Clear();
            }

            foreach (TNumberStatus NumberStatus in acNumbers)
            {
                m_dictNumberStatusList[NumberStatus.sNumber] = NumberStatus.eStatus;
            }
        }

        // update dictionary with status from this device only at submitted numbers
        internal void AggregateNumberStatus(ref Dictionary<string, ENumberStatus> dictStatusList)
        {
            // iterate through local status keys and update / insert values in submitted dictStatusList
            foreach (string sKey in m_dictNumberStatusList.Keys)
            {
                // Worked cases for one number: existing Busy stays Busy; existing Away with device
                // Busy becomes Busy; existing Offline with device Away stays Offline; existing
                // Away with device Offline becomes Offline. Any two statuses other than Busy and
                // Offline resolve to whichever device is merged last, so the outcome then depends
                // on merge order.
                if (dictStatusList.ContainsKey(sKey))
                {
                    // Priority 1: Busy
                    if (dictStatusList[sKey] == ENumberStatus.Busy)
                    {
                        // do not change any more
                    }
                    else
                    {
                        // Priority 2: Busy overwrites everything, so just set busy if busy is reported
                        if (m_dictNumberStatusList[sKey] == ENumberStatus.Busy)
                        {
                            dictStatusList[sKey] = ENumberStatus.Busy;
                        }
                        else
                        {
                            // Priority 3: if device is away and existing status is offline then keep it
                            if (m_dictNumberStatusList[sKey] == ENumberStatus.Away && dictStatusList[sKey] == ENumberStatus.Offline)
                            {
                                // keep existing status
                            }
                            else
                            {
                                // Priority 4: offline
                                if (m_dictNumberStatusList[sKey] == ENumberStatus.Offline)
                                {
                                    dictStatusList[sKey] = ENumberStatus.Offline;
                                }
                                else // Priority 5: no priority is left -> overwrite
                                {
                                    dictStatusList[sKey] = m_dictNumberStatusList[sKey];
                                }
                            }

                        }
                    }
                }
                else
                {
                    // key is not available at this point, so just save it to the dictionary
                    dictStatusList[sKey] = m_dictNumberStatusList[sKey];
                }
            }
        }

        internal string IpAddress { get; }
        /// <summary>
        /// Example: IsAway starts false, so SetAwayStatus(false) on a new device returns false but
        /// still marks IsAwayStatusSet; a following SetAwayStatus(true) returns true.
        /// </summary>
        internal bool SetAwayStatus(bool bIsAway)
        {
            bool bAwayValueHasChanged = (bIsAway != IsAway);

            IsAwayStatusSet = true;
            IsAway = bIsAway;

            return bAwayValueHasChanged;
        }
        /// <summary>
        /// Tells "never reported" apart from "reported as not away", since IsAway alone is false in
        /// both cases.
        /// </summary>
        internal bool IsAwayStatusSet { get; private set; }
        internal bool IsAway { get; private set; }


        internal string GetDeviceTraceInfo()
        {
            // Lists ServerUserCallState and RestApiUserCallState separately rather than the
            // combined UserCallState, so a trace shows which channel supplied the state.
            return string.Format("Device: {0}({1},{2}), IsCTI: {3}, IsAway: {4}, AwayHasBeenSet: {5}, CallState: {6}, RestApiCallState: {7}, AllLinesDisabled: {8}", IpAddress, DeviceType, DeviceSessionID, m_bIsCTI, IsAway, IsAwayStatusSet, ServerUserCallState, RestApiUserCallState, AllLinesDisabled);
        }

        #region internal variables

        /// <summary>
        ///		Link to the publication holder.
        /// </summary>
        private PublicationList m_PublicationList;

        private readonly string m_sMacAddress;
        private readonly string m_sDeviceName;
        private readonly string m_sLanguage;
        private readonly string m_sOS;
        private readonly string m_sOSVersion;
        private readonly string m_sPrivateIPAddress;
        private readonly bool m_bIsCTI;

        /// <summary>
        /// entire service of that device, determined by the type of registred device
        /// </summary>
        private ServiceType m_eServiceType;

        private readonly bool m_bIsViaRemoteConnector;
        private readonly DateTime m_dLoginTimeUTC;
        private readonly string m_sVersionString;

        /// <summary>
        /// Case-insensitive number keys mapped to the latest status this device reported.
        /// SetNumberStatus writes it and AggregateNumberStatus only reads it.
        /// </summary>
        private Dictionary<string, ENumberStatus> m_dictNumberStatusList;

        /// <summary>
        /// Traces under the registrar-cluster module, unlike SipRealmList and Subscription, which
        /// use the presence-manager module.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.V_REGISTRARCLUSTER, typeof(UserDevice));
        #endregion
    }
}
