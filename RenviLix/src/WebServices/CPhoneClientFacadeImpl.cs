/*
 * Serves per-user profile key/value lists, group voicemail settings, tenant info and remote
 * inquiry settings as service operations. Almost every operation runs the same steps: it records
 * the call, turns a userId of 0 into the calling user's id, and asserts a role set chosen by
 * whether callers act on their own account or on someone else's. It then hands the work to a data
 * adapter and wraps any exception in a FaultException carrying a TException. Write operations pass
 * the adapter a callback that adds each change to a change log. Only when the adapter reports
 * changes do they notify ChangeManager and the user notify queue. The role sets, ClassTrace and
 * the notification helpers are class members shared by all operations.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Protocols.WSTrust;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Core;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Controller.Validators;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Controller;
using IpPbx.Web.Controller.Phone;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Response;
using SWConfigDataLib.Core;
using SWConfigDataLib.Core.VoicemailIntegration;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Exceptions;
using SWConfigDataSharedLib.Communication;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.ErrorHandling;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Util;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Core.Localization;
using RenviLix.Core.ModelMapping;
using RenviLix.Core.ModelMapping.Client;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.SystemPhones;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebServices.WSI_Utils;
using CommonsForSpecificCustomers = RenviLix.WebServices.WSI_Utils.CommonsForSpecificCustomers;
using SWConfigDataSharedLib;
using RenviLix.Licensing;
using RenviLix.Security;
using IpPbx.Web.Controller.Generic;
using RenviLix.Http.ErrorHandling;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Web.Model.ClientData;
using IpPbx.Cloud.RegistrationApi;
using Group = IpPbx.Web.Model.Group;

namespace RenviLix.WebServices
{
    public partial class CPhoneClientFacadeImpl : IPhoneClientFacade
    {
        #region KeyValuePairs
        /// <summary>
        /// Returns the stored entries of the named profile list for a user, limited to the given
        /// keys. Callers may pass 0 to mean themselves.
        /// </summary>
        public ICollection<ProfileEntry> GetKeyValuePairs(Int32 userId, UserProfileDataAdapter.KeyValuePairListName name, ICollection<String> keys)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetKeyValuePairs", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                // A 0 userId is replaced by the caller's own PBX user id, so a caller whose id is
                // 42 passing 0 reads user 42's list.
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                // Still 0 means the caller has no PBX user, so no list can be chosen. The security
                // exception ends up as a fault below.
                if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

                // Reading your own list needs only accessRoles. Reading another user's list needs
                // accessRolesServer, so ordinary clients cannot read each other's profiles.
                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);

                ClassTrace.TraceInfo("GetKeyValuePairs", "UserID: {0}, Name: {1}", userId, name);

                var result = new UserProfileDataAdapter().GetKeyValuePairs(userId, name, keys);
                // The per-entry dump is built only when the switch is exactly Verbose, so normal
                // levels skip the loop. An entry with ValueInt 5 prints Value='5' even if
                // ValueString is set; ValueString is shown only when ValueInt is null.
                if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
                {
                    var sb = new System.Text.StringBuilder();
                    result.ToList().ForEach(x =>
                        sb.AppendLine(String.Format("Key: {0}, Value='{1}'", x.Key, x.ValueInt.HasValue ? x.ValueInt.Value.ToString() : x.ValueString)));
                    SWConfigDataSharedLib.Tracing.STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
                }

                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetKeyValuePairs", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                // Every failure, including the security checks above, reaches the client as a
                // fault wrapping a TException created from the original exception.
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Stores the given entries in the named profile list of a user. Only if something actually
        /// changed does it tell subscribers and refresh receptionist devices.
        /// </summary>
        public void PutKeyValuePairs(Int32 userId, UserProfileDataAdapter.KeyValuePairListName name, ICollection<ProfileEntry> keyValuePairs)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "PutKeyValuePairs", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

                // Writing for another user needs writeAccessRolesServer, a separate set from the
                // one used for reads.
                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(writeAccessRolesServer);

                ClassTrace.TraceInfo("PutKeyValuePairs", "UserID: {0}, Name: {1}", userId, name);
                if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
                {
                    var sb = new System.Text.StringBuilder();
                    keyValuePairs.ToList().ForEach(x =>
                        sb.AppendLine(String.Format("Key: {0}, Value='{1}'", x.Key, x.ValueInt.HasValue ? x.ValueInt.Value.ToString() : x.ValueString)));
                    SWConfigDataSharedLib.Tracing.STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
                }

                UserProfileDataAdapter adapter = new UserProfileDataAdapter();
                ChangeLog log = new ChangeLog();
                // The adapter returns the pairs it really changed and reports each change through
                // the callback into log. The log is inspected below but not written in this
                // method.
                var keyValuePairInfos = adapter.PutKeyValuePairs(userId, name, keyValuePairs, (info) => log.Add(info));

                // An empty result means nothing differed from storage, so no change or client-data
                // notifications are sent.
                if (keyValuePairInfos.Count > 0)
                {
                    // Profile subscribers are notified first. Then the changed pairs are queued as
                    // a client-data update for the user's clients.
                    ChangeManager.NotifyChanged(SubscriptionType.UserProfile, userId, false, false);
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
                    {
                        ListName = name.ToString(),
                        KeyValuePairs = keyValuePairInfos,
                        UserId = userId,
                        ContainedClientDataUpdateTypes = IpPbx.Configuration.Model.Info.UserClientDataUpdateType.KeyValuePairsUpdate
                    });
                }

                // When the change log holds a change to the SignalGroupNotificationCall attribute,
                // each of the user's receptionist devices is passed to Provisioning.NotifyDevice.
                // Changes to other keys do not touch devices.
                if (log.GetChanges().Any(x => x.AttributeName == "SignalGroupNotificationCall"))
                {
                    new LorveniaDataAdapter()
                        .GetUserLorveniaDevicesInfos(userId, LorveniaDeviceType.Recepcionist)
                        .ForEach(Provisioning.NotifyDevice);
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutKeyValuePairs", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Like GetKeyValuePairs, but reads the whole named list as KeyValuePairInfo objects
        /// instead of filtering ProfileEntry rows by key.
        /// </summary>
        public ICollection<KeyValuePairInfo> GetClientKeyValuePairs(Int32 userId, UserProfileDataAdapter.KeyValuePairListName name)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetClientKeyValuePairs", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);

                ClassTrace.TraceInfo("GetClientKeyValuePairs", "UserID: {0}, Name: {1}", userId, name);
                return new UserProfileDataAdapter().GetClientKeyValuePairs(userId, name);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetClientKeyValuePairs", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Client-facing counterpart of PutKeyValuePairs, taking KeyValuePairInfo items and an
        /// optional subscription id of the sender.
        /// </summary>
        public Boolean PutClientKeyValuePairs(Int32 userId, Guid? originatingSubscription, UserProfileDataAdapter.KeyValuePairListName name, ICollection<KeyValuePairInfo> keyValuePairs)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "PutClientKeyValuePairs", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(writeAccessRolesServer);

                ClassTrace.TraceInfo("PutClientKeyValuePairs", "UserID: {0}, Name: {1}", userId, name);
                if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
                {
                    var sb = new System.Text.StringBuilder();
                    keyValuePairs.ToList().ForEach(x =>
                        sb.AppendLine(String.Format("Key: {0}, Value='{1}'", x.Key, x.ValueInt.HasValue ? x.ValueInt.Value.ToString() : x.ValueString)));
                    SWConfigDataSharedLib.Tracing.STrace.WriteBlock(ClassTrace, TraceLevel.Verbose, sb.ToString());
                }

                UserProfileDataAdapter adapter = new UserProfileDataAdapter();
                ChangeLog log = new ChangeLog();
                var keyValuePairInfos = adapter.PutClientKeyValuePairs(userId, name, keyValuePairs, (info) => log.Add(info));

                if (keyValuePairInfos.Count > 0)
                {
                    ChangeManager.NotifyChanged(SubscriptionType.UserProfile, userId, false, false);
                    // OriginatingSubscription travels with the update, so receivers can tell which
                    // subscription caused it. PutKeyValuePairs and AdminPutKeyValuePairInfo leave
                    // it unset.
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
                    {
                        ListName = name.ToString(),
                        KeyValuePairs = keyValuePairInfos,
                        UserId = userId,
                        OriginatingSubscription = originatingSubscription,
                        ContainedClientDataUpdateTypes = IpPbx.Configuration.Model.Info.UserClientDataUpdateType.KeyValuePairsUpdate
                    });
                }

                if (log.GetChanges().Any(x => x.AttributeName == "SignalGroupNotificationCall"))
                {
                    new LorveniaDataAdapter()
                        .GetUserLorveniaDevicesInfos(userId, LorveniaDeviceType.Recepcionist)
                        .ForEach(Provisioning.NotifyDevice);
                }

                // True only when at least one pair changed. Resending identical values returns
                // false and sends no notification.
                return keyValuePairInfos.Count > 0;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutClientKeyValuePairs", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Only to be used by the admin WebSite. Do not use this method in other code.
        /// </summary>
        public KeyValuePairInfo AdminGetKeyValuePairInfo(int userId, KeyValuePairInfo.PredefinedClientDataKey key)
        {
            // Reads one predefined key from a user's Main list. It checks only the WebClientAdmin
            // role and never replaces a 0 userId with the caller's id.
            try
            {
                // Counted under IncomingRequestsTotal and recorded as
                // GetUserClientDataKeyValuePair, unlike the Current counter the other operations
                // use.
                SDiagnostics.OnCallReceived(ClassTrace, "GetUserClientDataKeyValuePair", SPerformanceCounterManager.CounterName.IncomingRequestsTotal);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WebClientAdmin);

                // The enum member's name is the stored key, and the lookup always targets the Main
                // list whatever list the caller might expect.
                var keyValuePairEntry = new UserProfileDataAdapter()
                    .GetKeyValuePair(userId, UserProfileDataAdapter.KeyValuePairListName.Main, key.ToString());

                if (keyValuePairEntry != null)
                {
                    var result = new KeyValuePairInfo()
                    {
                        Key = keyValuePairEntry.Key,
                        ValueInt = keyValuePairEntry.ValueInt,
                        ValueString = keyValuePairEntry.ValueString,
                        PredefinedKey = key
                    };

                    // HandlePredefinedKey runs only after PredefinedKey and both values are set on
                    // the new object, so it sees the complete entry.
                    result.HandlePredefinedKey();
                    return result;
                }

                // A null result means the user has no stored entry for that key. It is not an
                // error.
                return null;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetKeyValuePairInfo", "Failed with {0}", ex.Message);
                // Unlike the other operations, the stack trace is not written on verbose tracing
                // here.
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Only to be used by the admin WebSite. Do not use this method in other code.
        /// </summary>
        public Boolean AdminPutKeyValuePairInfo(int userId, KeyValuePairInfo value)
        {
            try
            {
                // Writes a single pair into a user's Main list for the admin role
                // WebClientAdminWrite. It uses the same change detection and notifications as
                // PutClientKeyValuePairs.
                SDiagnostics.OnCallReceived(ClassTrace, "PutKeyValuePairInfo", SPerformanceCounterManager.CounterName.IncomingRequestsTotal);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.WebClientAdminWrite);

                if (value == null)
                    throw new SArgumentException("Value cannot be null");

                // The value is processed for its predefined key before storing, mirroring the read
                // path in AdminGetKeyValuePairInfo.
                value.HandlePredefinedKey();
                UserProfileDataAdapter adapter = new UserProfileDataAdapter();
                ChangeLog log = new ChangeLog();

                // The single value goes through the list-based adapter call. There is no
                // SignalGroupNotificationCall check here, so receptionist devices are not
                // refreshed from this path.
                var keyValuePairInfos = adapter.PutClientKeyValuePairs(userId,
                    UserProfileDataAdapter.KeyValuePairListName.Main,
                    new List<KeyValuePairInfo>() { value }, (info) => log.Add(info));

                if (keyValuePairInfos.Count > 0)
                {
                    ChangeManager.NotifyChanged(SubscriptionType.UserProfile, userId, false, false);
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate()
                    {
                        ListName = UserProfileDataAdapter.KeyValuePairListName.Main.ToString(),
                        KeyValuePairs = keyValuePairInfos,
                        UserId = userId,
                        ContainedClientDataUpdateTypes = IpPbx.Configuration.Model.Info.UserClientDataUpdateType.KeyValuePairsUpdate
                    });
                }


                return keyValuePairInfos.Count > 0;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutKeyValuePairInfo", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        #region Group Calling
        /// <summary>
        /// Returns the groups visible for a user, or the call-groups view for a system phone.
        /// </summary>
        public ICollection<Group> GetGroups(Int32 userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroups", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                // Unlike the key/value operations, a 0 that remains after resolution is allowed.
                // The caller must then hold the SystemPhone role, and the adapter is called with
                // userId 0.
                if (userId != 0)
                {
                    if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                    else
                        SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);
                }
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemPhone);

                ClassTrace.TraceInfo("GetGroups", "({0})", userId);

                // The value passed to the adapter is the resolved id, or 0 for a system phone
                // without a PBX user.
                return new MobileClientDataAdapter().GetGroups(userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetGroups", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        public GroupEntry GetGroup(Int32 groupId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetGroup", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                // Only system phones may fetch a single group by id. No user-based role choice
                // applies here.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemPhone);

                ClassTrace.TraceInfo("GetGroup", $"({groupId})");
                return new GroupDataAdapter().GetGroup(groupId);
            }
            catch (Exception ex)
            {
                // The error is traced under the name GetGroups, not GetGroup, so log searches must
                // use that name.
                ClassTrace.TraceError("GetGroups", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Saves a group's voicemail settings for a system phone caller. Enabling transcription is
        /// first checked against the licence, and the stored entry is returned.
        /// </summary>
        public GroupEntry PutGroupVoiceMailConfiguration(GroupEntry groupEntry)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "PutGroupVoiceMailConfiguration", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemPhone);

                // A null groupEntry fails here with a null reference, which the catch turns into a
                // fault like any other error.
                ClassTrace.TraceInfo("PutGroupVoiceMailConfiguration", $"({groupEntry.GroupId})");
                var adapter = new GroupDataAdapter();
                var log = new ChangeLog();

                // The licence is checked only when transcription is being switched on or kept on.
                // Requests that disable it skip the check.
                if (groupEntry.VoiceTranscriptionEnabled)
                {
                    // This builds the set of groups that would have transcription after the save.
                    // Example: groups 3 and 7 already have it; saving group 9 checks {3, 7, 9},
                    // while saving group 7 checks {3, 7}.
                    var groups = adapter.GetAllGroupsWithVoiceTranscriptionEnabled();

                    // Adding the entry only when its GroupId is missing keeps an already enabled
                    // group from being counted twice.
                    if (groups.All(x => x.GroupId != groupEntry.GroupId))
                    {
                        groups.Add(groupEntry);
                    }

                    if (!CloudLicenseBroker.Get().CanEnableGroupVoiceTranscriptionOnGroup(groups))
                    {
                        // When the licence check fails, the adapter is never called and nothing is
                        // stored.
                        throw new SArgumentException(SMessageResources.LicensingVoiceMailTranscriptionGroupLimitReached);
                    }
                }

                // The adapter's returned entry replaces the input, so the caller gets the stored
                // state back.
                groupEntry = adapter.PutVoiceMessageSettings(groupEntry, (info) => log.Add(info));
                // Group subscribers are notified only when the adapter recorded at least one
                // change.
                if (log.Count > 0) NotifyGroupChanges(groupEntry.GroupId);

                // The change log is written even when it is empty.
                log.WriteChangeLog();

                return groupEntry;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("PutGroupVoiceMailConfiguration", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion

        /// <summary>
        /// Returns the tenant for a user or system phone. Both its domain and name come from the
        /// global default SIP realm.
        /// </summary>
        public Tenant GetTenantInfo(Int32 userId)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "GetTenantInfo", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                // The same role rule as GetGroups applies: a known user is checked against
                // accessRoles or accessRolesServer, and an unknown caller must be a system phone.
                if (userId != 0)
                {
                    if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                        SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                    else
                        SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);
                }
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemPhone);

                ClassTrace.TraceInfo("GetTenantInfo", "({0})", userId);

                var globalConfigDataSet = new DataSetGlobalConfig();
                // The global config table is loaded, and only its first row is used. An empty
                // table throws when indexing, and that becomes a fault.
                new DMGlobalConfig().fillDataSet(ref globalConfigDataSet);
                var rowGlobalConfig = globalConfigDataSet.GlobalConfig[0];

                // DomainName and Name are both set to DefaultSIPRealm, so the tenant name always
                // equals the realm.
                return new Tenant() {DomainName = rowGlobalConfig.DefaultSIPRealm, Name = rowGlobalConfig.DefaultSIPRealm};
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("GetTenantInfo", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Updates a user's remote inquiry settings. It enables them, sets whether a PIN is used,
        /// and stores the PIN encrypted.
        /// </summary>
        public void SetRemoteInquiryConfiguration(Int32 userId, Boolean enabled, Boolean usePin, String pin)
        {
            // This call sits outside the try block, so a failure while recording it is not turned
            // into a fault.
            SDiagnostics.OnCallReceived(ClassTrace, "SetRemoteInqConf", SPerformanceCounterManager.CounterName.IncomingRequestsCurrent);
            try
            {
                if (userId == 0) userId = SWSSecurityManager.GetCurrentIpPbxUserID();
                if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);

                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                else
                    SWSSecurityManager.AssertCallingPrincipalRole(writeAccessRolesServer);

                var controller = new UserDataAdapter();
                var existingConfig = controller.GetRemoteInquiryConfiguration(userId);
                var webController = new MobileClientDataAdapter();

                // A missing configuration is treated as a missing user and reported as
                // UserNRFound.
                if (existingConfig == null)
                    throw new UserDbException(UserDbException.Err.UserNRFound, "User not found");

                var log = new UserChangeLog();
                // riInfo starts from the stored values and is overwritten with the new ones only
                // after a successful save. Its Log is the change log written below.
                var riInfo = new TRemoteInquiry()
                {
                    RIEnabled = existingConfig.Enabled,
                    RIUsePIN = existingConfig.UsePIN,
                    UserID = userId,
                    RIPIN = existingConfig.PIN,
                    Log = log
                };


                existingConfig.Enabled = enabled;
                existingConfig.UsePIN = usePin;
                // The PIN is stored in its EncryptDES form, and that encrypted form is also what
                // goes into riInfo and the notification.
                var x = new SCrypt();
                existingConfig.PIN = x.EncryptDES(pin);

                // The notification and change log happen only when the adapter reports success. On
                // false the method returns without an error.
                if (controller.SetRemoteInquiryConfiguration(userId, existingConfig))
                {
                    riInfo.RIEnabled = existingConfig.Enabled;
                    riInfo.RIUsePIN = existingConfig.UsePIN;
                    riInfo.RIPIN = existingConfig.PIN;
                    ChangeManager.NotifyUserRemoteInquiryChanged(userId, riInfo, false, false);
                    log.WriteChangeLog();
                }

                // Only a mask is traced, never the PIN: an empty or null PIN traces as '' and any
                // other PIN as '****'. This line runs whether or not the save succeeded.
                String pinToTrace = String.IsNullOrEmpty(pin) ? String.Empty : "****";
                ClassTrace.TraceInfo("SetRemoteInqConf", "( userId: {0}, pin: '{1}')", userId, pinToTrace);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("SetRemoteInqConf", "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
                throw new FaultException<SWConfigDataSharedLib.Exceptions.TException>(SSoapException.CreateTException(ex));
            }
        }
    }
}
