/*
 * Exposes service operations for user login credentials, password-reset requests, per-user add-on
 * features and service accounts, as part of the IUserEnum implementation. Each public operation
 * logs the call, asserts the caller's role and then delegates to data adapters such as
 * LoginDataAdapter, AddOnFeatureDataAdapter and UserDataAdapter. Any exception is traced and
 * rethrown as a FaultException<TException>. Changes are collected through callbacks into a
 * ChangeLog or UserChangeLog and written once the adapter call finishes. Add-on feature changes
 * are also reported to ChangeManager, and changes to one particular feature queue public-number
 * provisioning tasks. Two internal static helpers do the password-reset and service-user creation
 * work without role checks of their own.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.ServiceModel;
using SWConfigDataSharedLib.Backup;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Security;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Secure;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using SWConfigDataSharedLib.Tracing.TraceFlags;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Logging.AuditTrail;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.Server.ProvisioningTasks.AD;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
public partial class CUserEnumImpl : IUserEnum
{
        /// <summary>
        /// Requires a write role and returns the adapter's result unchanged. Unlike the reset
        /// operations here, it makes no security-level check against the target user.
        /// </summary>
        public bool DeleteUserCredentials(int userId)
        {
            const string fcn = "DeleteUserCredentials";
            SDiagnostics.OnCallReceived(ClassTrace, nameof(DeleteUserCredentials));
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                var da = new LoginDataAdapter();

                return da.DeleteUserCredentials(userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Replaces the password of a user that already has credentials with a new 12-character
        /// random password and returns it in plain text to the caller. The security-level check
        /// against the target user runs before any read. A user without credentials raises
        /// UserDbException instead of getting new credentials.
        /// </summary>
        public string ResetUserCredentials(int userId)
        {
            const string fcn = "SetUserCredentials";
            SDiagnostics.OnCallReceived(ClassTrace, fcn);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                var da = new LoginDataAdapter();
                SWSSecurityManager.CheckForSecurityLevel(da.GetRequiredSecurityLevel(userId));

                UserCredentials cred = da.GetUserCredentials(userId);
                if (cred == null)
                {
                    throw new UserDbException(UserDbException.Err.UserCredentialsNotAvailable,
                        $"User with userId {userId} has no credentials to reset.");
                }

                string pwdNew = SRandomPassword.Generate(12);
                var log = new ChangeLog();
                // Keeps the existing login and passes true and an expiry four days from now along
                // with the new password. Each recorded change goes into the log, which is written
                // only after the SIP cleanup below.
                da.SetUserCredentials(userId, cred.Login, pwdNew, true, info => log.Add(info), DateTimeOffset.Now.AddDays(4));
                var userDa = new UserDataAdapter();
                // Velvodex SIP credentials are removed after the password change. The return value
                // only decides whether a trace line is written.
                if (userDa.DeleteSipCredentials(userId, DeviceConfigType.Velvodex))
                {
                    ClassTrace.Trace(fcn, $"Legacy SipCredentials of user {userId} removed after changing password.");
                }
                log.WriteChangeLog();

                return pwdNew;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Enables IpPbx login for the user first, because the internal helper otherwise returns
        /// TechnicalError for users whose identity has that login disabled. The calling principal's
        /// IpPbx user name becomes the author of the change log.
        /// </summary>
        public UserPasswordResetRequestResult CreateUserPasswordResetRequest(int userId)
        {
            const string fcn = "CreateUserPasswordResetRequest";
            SDiagnostics.OnCallReceived(ClassTrace, nameof(CreateUserPasswordResetRequest));
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                var da = new LoginDataAdapter();
                SWSSecurityManager.CheckForSecurityLevel(da.GetRequiredSecurityLevel(userId));

                da.SetUserIpPbxAllowed(userId, true);
                return CreatePasswordResetRequestInternal(da, SWSSecurityManager.GetCurrentPrincipal().GetIpPbxUserName(), userId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionStackTraceOnVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Runs a fixed sequence of checks and returns a typed result, rather than throwing, for
        /// each expected failure. The checks cover the mail server, the control-center URL parts,
        /// user existence, login allowed, the email address and a two-factor rule for the admin
        /// profile. None of these checks writes anything, so an early result leaves the user
        /// unchanged. Past them, the request is stored, credentials are reset, the change is
        /// logged, legacy SIP credentials and the token reference are deleted, and only then is the
        /// mail sent.
        /// </summary>
        internal static UserPasswordResetRequestResult CreatePasswordResetRequestInternal(LoginDataAdapter da,
            string adminName, int userId)
        {
            ControlCenterConfigurationInfo conf = SLoginManager.GetControlCenterConfiguration();
            if (!conf.MailServerConfigured)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.TechnicalError,
                    Detail = "SMTP Server is not configured."
                };
            }
            if (string.IsNullOrEmpty(conf.BaseUrl) || string.IsNullOrEmpty(conf.PasswordResetPerformRelativePath))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.TechnicalError,
                    Detail = "VelvodexControlCenter Url is not configured."
                };
            }
            UserIdentity user = da.GetUserIdentity(userId);
            if (user == null)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.UserNotFound,
                    Detail = $"No user with userid: {userId}"
                };
            }
            if (!user.IpPbxLoginAllowed)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.TechnicalError,
                    Detail = "User is not allowed to login with credentials"
                };
            }
            if (string.IsNullOrEmpty(user.UserEmailAddress))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.UserNoValidEmailAddress,
                    Detail = "User has no valid email address"
                };
            }
            // Users whose admin profile requires two-factor authentication cannot be reset this
            // way. This is reported as TechnicalError, not as a separate result type.
            if (TwoFactorAuthenticationProvider.IsTwoFactorAuthenticationRequiredForAdminProfile(user.AdminProfileId))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.TechnicalError,
                    Detail = "Password Reset for this user is not allowed."
                };
            }
            // The relative path is resolved against the base URL by Uri rules. Whether the last
            // path segment of the base is kept therefore depends on whether the base ends with a
            // slash.
            Uri verifyUrl = new Uri(new Uri(conf.BaseUrl), conf.PasswordResetPerformRelativePath);
            // The stored request gets the URL without a token, a 30-character alphanumeric random
            // token and a 24-hour lifetime. The returned request supplies the token that goes into
            // the link.
            UserPasswordResetRequest r = da.CreateUserPasswordResetRequest(user, verifyUrl.AbsoluteUri,
                SRandomPassword.RandomAlphaNumericString(30), TimeSpan.FromHours(24));

            // Cloud servers add the tenant domain as a second query parameter, giving
            // ?t=<token>&d=<domain>; a null domain is sent as the literal none. Other server types
            // send only the token.
            verifyUrl = LicenseManager.ServerType == ServerType.Cloud ? new Uri(verifyUrl.AbsoluteUri + "?t=" + r.Token + "&d=" + (da.GetTenantDomainName() ?? "none"))
                        : new Uri(verifyUrl.AbsoluteUri + "?t=" + r.Token);

            ChangeLog log = new ChangeLog(adminName);
            // Credentials are reset before the mail is sent, so the reset stays in place even when
            // sending fails below.
            da.ResetUserCredentials(userId, info => log.Add(info));
            // Adds an explicit PasswordReset entry with a masked value, so the change log records
            // the reset without any secret.
            ChangeInfo ci = new ChangeInfo
            {
                Type = KindOfChange.UpdateUser,
                ParentName = user.Name,
                ItemAttributeName = "PasswordReset",
                ItemName = user.Name,
                NewValue = "*****"
            };
            log.Add(ci);
            log.WriteChangeLog();

            var userDa = new UserDataAdapter();
            if (userDa.DeleteSipCredentials(userId, DeviceConfigType.Velvodex))
            {
                ClassTrace.Trace("CreatePasswordResetRequest", $"Legacy SipCredentials of user {userId} removed after changing password.");
            }

            var securityDa = new SecurityDataAdapter();

            // The user's token reference is removed as part of the reset and is not restored if
            // the mail fails.
            securityDa.DeleteUserTokenReference(userId);

            // A failed send still returns the recovery link, flagged MailSendFailed, because the
            // reset and the stored request are already in effect.
            if (PasswordResetMails.SendMail(user, verifyUrl) == false)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MailSendFailed,
                    Detail = "Password reset initiated but email could not be sent.",
                    PasswordRecoveryLink = verifyUrl.AbsoluteUri
                };
            }
            return new UserPasswordResetRequestResult
            {
                PasswordRecoveryLink = verifyUrl.AbsoluteUri,
                Result = PasswordResetRequestResultType.Success
            };
        }

        /// <summary>
        /// Requires a write role, passes the flag straight to the adapter and returns its result.
        /// No security-level check on the target user is made here.
        /// </summary>
        public bool SetUserCredentialsExpired(int userId, bool value)
        {
            const string fcn = "SetUserCredentialsExpired";
            SDiagnostics.OnCallReceived(ClassTrace, nameof(SetUserCredentialsExpired));
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                var da = new LoginDataAdapter();

                var res = da.SetUserCredentialsExpiration(userId, value);
                return res;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Updates the login in two places in order: the user table first, then the credentials.
        /// The credentials are touched only when the first update returns true. A false from either
        /// step is returned as false.
        /// </summary>
        public bool SetUserCredentialsLogin(int userId, string login)
        {
            const string fcn = "SetUserCredentialsLogin";
            SDiagnostics.OnCallReceived(ClassTrace, nameof(SetUserCredentialsLogin));
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(writeRoles);
                var da = new LoginDataAdapter();

                bool res = da.SetLoginInUserTable(userId, login);
                if (res)
                {
                    res = da.SetUserCredentialsLogin(userId, login);
                }

                return res;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceExceptionVerbose(ex);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Builds every add-on feature the cloud license broker reports as available and removes
        /// those already assigned to the user, matched by feature ID. For example, if A, B and C
        /// are available and B is assigned, the result is A and C.
        /// </summary>
        public List<Feature> GetPossibleAddOnFeaturesForUser(int userId)
        {
            ClassTrace.TraceInfo(nameof(GetPossibleAddOnFeaturesForUser), "()");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var possible = CloudLicenseBroker.Get().GetAvailableUserAddOnFeatures().Select(x => new Feature(x, true, true)).ToList();

                var da = new AddOnFeatureDataAdapter();
                var alreadyAssigned = da.GetAddOnFeatures(userId);

                return possible.Where(x => !alreadyAssigned.Contains(x.FeatureID)).ToList();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(GetPossibleAddOnFeaturesForUser), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public List<Feature> GetCurrentAddOnFeaturesForUser(int userId)
        {
            ClassTrace.TraceInfo(nameof(GetCurrentAddOnFeaturesForUser), $"(UserID: {userId})");
            try
            {
                // A user reading their own features needs only the built-in User role. Reading
                // another user's features needs one of the access roles.
                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                {
                    SWSSecurityManager.AssertCallingPrincipalRole( BuildInRoles.User);
                }
                else
                {
                    SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                }

                var da = new AddOnFeatureDataAdapter();

                // Each stored feature ID is wrapped with the single-argument Feature constructor,
                // unlike the available list above, which passes two true flags.
                var current = da.GetAddOnFeatures(userId).Select(x => new Feature(x)).ToList();

                return current;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(GetCurrentAddOnFeaturesForUser), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// The adapter receives a license check, which asks the cloud license broker whether the
        /// feature can be assigned given its current use, and a callback that collects change
        /// entries.
        /// </summary>
        public bool AssignAddOnFeaturesForUser(int userId, Guid featureId)
        {
            ClassTrace.TraceInfo(nameof(AssignAddOnFeaturesForUser), $"(UserId: {userId}, Feature: {featureId})");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                UserChangeLog changeLog = new UserChangeLog();

                var da = new AddOnFeatureDataAdapter();

                bool result = da.AssignAddOnFeature(userId, featureId,
                    (featureIdCheck, alreadyInUse) => CloudLicenseBroker.Get().CanAssignAddOnFeature(featureIdCheck, alreadyInUse),
                    (info) => changeLog.Add(info)
                    );

                // Notification and provisioning run only when the adapter recorded at least one
                // change. With an empty log, only the change log write happens before the result
                // is returned.
                if (changeLog.Count > 0)
                {
                    // Reports the single user and feature pair as assigned. The second list, which
                    // carries removals in RetainAddOnFeaturesForUser, stays empty here.
                    ChangeManager.NotifyUserAddOnFeatureIds(new List<Tuple<int, Guid>> { new Tuple<int, Guid>(userId, featureId) }, new List<Tuple<int,Guid>>(), false);

                    // A change to this particular feature also queues any missing public-number
                    // provisioning tasks.
                    if (FeatureListBase.SClVelvodexDirect4MSTeams.Equals(featureId))
                    {
                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }
                }

                changeLog.WriteChangeLog();
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(AssignAddOnFeaturesForUser), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Assigns one feature to several users only when enough licenses remain for all of them.
        /// Otherwise nothing is assigned and false is returned.
        /// </summary>
        public bool AssignAddOnFeatureToUsers(Guid featureId, List<int> userIds)
        {
            ClassTrace.TraceInfo(nameof(AssignAddOnFeaturesForUser), $"(Feature: {featureId})");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                UserChangeLog changeLog = new UserChangeLog();

                // Duplicates are removed before counting, so a list of 5, 5 and 7 needs two
                // licenses. With only one license available, the method returns false before the
                // adapter is called.
                userIds = userIds.Distinct().ToList();
                int featureAvailableLicences = CloudLicenseBroker.Get().GetUserAddOnFeatureAvailableLicenses(featureId);
                if (featureAvailableLicences < userIds.Count)
                {
                    ClassTrace.TraceWarning(nameof(AssignAddOnFeatureToUsers), $"Insufficient license available {featureAvailableLicences}/{userIds.Count}");
                    return false;
                }

                var da = new AddOnFeatureDataAdapter();

                bool result = da.AssignFeatureToUsers(featureId, userIds,
                    (info) => changeLog.Add(info)
                    );

                if (changeLog.Count > 0)
                {
                    // The first list takes only users whose change entries record a new assignment,
                    // read from the change log. The second list stays empty.
                    ChangeManager.NotifyUserAddOnFeatureIds(changeLog.GetChanges().Where(x => x.KindOfChange == KindOfChange.AddUserAddonFeature).Select(x => new Tuple<int,Guid>(x.ItemID, featureId)).ToList(),
                        new List<Tuple<int, Guid>>(), false);

                    if (FeatureListBase.SClVelvodexDirect4MSTeams.Equals(featureId))
                    {
                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }
                }

                changeLog.WriteChangeLog();
                return result;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(AssignAddOnFeaturesForUser), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Returns the adapter's list of user IDs holding the feature as is, after an access-role
        /// check.
        /// </summary>
        public List<int> GetUsersWithAddOnFeature(Guid featureId)
        {
            ClassTrace.TraceInfo(nameof(GetUsersWithAddOnFeature), $"(featureId: {featureId})");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var da = new AddOnFeatureDataAdapter();

                var current = da.GetUsersWithAddOnFeature(featureId);

                return current;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(GetUsersWithAddOnFeature), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Deletes the listed features from the user and returns the adapter's count of deleted
        /// assignments. Unlike the assign operations, the change log is written before the
        /// notification step.
        /// </summary>
        public int RetainAddOnFeaturesForUser(int userId, List<Guid> featureIds)
        {
            ClassTrace.TraceInfo(nameof(RetainAddOnFeaturesForUser), $"(UserId: {userId}, Features: {string.Join(",", featureIds)})");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                UserChangeLog changeLog = new UserChangeLog();

                var da = new AddOnFeatureDataAdapter();

                int deleted = da.DeleteAddOnFeatures(userId, featureIds, (info) => changeLog.Add(info));

                changeLog.WriteChangeLog();

                if (changeLog.Count > 0)
                {
                    // Reports each requested feature ID as removed for the user once the log holds
                    // any entry. The IDs are taken from the argument list, not from the log.
                    ChangeManager.NotifyUserAddOnFeatureIds(new List<Tuple<int, Guid>>(), featureIds.Select(x => new Tuple<int, Guid>(userId, x)).ToList(), false);

                    // The provisioning step runs when the requested list contains that feature.
                    if (featureIds.Contains(FeatureListBase.SClVelvodexDirect4MSTeams))
                    {
                        PublicNumberProvisioningTasks.AddMissingPublicNumberProvisioningTasks();
                    }
                }

                return deleted;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(RetainAddOnFeaturesForUser), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Looks up the administrator profile ID for the name none and returns the user info the
        /// adapter reports for users not in that profile.
        /// </summary>
        public ICollection<UserInfo> GetUserInfoFromAdministrators()
        {
            ClassTrace.Function = "GetUserInfoFromAdministrators";
            ClassTrace.TraceInfo("invoked");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var userDa = new UserDataAdapter();

                // fetch profile id
                var ipPbxProfileId = userDa.GetAdministratorProfileId("none");
                return userDa.GetUserInfoOfUsersNotInProfile(ipPbxProfileId);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(GetUserInfoFromAdministrators), "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Only a caller with the IpPbx service-account role may create or update a service user. A
        /// new login gets a user built by CreateServiceUser. An existing login must already belong
        /// to the IpPbxServer admin profile, or the call fails. In both cases the given password is
        /// stored as the credentials, the user's token reference is deleted and the user ID is
        /// returned.
        /// </summary>
        public int CreateOrUpdateServiceUser(string loginName, string password, string serviceName, string host)
        {
            const string fcn = "CreateOrUpdateServiceUser";
            ClassTrace.TraceInfo(fcn, "invoked");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.IpPbxServiceAccount);

                var u = new System.ComponentModel.DataAnnotations.EmailAddressAttribute();
                // The login is validated by appending a fixed domain and checking the result with
                // EmailAddressAttribute, so it must be acceptable as the part before the at sign.
                // Empty or whitespace input fails before that check.
                if (string.IsNullOrWhiteSpace(loginName) || !u.IsValid(loginName + "@domain.com"))
                {
                    throw new SArgumentException("invalid login name");
                }

                var userDa = new UserDataAdapter();
                int userId = userDa.GetUserIdByName(loginName);
                // A zero ID from the name lookup is treated as no such user.
                if (userId == 0)
                {
                    // new user
                    userId = CreateServiceUser(userDa, loginName, serviceName + " on " + host);
                }
                else
                {
                    UserIdentity existing = new LoginDataAdapter().GetUserIdentity(userId);
                    // An existing user outside the IpPbxServer admin profile is refused with the
                    // same message as a malformed login. Accounts with other admin profiles
                    // therefore cannot have their credentials replaced through this call.
                    if (existing == null || existing.AdminProfileId != userDa.GetAdministratorProfileId("IpPbxServer"))
                    {
                        throw new SArgumentException("invalid login name");
                    }
                }

                if (userId != 0)
                {
                    var log = new ChangeLog();
                    var da = new LoginDataAdapter();
                    // Passes false where ResetUserCredentials passes true, and gives no expiry
                    // date.
                    da.SetUserCredentials(userId, loginName, password, false, info => log.Add(info));
                    log.WriteChangeLog();
                    // The token reference is deleted after the password is set, in the same order
                    // as the password-reset path.
                    new SecurityDataAdapter().DeleteUserTokenReference(userId);
                }

                return userId;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(fcn, "Failed with {0}", ex.Message);
                ClassTrace.TraceException(ex, true);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Resolves four required IDs first and throws SSystemException when any is zero. These are
        /// the IpPbxServer admin profile, the call access profile with the localized all-calls
        /// name, and the default empty feature profile and default location from global config.
        /// Only then is a user row built and saved, so a missing ID leaves no partial user.
        /// </summary>
        internal static int CreateServiceUser(UserDataAdapter userDa, string login, string comment)
        {
            var cacheConfig = new DMGlobalConfig();
            var dMUser = new DMUser();
            var dsUser = new DataSetUser();

            // fetch profile ids
            int adminProfileId = userDa.GetAdministratorProfileId("IpPbxServer");
            if (adminProfileId == 0)
            {
                throw new SSystemException("Cannot find IpPbxServer admin profile");
            }

            // The call access profile is looked up by its localized display name rather than by a
            // fixed key.
            int allCallsProfileId = userDa.GetCallAccessProfileId(SResourceManager.Localize(SStringResources.AllCalls));
            if (allCallsProfileId == 0)
            {
                throw new SSystemException("Cannot find call access profile " + SResourceManager.Localize(SStringResources.AllCalls));
            }

            // Both config reads pass 0 as the default, so an absent entry and an entry of 0 are
            // both rejected.
            int featureProfileId = (int) cacheConfig.ReadGlobalConfigItem("CDS", "GlobalConfig",
                "DefaultEmptyFeatureProfile", 0);
            if (featureProfileId == 0)
            {
                throw new SSystemException("Cannot find default empty feature profile");
            }

            int location = (int) cacheConfig.ReadGlobalConfigItem("CDS", "GlobalConfig",
                "DefaultLocation", 0);
            if (location == 0)
            {
                throw new SSystemException("Cannot find default location");
            }

            var ur = dsUser.Users.NewUsersRow();

            // Login and display name are both set to the login. Windows login is off and IpPbx
            // login is on, the flag the reset helper above checks.
            ur.Login = login;
            ur.Name = login;
            ur.WindowsLoginAllowed = false;
            ur.IpPbxLoginAllowed = true;
            ur.AdminProfileID = adminProfileId;
            ur.FeatureProfileID = featureProfileId;
            ur.ProfileID = allCallsProfileId;
            ur.LocationID = location;
            ur.VoiceMessageQuotaHandling = 0;
            ur.ACDEnabled = 0;
            ur.Comment = comment;
            ur.Locked = false;
            ur.SupportsFaxmethod3 = false;
            ur.NewVoicemail = 0;
            ur.MobileExtensionEnabled = false;
            // The password policy follows the global policy, with the enum value stored as a byte.
            ur.PasswordPolicyEnabled = (byte)UserPasswordPolicyMode.AccordingToGlobalPolicy;

            // The row is added to its table before updateDataSet saves the data set, and the
            // returned UserID is read from the row afterwards.
            dsUser.Users.AddUsersRow(ur);
            dMUser.updateDataSet(dsUser);

            return ur.UserID;
        }
    }
}
