/*
 * Applies one change to many users. Each public bulk method hands ForEachUser a per-user delegate
 * that changes that user through a data adapter, adds its ChangeInfo entries to the given
 * ChangeLog and then pushes client notifications. ForEachUser checks the caller's role once and
 * runs the delegate for each distinct user id in its own try. It writes that user's log only on
 * success and collects the succeeded ids and the messages of failed users into a BulkAdminResult.
 * A denied role is the only error returned as a fault. The file also reads and sets the global
 * flag requiring a second login factor for all admin profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Transport.BlobMigration;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's changes of many users at once (speed dials, forwardings, client settings),
    /// each reported per user, and the two-factor login of the administrators.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>Roles that change users (as the user enumeration's writers).</summary>
        private static readonly BuildInRoles[] UserWriteRoles = { BuildInRoles.SystemAdministrator };

        #region bulk changes

        /// <summary>Gives each destination user the source user's speed dials numbered startNumber to stopNumber.</summary>
        public BulkAdminResult ReplaceSpeedDials(int sourceUserId, ICollection<int> destinationUserIds, int startNumber, int stopNumber)
        {
            // The range is checked inside the per-user delegate, so a bad range does not fault the
            // call but fails every user. For example, start 5 and stop 3 reports each user with
            // Invalid speed dial range, while start 4 and stop 4 copies the single entry 4.
            return ForEachUser("ReplaceSpeedDials", destinationUserIds, (userId, changeLog) =>
            {
                if (startNumber < 0 || stopNumber < startNumber)
                {
                    throw new SArgumentException("Invalid speed dial range");
                }
                // The list name is the enum member's name as text, the same string used as the
                // adapter key and in the client notification.
                string listName = NameKeyListListName.@default.ToString();
                // Copies the source user's entries in the range into this user's list and returns
                // the entries sent to the client below.
                List<NameKeyListEntry> entries = new UserProfileDataAdapter().ReplaceNameKeyRange(sourceUserId, userId, listName, startNumber, stopNumber);
                // One entry per user with no old value; the new value reads, for example, 1-10:
                // followed by the source user's name.
                changeLog.Add(new ChangeInfo
                {
                    Type = KindOfChange.Change, ItemId = userId, ItemName = ObjectNames.GetUserName(userId), ItemAttributeName = "SpeedDials",
                    ParentName = string.Empty, NewValue = $"{startNumber}-{stopNumber}: {ObjectNames.GetUserName(sourceUserId)}"
                });
                UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                {
                    ListName = listName,
                    NameKeyListEntries = entries.Select(x => x.ToDtoInfo()).ToList(),
                    UserId = userId,
                    ContainedClientDataUpdateTypes = UserClientDataUpdateType.NameKeyList
                });
            });
        }

        /// <summary>Sets the given forwardings of each destination user; the kinds not given stay as they are.</summary>
        public BulkAdminResult SetForwardings(ICollection<ForwardingParameters> forwardingParameters, ICollection<int> destinationUserIds)
        {
            return ForEachUser("SetForwardings", destinationUserIds, (userId, changeLog) =>
            {
                // The forwardings of a user blocked by a group stay as they are.
                CIppbxServerFacadeImpl.CheckForforwardingEnabled(userId);

                var adapter = new UserForwardingDataAdapter();
                Action<ChangeInfo> log = info => changeLog.Add(info);
                UserForwardingConfig config = null;
                // A null list is taken as empty.
                foreach (ForwardingParameters forwarding in forwardingParameters ?? new List<ForwardingParameters>())
                {
                    // For each kind the number is set before the enabled flag, and the enabled
                    // setter's return value is what the notification uses.
                    switch (forwarding.Kind)
                    {
                        case ForwardingKind.Unconditional:
                            adapter.SetDefaultForwardingNumber(userId, forwarding.Number, log);
                            config = adapter.SetDefaultForwardingEnabled(userId, forwarding.Enabled, log);
                            break;
                        case ForwardingKind.Busy:
                            adapter.SetForwardOnBusyNumber(userId, forwarding.Number, log);
                            config = adapter.SetForwardOnBusyEnabled(userId, forwarding.Enabled, log);
                            break;
                        case ForwardingKind.NoAnswer:
                            adapter.SetForwardOnNoAnswerNumber(userId, forwarding.Number, log);
                            // The no-answer timeout is changed only when one is given; otherwise
                            // the stored timeout stays.
                            if (forwarding.Timeout.HasValue)
                            {
                                adapter.SetFwdOnNoAnswerTimeout(userId, forwarding.Timeout.Value, log);
                            }
                            config = adapter.SetForwardOnNoAnswerEnabled(userId, forwarding.Enabled, log);
                            break;
                    }
                    // A null config from the enabled setter is taken as an unknown user and fails
                    // this user only.
                    if (config == null)
                    {
                        throw new UserDbException(UserDbException.Err.UserNotFound, "User not found");
                    }
                }
                // Subscribers are told once per user, after all given kinds are set, with the
                // config returned by the last setter.
                ForwardingChangeDetection.NotifyChanges(config);
            });
        }

        /// <summary>Writes the client settings (key/value pairs of the client data) of each destination user.</summary>
        public BulkAdminResult SetClientSettings(ClientSettingParameters parameters, ICollection<int> destinationUserIds)
        {
            return ForEachUser("SetClientSettings", destinationUserIds, (userId, changeLog) =>
            {
                var listName = UserProfileDataAdapter.KeyValuePairListName.Main;
                // Null parameters or a null Settings list write nothing. The adapter returns only
                // the pairs that actually changed and logs each of them through the callback.
                List<KeyValuePairInfo> changed = new UserProfileDataAdapter().PutClientKeyValuePairs(userId, listName, parameters?.Settings ?? new List<KeyValuePairInfo>(), info => changeLog.Add(info));
                // With no changed pair, neither the profile subscribers nor the client are told.
                if (changed.Count > 0)
                {
                    ChangeManager.NotifyChanged(SubscriptionType.UserProfile, userId);
                    UserNotifyQueue.NotifyUserClientData(new UserClientDataUpdate
                    {
                        ListName = listName.ToString(),
                        KeyValuePairs = changed,
                        UserId = userId,
                        ContainedClientDataUpdateTypes = UserClientDataUpdateType.KeyValuePairs
                    });
                }
            });
        }

        public ClientSettingParameters GetClientSettings(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetClientSettings");
            try
            {
                // Reading needs only UserViewRoles, while SetClientSettings goes through
                // ForEachUser and needs UserWriteRoles.
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                return new ClientSettingParameters
                {
                    Settings = new UserProfileDataAdapter().GetClientKeyValuePairs(userId, UserProfileDataAdapter.KeyValuePairListName.Main).ToList()
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetClientSettings", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Runs the change for each user on its own: a user that fails is reported with its error and
        /// the others are still changed. Each user's changes are logged once they are done.
        /// </summary>
        private BulkAdminResult ForEachUser(string operation, ICollection<int> userIds, Action<int, ChangeLog> change)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            // The role is checked in its own try before the loop, so a denied caller gets a fault
            // and no user is touched.
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserWriteRoles);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

            var result = new BulkAdminResult();
            // Null is taken as no users, and duplicate ids run once; for example, ids 3, 3 and 5
            // change users 3 and 5.
            foreach (int userId in (userIds ?? new List<int>()).Distinct())
            {
                try
                {
                    // A new log per user, so a failed user's entries are never written together
                    // with another user's.
                    var changeLog = new ChangeLog();
                    change(userId, changeLog);
                    // Written only after the delegate returns, so a user whose change throws gets
                    // no log from this run.
                    changeLog.WriteChangeLog();
                    result.SucceededUserIds.Add(userId);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError(operation, "User {0} failed with {1}", userId, e.Message);
                    // The message is kept per id and the loop goes on with the next user; the
                    // exception is not rethrown.
                    result.FailedUsers[userId] = e.Message;
                }
            }
            return result;
        }

        #endregion

        #region two-factor login of the administrators

        public bool GetTwoFactorAuthenticationRequiredForAllAdminProfiles()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTwoFactorAuthenticationRequiredForAllAdminProfiles");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Read with a default of 0, so an unset flag means false; a non-zero number
                // converts to true.
                object value = new DMGlobalConfig().ReadGlobalConfigItem("CDS", "TwoFactorAuthentication", "RequiredForAllAdminProfiles", 0);
                return value != null && Convert.ToBoolean(value);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTwoFactorAuthenticationRequiredForAllAdminProfiles", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>With true every user with an admin profile logs in with a second factor (TwoFactorAuthenticationProvider).</summary>
        public void SetTwoFactorAuthenticationRequiredForAllAdminProfiles(bool value)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetTwoFactorAuthenticationRequiredForAllAdminProfiles");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var globalConfig = new DMGlobalConfig();
                object oldValue = globalConfig.ReadGlobalConfigItem("CDS", "TwoFactorAuthentication", "RequiredForAllAdminProfiles", 0);
                bool old = oldValue != null && Convert.ToBoolean(oldValue);
                // Setting the value already stored writes nothing and adds no change entry.
                if (old == value)
                {
                    return;
                }
                // Stored as 1 or 0, the form the read above converts back to a bool.
                globalConfig.WriteGlobalConfigItem("CDS", "TwoFactorAuthentication", "RequiredForAllAdminProfiles", value ? 1 : 0);
                var changeLog = new ChangeLog();
                // The old and new values are logged as True or False.
                changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "TwoFactorAuthentication", ItemAttributeName = "RequiredForAllAdminProfiles", ParentName = string.Empty, OldValue = old.ToString(), NewValue = value.ToString() });
                changeLog.WriteChangeLog();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetTwoFactorAuthenticationRequiredForAllAdminProfiles", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
