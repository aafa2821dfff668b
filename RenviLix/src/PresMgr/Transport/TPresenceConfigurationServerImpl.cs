/*
 * Builds a snapshot of the presence configuration from the database: sites, routings over enabled
 * sync ports, local and external users with their presence state, groups with members, trunks and
 * signal relations. The constructor fills one DataSetSyncManager through several fill calls, turns
 * its rows into lookup dictionaries keyed by site and owner id, and then builds each server-side
 * object and adds its Clone() to a base-class list. The static helpers repeat parts of that work
 * on their own: GetUser builds one user, CreateTrunkList and CreateRoutingList rebuild single
 * lists, and GetServerDefaultLoginDeviceType supplies the login devices used when a user defers to
 * the server. Every call reads the database afresh and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonCDSTypes = IpPbxCDSSharedServiceLib.CDS.CommonModules.CommonCDSTypes;
using DataContracts = IpPbxCDSSharedServiceLib.CDS.DataContracts;
using SWConfigDataLib.Datamanager;
using IpPbxCDSSharedServiceLib.CDS.DataContracts;
using IpPbxCDSSharedServiceLib.CommonModules;
using IpPbxCDSSharedServiceLib.PresMgr.Contracts;
using RenviLix.PresMgr.Transport;
using SWConfigDataLib.DBAccess;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller;
using RenviLix.Server.UserSync;

namespace RenviLix.PresMgr.Transport
{
    /// <summary>
    /// Server side derivation of TPresenceConfiguration.
    /// Provides a constructor that uses the DataLayer to get that actually database
    /// content and create a public readable type out of it.
    /// </summary>
    public class TPresenceConfigurationServerImpl : DataContracts.TPresenceConfiguration
    {      
        /// <summary>
        /// Selects which parts the constructor loads; each optional step there accepts either
        /// value, so both values load users, groups, trunks and signal relations.
        /// </summary>
        public enum PresenceConfigurationType {
            Full,
            SignalRelationsUsersAndGroups
        };

        /// <summary>
        /// Shared trace channel for the presence manager; the constructor uses it to report extra
        /// local-site rows.
        /// </summary>
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace = new SWConfigDataSharedLib.Tracing.STraceInfo(
            SWConfigDataSharedLib.Tracing.TraceModules.TM_PresenceMgr, (typeof(TPresenceConfigurationServerImpl)));

        /// <summary>
        /// Defaults to a Full configuration.
        /// </summary>
        public TPresenceConfigurationServerImpl() : this(PresenceConfigurationType.Full) { }

        /// <summary>
        /// Order matters: the dataset must be filled before any table is read, and the lookup
        /// dictionaries for numbers and presence data must exist before the user and group loops
        /// read them. Each list is created empty first, so any list whose block does not run is
        /// left empty rather than null.
        /// </summary>
        public TPresenceConfigurationServerImpl(PresenceConfigurationType eConfigType) {
            // initialize members
            base.m_colSiteList = new List<TIpPbxSite>();
            // Routings and trunks are replaced below with lists built from the dataset; the empty
            // lists here only cover the case where those steps add nothing.
            base.m_colUserList = new List<TUser>();
            base.m_colGroupList = new List<TGroup>();
            base.m_lcRoutings = new List<TRouting>();
            base.m_colTrunks = new List<TTrunk>();
            base.m_colSignalRelationList = new List<TSignalRelation>();

            // load data from database and preprocess it for public types
            DMSyncManager kSyncManager = new DMSyncManager();
            // A single dataset collects every table the constructor needs; the four fill calls
            // below each add their own tables to it.
            DataSetSyncManager kDataset = new DataSetSyncManager();
            // Local users, groups and their numbers, memberships and presence rows come from these
            // fills; skipping one leaves its tables empty and the matching loop adds nothing.
            kSyncManager.FillDataSetWithLocalItems(kDataset);
            kSyncManager.fillDataSetWithConnectedSites(kDataset);
            kSyncManager.fillDataSetWithConnectedSitesAndSyncPorts(kDataset);
            kSyncManager.fillDataSetLocalUserPresenceData(kDataset);

            // load user appointments and user federated appointment config
            var userAppointmentDataAdapter = new UserPresenceDataAdapter();
            // Keyed by user id; users without appointments are missing from the dictionary and get
            // an empty list in the user loop.
            var userAppointments = userAppointmentDataAdapter.GetUserAppointments();
            // The CalendarSyncEnabled flag is passed to the adapter; users missing from the result
            // get a default config in the user loop.
            var userFederatedAppointmentConfigs = userAppointmentDataAdapter.GetUserFederatedAppointmentConfig(FederatedIdentityImporter.CalendarSyncEnabled);

            // Counts local plus external users from the dataset. It is set whatever the config
            // type is, so iUserCount gives the same total even if no user objects were built.
            m_iUserCount = kDataset.ExternalUsers.Count + kDataset.LocalUserList.Count;

            // bootstrap some arrays of data
            Dictionary<int, Dictionary<int, List<string>>> externalUserNumbers = new Dictionary<int, Dictionary<int, List<string>>>(kDataset.ConnectedSites.Count);
            Dictionary<int, Dictionary<int, List<string>>> externalGroupNumbers = new Dictionary<int, Dictionary<int, List<string>>>(kDataset.ConnectedSites.Count);

            // These per-user lookups hold only the presence values that are not null in the
            // database; a user missing from a lookup gets the default chosen in the user loop.
            Dictionary<int, string> localUserAwayTexts = new Dictionary<int, string>(kDataset.UserPresenceData.Count);
            Dictionary<int, string> localUserAppointmentTexts = new Dictionary<int, string>(kDataset.UserPresenceData.Count);
            Dictionary<int, bool> localUserIsAwayStates = new Dictionary<int,bool>(kDataset.UserPresenceData.Count);
            Dictionary<int, bool> localUserDoNotDisturbStates = new Dictionary<int, bool>(kDataset.UserPresenceData.Count);
            Dictionary<int, DateTime> localUserAwayExpirationDates = new Dictionary<int, DateTime>(kDataset.UserPresenceData.Count);
            Dictionary<int, DateTime> localUserAppointmentExpirationDates = new Dictionary<int, DateTime>(kDataset.UserPresenceData.Count);

            // find LOCAL site id
            m_iLocalSiteID = 0;
            foreach (DataSetSyncManager.ConnectedSitesRow siteRow in kDataset.ConnectedSites) {
                if (siteRow.IsLocalSite) {
                    // Zero means nothing has been found yet, so the first flagged row is taken as
                    // it is and later rows only replace it with a lower id.
                    if (m_iLocalSiteID != 0) {
                        if (m_iLocalSiteID > siteRow.ConnectedIpPbxID) {
                            m_iLocalSiteID = siteRow.ConnectedIpPbxID;
                        }
                    } else {
                        m_iLocalSiteID = siteRow.ConnectedIpPbxID;
                    }
                }
            }

            // Sites with external user numbers
            foreach (DataSetSyncManager.ConnectedSitesRow siteRow in kDataset.ConnectedSites) {
                // A second local-flagged row (id 5 in the example above) is reported but still
                // added as a normal site below.
                if (siteRow.IsLocalSite && siteRow.ConnectedIpPbxID != m_iLocalSiteID) {
                    ClassTrace.TraceError("ctor", " Invalid local site with id {0} found.", siteRow.ConnectedIpPbxID);
                }

                m_colSiteList.Add((new TIpPbxSiteServerImpl(siteRow)).Clone());
                // Dictionary.Add throws if two site rows share a ConnectedIpPbxID, so site ids
                // must be unique here.
                externalUserNumbers.Add(siteRow.ConnectedIpPbxID, new Dictionary<int, List<string>>(siteRow.GetExternalNumbersRows().Length));
                externalGroupNumbers.Add(siteRow.ConnectedIpPbxID, new Dictionary<int, List<string>>(siteRow.GetExternalNumbersRows().Length));
                // Each external number is filed under its site and owner, so an owner with several
                // rows builds up a list of numbers.
                foreach (DataSetSyncManager.ExternalNumbersRow extNumberRow in siteRow.GetExternalNumbersRows()) {
                    // OwnerType 0 marks a user number; any other value is treated as a group
                    // number.
                    if (extNumberRow.OwnerType == 0) {
                        if (!externalUserNumbers[siteRow.ConnectedIpPbxID].ContainsKey(extNumberRow.OwnerID)) {
                            externalUserNumbers[siteRow.ConnectedIpPbxID].Add(extNumberRow.OwnerID, new List<string>());
                        }
                        externalUserNumbers[siteRow.ConnectedIpPbxID][extNumberRow.OwnerID].Add(extNumberRow.Number);
                    } else {
                        if (!externalGroupNumbers[siteRow.ConnectedIpPbxID].ContainsKey(extNumberRow.OwnerID)) {
                            externalGroupNumbers[siteRow.ConnectedIpPbxID].Add(extNumberRow.OwnerID, new List<string>());
                        }
                        externalGroupNumbers[siteRow.ConnectedIpPbxID][extNumberRow.OwnerID].Add(extNumberRow.Number);
                    }
                }
            }

            // bootstrap arrays of user presence data
            foreach (DataSetSyncManager.UserPresenceDataRow userPresenceData in kDataset.UserPresenceData) {
                if (!userPresenceData.IsAwayTextNull()) {
                    localUserAwayTexts.Add(userPresenceData.UserID, userPresenceData.AwayText);
                }
                if (!userPresenceData.IsAppointmentTextNull()) {
                    localUserAppointmentTexts.Add(userPresenceData.UserID, userPresenceData.AppointmentText);
                }
                if (!userPresenceData.IsExpirationDateNull()) {
                    localUserAwayExpirationDates.Add(userPresenceData.UserID, userPresenceData.ExpirationDate);
                }
                if (!userPresenceData.IsAppointmentExpirationDateNull()) {
                    localUserAppointmentExpirationDates.Add(userPresenceData.UserID, userPresenceData.AppointmentExpirationDate);
                }
                // The away and do-not-disturb flags are read from every row with no null check,
                // unlike the texts and dates above.
                localUserIsAwayStates.Add(userPresenceData.UserID, userPresenceData.IsAway);
                localUserDoNotDisturbStates.Add(userPresenceData.UserID, userPresenceData.DoNotDisturb);
            }

            // create disabled ports list
            SWConfigDataLib.Datamanager.DMPortManager portManager = new SWConfigDataLib.Datamanager.DMPortManager();
            SWConfigDataLib.Datamanager.DataSetPortManager portDataSet = new SWConfigDataLib.Datamanager.DataSetPortManager();
            // Only sync-client port bundles are read; their disabled ports are left out of the
            // routing list.
            portManager.fillDataSetWithPorts(ref portDataSet, SWConfigDataLib.Datamanager.PortBundleType.PBT_SyncClient);
            List<int> disabledPortIds = new List<int>(portDataSet.Port.Count);
            foreach (DataSetPortManager.PortRow portRow in portDataSet.Port.Rows) {
                if (portRow.Enabled == false) {
                    disabledPortIds.Add(portRow.PortID);
                }
            }

            // Possible routings
            m_lcRoutings = new List<TRouting>(kDataset.SyncPorts.Count);
            foreach (DataSetSyncManager.SyncPortsRow portInfo in kDataset.SyncPorts) {
                if (!disabledPortIds.Contains(portInfo.PortID)) {
                    // A null callback address becomes an empty string, so TRoutingServerImpl never
                    // receives null for it.
                    m_lcRoutings.Add((new TRoutingServerImpl(portInfo.ConnectedIpPbxID,
                            portInfo.RoutingIpPbxID,
                            portInfo.PortID,
                            portInfo.Hops,
                            portInfo.IsCallbackIpAddressNull() ? "" : portInfo.CallbackIpAddress)).Clone());
                }
            }

            // Users are built only for the listed config types; the server default login devices
            // are read once here and reused for every local user.
            if (eConfigType == PresenceConfigurationType.Full || eConfigType == PresenceConfigurationType.SignalRelationsUsersAndGroups ) {
                DataContracts.LoginDeviceType serverLoginConfig = GetServerDefaultLoginDeviceType();
                
                // local users and external users
                foreach (DataSetSyncManager.LocalUserListRow userInfo in kDataset.LocalUserList) {
                    // The local user's numbers are copied in the order the rows come back into an
                    // array of the same length.
                    string[] extuserNumbers = new string[userInfo.GetLocalUserNumberListRows().Length];
                    int k = 0;
                    foreach (DataSetSyncManager.LocalUserNumberListRow userNumber in userInfo.GetLocalUserNumberListRows()) {
                        extuserNumbers[k++] = userNumber.Number;
                    }

                    DataContracts.LoginDeviceType userLoginConfig;
                    // Bit 1 of LoginDeviceType means "use the server default". Example: a stored
                    // value of 5 has bit 1 set and gets serverLoginConfig; a value of 4 is cast
                    // straight to the enum.
                    if ((userInfo.LoginDeviceType & 1) > 0) {
                        userLoginConfig = serverLoginConfig;
                    } else {
                        userLoginConfig = (DataContracts.LoginDeviceType)userInfo.LoginDeviceType;
                    }

                    string userAwayText = string.Empty;
                    if (localUserAwayTexts.ContainsKey(userInfo.UserID)) {
                        userAwayText = localUserAwayTexts[userInfo.UserID];
                    }
                    string userAppointmentText = string.Empty;
                    if (localUserAppointmentTexts.ContainsKey(userInfo.UserID)) {
                        userAppointmentText = localUserAppointmentTexts[userInfo.UserID];
                    }
                    bool userDoNotDisturb = false;
                    if (localUserDoNotDisturbStates.ContainsKey(userInfo.UserID)) {
                        userDoNotDisturb = localUserDoNotDisturbStates[userInfo.UserID];
                    }
                    bool userIsAway = false;
                    if (localUserIsAwayStates.ContainsKey(userInfo.UserID)) {
                        userIsAway = localUserIsAwayStates[userInfo.UserID];
                    }
                    // With no stored away expiry, the default is DateTime.MaxValue.
                    DateTime userAwayExpirationDate = DateTime.MaxValue;
                    if (localUserAwayExpirationDates.ContainsKey(userInfo.UserID)) {
                        userAwayExpirationDate = localUserAwayExpirationDates[userInfo.UserID];
                    }
                    // The SQL DATETIME limits are treated as "no expiry" and mapped to
                    // DateTime.MaxValue, so either limit gives the same result as no stored value.
                    if (userAwayExpirationDate.Equals(System.Data.SqlTypes.SqlDateTime.MaxValue.Value) ||
                        userAwayExpirationDate.Equals(System.Data.SqlTypes.SqlDateTime.MinValue.Value)) {
                        userAwayExpirationDate = DateTime.MaxValue;
                    }
                    // With no stored appointment expiry, the default is DateTime.MinValue, the
                    // opposite end from the away expiry.
                    DateTime userAppointmentExpirationDate = DateTime.MinValue;
                    if (localUserAppointmentExpirationDates.ContainsKey(userInfo.UserID)) {
                        userAppointmentExpirationDate = localUserAppointmentExpirationDates[userInfo.UserID];
                    }
                    // Either SQL limit is mapped to DateTime.MinValue here, matching the default
                    // for a user with no stored value.
                    if (userAppointmentExpirationDate.Equals(System.Data.SqlTypes.SqlDateTime.MaxValue.Value) ||
                        userAppointmentExpirationDate.Equals(System.Data.SqlTypes.SqlDateTime.MinValue.Value)) {
                        userAppointmentExpirationDate = DateTime.MinValue;
                    }

                    bool userIsUsingCallForwardToVelvodexNumber = false;
                    bool userIsUsingCallForwardToVoiceMail = false;
                    string sUserForwardPhoneNumber = string.Empty;
                    // A forward counts only when DefaultFwd is set and positive and a number is
                    // stored. The literal "voicemail" sets the voicemail flag, and any other
                    // string is kept as the forward number.
                    if (!userInfo.IsDefaultFwdNull() && userInfo.DefaultFwd > 0 && !userInfo.IsDefaultFwdNumNull()) {
                        if (userInfo.DefaultFwdNum.Equals("voicemail")) {
                            userIsUsingCallForwardToVoiceMail = true;
                        } else {
                            userIsUsingCallForwardToVelvodexNumber = true;
                            sUserForwardPhoneNumber = userInfo.DefaultFwdNum;
                        }
                    }

                    List<IpPbx.Configuration.Controller.Model.UserAppointment> userAppointmentsList;
                    // Users with no appointments get an empty list, so the user object never
                    // receives null.
                    if (!userAppointments.TryGetValue(userInfo.UserID, out userAppointmentsList))
                    {
                        userAppointmentsList = new List<IpPbx.Configuration.Controller.Model.UserAppointment>();
                    }

                    // get user federated appointment config values. if there is none, use default values
                    UserFederatedAppointmentConfig userFederatedAppointmentConfig;
                    // Users with no stored federated config default to showing federated
                    // appointments both as away and as away text.
                    if (!userFederatedAppointmentConfigs.TryGetValue(userInfo.UserID, out userFederatedAppointmentConfig))
                    {
                        userFederatedAppointmentConfig = new UserFederatedAppointmentConfig
                        {
                            ShowFederatedAppointmentAsAwayText = true,
                            UserId = userInfo.UserID,
                            ShowMeAwayFromFederatedAppointments = true
                        };
                    }

                    // All three conditions must hold; because && stops early, HasFederatedIdentity
                    // is only asked when the endpoint is ExchangeOnline and calendar sync is
                    // enabled.
                    var hasFederatedIdentityForAppointmentReplication = FederatedIdentityImporter.FederationEndpointType == FederationEndpointType.ExchangeOnline && FederatedIdentityImporter.CalendarSyncEnabled && FederatedIdentityImporter.HasFederatedIdentity(userInfo.UserID);

                    // Local users are placed on m_iLocalSiteID, which is 0 if no site row was
                    // flagged as local.
                    TUserServerImpl userDataObject = new TUserServerImpl(
                        m_iLocalSiteID,
                        userInfo.Name,
                        extuserNumbers,
                        userInfo.UserID,
                        userLoginConfig,
                        userAwayText,
                        userIsUsingCallForwardToVelvodexNumber,
                        sUserForwardPhoneNumber,
                        userIsUsingCallForwardToVoiceMail,
                        userIsAway,
                        userDoNotDisturb,
                        userAwayExpirationDate,
                        userAppointmentText,
                        userAppointmentExpirationDate,
                        userFederatedAppointmentConfig.ShowMeAwayFromFederatedAppointments,
                        userFederatedAppointmentConfig.ShowFederatedAppointmentAsAwayText,
                        hasFederatedIdentityForAppointmentReplication,
                        userAppointmentsList
                    );
                    m_colUserList.Add(userDataObject.Clone());
                }
                // External users get LOGIN_ALL, no forward, not away, no do-not-disturb, empty
                // texts, MaxValue for both expiry dates, all federated flags false and no
                // appointments.
                foreach (DataSetSyncManager.ExternalUsersRow userInfo in kDataset.ExternalUsers) {
                    string[] extuserNumbers;
                    // compatibility: external users without numbers get an empty number list
                    if (externalUserNumbers[userInfo.ConnectedIpPbxID].ContainsKey(userInfo.UserID)) {
                        extuserNumbers = externalUserNumbers[userInfo.ConnectedIpPbxID][userInfo.UserID].ToArray();
                    } else {
                        extuserNumbers = new string[0]{};
                    }
                    TUserServerImpl userDataObject = new TUserServerImpl(userInfo.ConnectedIpPbxID,
                        userInfo.Name,
                        extuserNumbers,
                        userInfo.UserID,
                        DataContracts.LoginDeviceType.LOGIN_ALL,
                        string.Empty,
                        false, string.Empty, false,
                        false,
                        false,
                        DateTime.MaxValue,
                        string.Empty,
                        DateTime.MaxValue,
                        false,
                        false,
                        false,
                        new List<IpPbx.Configuration.Controller.Model.UserAppointment>());
                    m_colUserList.Add(userDataObject.Clone());
                }
            }

            // Server local groups and external groups for compatibility
            if (eConfigType == PresenceConfigurationType.Full || eConfigType == PresenceConfigurationType.SignalRelationsUsersAndGroups) {
                // Keys combine site and group id, so equal group ids on different sites stay
                // apart; sized by the external group count.
                Dictionary<EntityID, List<EntityID>> externalMemberships = new Dictionary<EntityID, List<EntityID>>(kDataset.ExternalGroup.Count);
                foreach (DataSetSyncManager.ExternalMembershipRow memberInfo in kDataset.ExternalMembership) {
                    EntityID groupId = new EntityID(memberInfo.ConnectedIpPbxID, memberInfo.GroupID);
                    EntityID userId = new EntityID(memberInfo.ConnectedIpPbxID, memberInfo.UserID);
                    if (!externalMemberships.ContainsKey(groupId)) {
                        // Each new group starts with a member list of capacity 30; longer lists
                        // simply grow.
                        externalMemberships.Add(groupId, new List<EntityID>(30));
                    }
                    externalMemberships[groupId].Add(userId);
                }

                // Local groups are placed on m_iLocalSiteID, with numbers and member user ids
                // copied in row order.
                foreach (DataSetSyncManager.LocalGroupListRow groupInfo in kDataset.LocalGroupList) {
                    string[] pstnNumbers = new string[groupInfo.GetLocalGroupNumberListRows().Length];
                    int i = 0;
                    foreach (DataSetSyncManager.LocalGroupNumberListRow numberRow in groupInfo.GetLocalGroupNumberListRows()) {
                        pstnNumbers[i++] = numberRow.Number;
                    }
                    int[] intMembers = new int[groupInfo.GetMembershipRows().Length];
                    i = 0;
                    foreach (DataSetSyncManager.MembershipRow memberInfo in groupInfo.GetMembershipRows()) {
                        intMembers[i++] = memberInfo.UserID;
                    }
                    TGroupServerImpl groupObject = new TGroupServerImpl(m_iLocalSiteID,
                        groupInfo.Name,
                        pstnNumbers,
                        groupInfo.GroupID,
                        intMembers);
                    m_colGroupList.Add(groupObject.Clone());
                }

                foreach (DataSetSyncManager.ExternalGroupRow groupInfo in kDataset.ExternalGroup) {
                    string[] pstnNumbers;
                    // As with users, the site must exist in externalGroupNumbers; a group with no
                    // numbers gets an empty array.
                    if (externalGroupNumbers[groupInfo.ConnectedIpPbxID].ContainsKey(groupInfo.GroupID)) {
                        pstnNumbers = externalGroupNumbers[groupInfo.ConnectedIpPbxID][groupInfo.GroupID].ToArray();
                    } else {
                        pstnNumbers = new string[0] { };
                    }
                    // A group with no membership rows keeps this empty array; otherwise the array
                    // is filled from the iEntityID of each member in the order the rows were read.
                    int[] intMembers = new int[0];
                    EntityID groupId = new EntityID(groupInfo.ConnectedIpPbxID, groupInfo.GroupID);
                    if (externalMemberships.ContainsKey(groupId)) {
                        intMembers = new int[externalMemberships[groupId].Count];
                        for (int i = 0; i < externalMemberships[groupId].Count; i++) {
                            intMembers[i] = externalMemberships[groupId][i].iEntityID;
                        }
                    }
                    TGroupServerImpl groupObject = new TGroupServerImpl(groupInfo.ConnectedIpPbxID,
                        groupInfo.Name,
                        pstnNumbers,
                        groupInfo.GroupID,
                        intMembers);
                    m_colGroupList.Add(groupObject.Clone());
                }
            }

            // Trunks come from CreateTrunkList, which reads the ports again from the database and
            // keeps only enabled sync-client ports.
            if ((eConfigType == PresenceConfigurationType.Full) || (eConfigType == PresenceConfigurationType.SignalRelationsUsersAndGroups)) {
                // Trunks
                m_colTrunks = CreateTrunkList();

            }

            // Signal relations are copied one to one from the dataset rows, each passed through
            // Clone().
            if (eConfigType == PresenceConfigurationType.Full || eConfigType == PresenceConfigurationType.SignalRelationsUsersAndGroups) {
                // signalRelations
                m_colSignalRelationList = new List<TSignalRelation>(kDataset.SignalRelations.Count);
                foreach(DataSetSyncManager.SignalRelationsRow srData in kDataset.SignalRelations) {
                    m_colSignalRelationList.Add(new TSignalRelationServerImpl(srData).Clone());
                }
            }
        }

        /// <summary>
        /// Get the user with the given Id (if it exists)
        /// </summary>
        /// <remarks>
        /// This code is a port of the list creation code above just working with just one user entry
        /// </remarks>
        /// <param name="userId"></param>
        /// <returns></returns>
        internal static TUser GetUser(int userId)
        {
            // Builds the same user object as the constructor's local-user loop, but for one id and
            // through the adapters instead of the dataset.
            DataContracts.LoginDeviceType serverLoginConfig = GetServerDefaultLoginDeviceType();

            var userAdapter = new UserDataAdapter();
            var userPresenceDataAdapter = new UserPresenceDataAdapter();

            var userData = userAdapter.GetUser(userId);
            // With no presence row, userPresence is null and the defaults below (empty texts,
            // false flags, MaxValue and MinValue expiry) apply.
            var userPresence = userPresenceDataAdapter.GetUserPresenceData(userId).FirstOrDefault();
            var userFederatedAppointmentConfig = userPresenceDataAdapter.GetUserFederatedAppointmentConfig(FederatedIdentityImporter.CalendarSyncEnabled, userId).Values.FirstOrDefault();
            // A null result or an empty dictionary from GetUserAppointments both end in an empty
            // list.
            var userAppointments = userPresenceDataAdapter.GetUserAppointments(userId)?.Values.FirstOrDefault() ?? new List<UserAppointment>();
            // The site id comes from the adapter instead of the ConnectedSites scan used by the
            // constructor.
            var additionalSiteId = userPresenceDataAdapter.GetLocalSiteId();
            // Same default federated config as the constructor: both show flags true.
            if (userFederatedAppointmentConfig == null) {
                userFederatedAppointmentConfig = new UserFederatedAppointmentConfig
                {
                    ShowFederatedAppointmentAsAwayText = true,
                    UserId = userId,
                    ShowMeAwayFromFederatedAppointments = true
                };
            }
             // userData is dereferenced here and below, so GetUser expects UserDataAdapter.GetUser
             // to return a user for this id.
             var hasFederatedIdentityForAppointmentReplication = FederatedIdentityImporter.FederationEndpointType == FederationEndpointType.ExchangeOnline && FederatedIdentityImporter.CalendarSyncEnabled && FederatedIdentityImporter.HasFederatedIdentity(userData.UserID);

            DataContracts.LoginDeviceType userLoginConfig;
            // Same rule as the constructor: with bit 1 set the server default login devices are
            // used, otherwise the stored value is cast to the enum.
            if ((userData.LoginDeviceType & 1) > 0)
            {
                userLoginConfig = serverLoginConfig;
            }
            else
            {
                userLoginConfig = (DataContracts.LoginDeviceType)userData.LoginDeviceType;
            }

            bool userIsUsingCallForwardToVelvodexNumber = false;
            bool userIsUsingCallForwardToVoiceMail = false;
            string sUserForwardPhoneNumber = string.Empty;
            // The forward number must be non-empty here; the constructor only checks that it is
            // not null.
            if (userData.DefaultFwd != null && userData.DefaultFwd > 0 && !string.IsNullOrEmpty(userData.DefaultFwdNum))
            {
                if (userData.DefaultFwd != null && userData.DefaultFwd > 0)
                {
                    if (userData.DefaultFwdNum.Equals("voicemail"))
                    {
                        userIsUsingCallForwardToVoiceMail = true;
                    }
                    else
                    {
                        userIsUsingCallForwardToVelvodexNumber = true;
                        sUserForwardPhoneNumber = userData.DefaultFwdNum;
                    }
                }
            }

            var userAwayText = userPresence?.AwayText ?? string.Empty;
            var userAppointmentText = userPresence?.AppointmentText ?? string.Empty;
            var userDoNotDisturb = userPresence?.DoNotDisturb ?? false;
            var userIsAway = userPresence?.IsAway ?? false;
            // The stored expiry dates are used as they come; the SQL-limit mapping done in the
            // constructor is not applied here.
            var userAwayExpirationDate = userPresence?.ExpirationDate ?? DateTime.MaxValue;
            var userAppointmentExpirationDate = userPresence?.AppointmentExpirationDate ?? DateTime.MinValue;

            // The user is built with an empty number array, unlike the constructor, which copies
            // the user's numbers.
            var user = new TUserServerImpl(
                additionalSiteId,
                userData.Name,
                new string[0],
                userId,
                userLoginConfig,
                userAwayText,
                userIsUsingCallForwardToVelvodexNumber,
                sUserForwardPhoneNumber,
                userIsUsingCallForwardToVoiceMail,
                userIsAway,
                userDoNotDisturb,
                userAwayExpirationDate,
                userAppointmentText,
                userAppointmentExpirationDate,
                userFederatedAppointmentConfig.ShowMeAwayFromFederatedAppointments,
                userFederatedAppointmentConfig.ShowFederatedAppointmentAsAwayText,
                hasFederatedIdentityForAppointmentReplication,
                userAppointments
            );

            return user.Clone();
        }
       
        /// <summary>
        /// Returns the login devices used by users whose LoginDeviceType has bit 1 set.
        /// </summary>
        internal static DataContracts.LoginDeviceType GetServerDefaultLoginDeviceType() {

            // Built-in fallback: PC, IP phone and sync phone login, OR-ed together, used when the
            // global config table is empty.
            DataContracts.LoginDeviceType srvLoginDeviceType =
                (DataContracts.LoginDeviceType)(DataContracts.LoginDeviceType.IMAGK_PC_LOGIN | DataContracts.LoginDeviceType.LOGIN_IPPHONE | DataContracts.LoginDeviceType.LOGIN_SYNCHPHONE);

            SWConfigDataLib.Datamanager.DMGlobalConfig globalConfigManager = new SWConfigDataLib.Datamanager.DMGlobalConfig();
            SWConfigDataLib.Datamanager.DataSetGlobalConfig globalConfigDataSet = new SWConfigDataLib.Datamanager.DataSetGlobalConfig();
            globalConfigManager.fillDataSet(ref globalConfigDataSet);

            // Only the first GlobalConfig row is read, and its value replaces the fallback
            // completely instead of being combined with it.
            if (globalConfigDataSet.GlobalConfig.Count > 0)
            {
                srvLoginDeviceType = ((DataContracts.LoginDeviceType)globalConfigDataSet.GlobalConfig[0].LoginDeviceType);
            }

            return srvLoginDeviceType;
        }

        /// <summary>
        /// Builds one trunk for each enabled sync-client port. The primary and secondary servers
        /// come from the RemoteServer and RemoteVelvodexStandByServer parameters; a missing
        /// parameter leaves an empty string, and if a parameter repeats, the last value wins.
        /// </summary>
        internal static List<TPresenceConfiguration.TTrunk> CreateTrunkList()
        {
            List<TPresenceConfiguration.TTrunk> trunkList = new List<TPresenceConfiguration.TTrunk>();
            // add trunk list
            SWConfigDataLib.Datamanager.DMPortManager dmPortManager = new SWConfigDataLib.Datamanager.DMPortManager();
            SWConfigDataLib.Datamanager.DataSetPortManager portsDataSet = new SWConfigDataLib.Datamanager.DataSetPortManager();
            dmPortManager.fillDataSetWithPorts(ref portsDataSet, SWConfigDataLib.Datamanager.PortBundleType.PBT_SyncClient);
            // Every sync-client port is turned into a trunk object, but only enabled ports reach
            // the list.
            foreach (DataSetPortManager.PortRow portRow in portsDataSet.Port) {
                string sPrimaryServer = string.Empty;
                string sSecondaryServer = string.Empty;
                // Each parameter row is checked against both names; if a name repeats, the later
                // row's value wins.
                foreach (DataSetPortManager.PortParametersRow portParameter in portRow.GetPortParametersRows()) {
                    if (portParameter.Name.Equals("RemoteServer")) {
                        sPrimaryServer = portParameter.ValueString;
                    }
                    if (portParameter.Name.Equals("RemoteVelvodexStandByServer")) {
                        sSecondaryServer = portParameter.ValueString;
                    }
                }

                // Both flags are bit tests. Example: a TransportDataType that contains the
                // SIP_TRANSPORT bit gives incoming true, whatever other bits are set.
                bool incoming = (portRow.TransportDataType & (Int32)CommonCDSTypes.TransportDataType.SIP_TRANSPORT) > 0;
                bool canSync = (portRow.SyncDataType & (Int32)CommonCDSTypes.SyncDataType.SIP_CDSSYNC) > 0;
                TTrunkServerImpl trunkObj = new TTrunkServerImpl(portRow.PortID, getTrunkName(portRow), sPrimaryServer, sSecondaryServer, incoming, canSync);
                if (portRow.Enabled) {
                    trunkList.Add(trunkObj.Clone());
                }
            }
            return trunkList;
        }

        /// <summary>
        /// Returns the first SIPUserID parameter that has a value; a SIPUserID row whose value is
        /// null is skipped and the search goes on, and the port's own Name is the fallback.
        /// </summary>
        private static string getTrunkName(SWConfigDataLib.Datamanager.DataSetPortManager.PortRow portRow) {
            foreach (SWConfigDataLib.Datamanager.DataSetPortManager.PortParametersRow parameterRow in portRow.GetPortParametersRows()) {
                if (parameterRow.Name.Equals("SIPUserID")) {
                    if (!parameterRow.IsValueStringNull()) {
                        return parameterRow.ValueString;
                    }
                }
            }
            return portRow.Name;
        }

        /// <summary>
        /// Same routing rule as the constructor: every sync port that is not disabled, with a null
        /// callback address turned into "". Only the connected-site and sync-port tables are
        /// filled, because routing needs nothing else.
        /// </summary>
        internal static List<TPresenceConfiguration.TRouting> CreateRoutingList()
        {
            List<TPresenceConfiguration.TRouting> routingList = null;

            DMSyncManager kSyncManager = new DMSyncManager();
            DataSetSyncManager kDataset = new DataSetSyncManager();
            // The connected-site fill runs before the sync-port fill, in the same order the
            // constructor uses.
            kSyncManager.fillDataSetWithConnectedSites(kDataset);
            kSyncManager.fillDataSetWithConnectedSitesAndSyncPorts(kDataset);

            // create disabled ports list
            SWConfigDataLib.Datamanager.DMPortManager portManager = new SWConfigDataLib.Datamanager.DMPortManager();
            SWConfigDataLib.Datamanager.DataSetPortManager portDataSet = new SWConfigDataLib.Datamanager.DataSetPortManager();
            portManager.fillDataSetWithPorts(ref portDataSet, SWConfigDataLib.Datamanager.PortBundleType.PBT_SyncClient);
            // Disabled ports are read from the sync-client bundle only; a sync port missing from
            // this bundle is not on the list and is kept.
            List<int> disabledPortIds = new List<int>(portDataSet.Port.Count);
            foreach (DataSetPortManager.PortRow portRow in portDataSet.Port.Rows) {
                if (portRow.Enabled == false) {
                    disabledPortIds.Add(portRow.PortID);
                }
            }

            // Possible routings
            routingList = new List<TRouting>(kDataset.SyncPorts.Count);
            foreach (DataSetSyncManager.SyncPortsRow portInfo in kDataset.SyncPorts) {
                if (!disabledPortIds.Contains(portInfo.PortID)) {
                    routingList.Add((new TRoutingServerImpl(portInfo.ConnectedIpPbxID,
                            portInfo.RoutingIpPbxID,
                            portInfo.PortID,
                            portInfo.Hops,
                            portInfo.IsCallbackIpAddressNull() ? "" : portInfo.CallbackIpAddress)).Clone());
                }
            }
            return routingList;
        }

        /// <summary>
        /// Returns the combined local and external user count set in the constructor; it stays 0
        /// for an instance that has not run that code.
        /// </summary>
        public int iUserCount { get { return m_iUserCount; } }

        private int m_iUserCount;
    }
}
