/*
 * Handles the phone client's account operations: user id lookups, setting and changing passwords,
 * counting failed logins, and handing out tokens, login ids, pre-shared keys, certificates, PINs
 * and SIP credentials. Each public method records the call and runs its work inside a try, and any
 * exception is passed to Fault, whose result is thrown. Plain and SCrypt-encrypted password
 * variants decrypt first and then share ChangeOwnPassword or SetPasswordByAdmin. User-specific
 * getters pass the requested id through CheckUserAccess and use the id it returns; the
 * parameterless variants pass 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.PhoneClient;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Transport;
using RenviLix.WebServices.Extensions;
using RenviLix.WebServices.WCFUtils;

namespace RenviLix.WebServices
{
    /// <summary>
    /// Identity, password and credentials of the phone client's user: user lookups, passwords, tokens,
    /// login ids, pre-shared keys and certificates.
    /// </summary>
    public partial class CPhoneClientFacadeImpl
    {
        public int GetUserIdByUserName(string userName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserIdByUserName");
            try
            {
                // An empty or null name is rejected before the role check and reaches the client
                // as a fault.
                if (string.IsNullOrEmpty(userName)) throw new SArgumentException("Empty username");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().GetUserIdByName(userName);
            }
            catch (Exception e)
            {
                throw Fault("GetUserIdByUserName", e);
            }
        }

        /// <summary>The internal name of a user is its short name.</summary>
        public int GetUserIDByInternalName(string internalName)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserIDByInternalName");
            try
            {
                if (string.IsNullOrEmpty(internalName)) throw new SArgumentException("Empty internal name");
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().GetUserIdByShortname(internalName);
            }
            catch (Exception e)
            {
                throw Fault("GetUserIDByInternalName", e);
            }
        }

        #region Passwords

        public void SetIpPbxPasswordByAdminPlain(int userId, string password, bool expired)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetIpPbxPasswordByAdminPlain");
            try
            {
                // The plain-text variant goes straight to the shared admin path, with no
                // decryption step.
                SetPasswordByAdmin(userId, password, expired);
            }
            catch (Exception e)
            {
                throw Fault("SetIpPbxPasswordByAdminPlain", e);
            }
        }

        /// <summary>The new password comes encrypted with the configuration data key (SCrypt).</summary>
        public void SetIpPbxPasswordByAdmin(int userID, byte[] newPassword, bool expired)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetIpPbxPasswordByAdmin");
            try
            {
                // Any exception from decrypting the password is turned into a fault like any other
                // failure.
                SetPasswordByAdmin(userID, new SCrypt().DecryptDES(newPassword), expired);
            }
            catch (Exception e)
            {
                throw Fault("SetIpPbxPasswordByAdmin", e);
            }
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "ChangePassword");
            try
            {
                ChangeOwnPassword(oldPassword, newPassword);
            }
            catch (Exception e)
            {
                throw Fault("ChangePassword", e);
            }
        }

        /// <summary>Both passwords come encrypted with the configuration data key (SCrypt).</summary>
        public void SetCryptedPassword(byte[] OldPassword, byte[] NewPassword)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetCryptedPassword");
            try
            {
                var crypt = new SCrypt();
                // Both passwords are decrypted before any check, so all validation in
                // ChangeOwnPassword works on plain text.
                ChangeOwnPassword(crypt.DecryptDES(OldPassword), crypt.DecryptDES(NewPassword));
            }
            catch (Exception e)
            {
                throw Fault("SetCryptedPassword", e);
            }
        }

        /// <summary>
        /// The caller changes its own password: the old one must be right and differ from the new one,
        /// which must meet the password policy where it applies. Tokens and the legacy SIP credentials of
        /// the old password are dropped.
        /// </summary>
        private static void ChangeOwnPassword(string oldPassword, string newPassword)
        {
            SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
            // A caller without a bound PBX user gets id 0, which is refused as an unknown user.
            int userId = SWSSecurityManager.GetCurrentIpPbxUserID();
            if (userId == 0) throw new SSecurityException(SMessageResources.UnknownIPPBXUserName);
            ClassTrace.TraceInfo("ChangePassword", "(UserID: {0})", userId);

            var adapter = new LoginDataAdapter();
            UserCredentials credentials = adapter.GetUserCredentials(userId);
            if (credentials == null)
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NO_LOGIN_ACCESS, SMessageResources.AccessDeniedChangePassword, SWSSecurityManager.GetCurrentIpPbxUserName());

            // The old password is verified against the login before the new one is examined. The
            // comparison that follows is ordinal and case-sensitive, so "Secret1" to "secret1"
            // counts as a change.
            SLoginManager.VerifyPassword(credentials.Login, oldPassword);
            if (string.Equals(oldPassword, newPassword)) throw new SArgumentException(SMessageResources.PasswordOldEqualsNew);
            // The policy rules run first, then the adapter's check that the password has not been
            // used before; both apply only when the policy is enabled for the user.
            if (adapter.IsPasswordPolicyEnabled(userId))
            {
                RenviLix.Security.PasswordPolicy.CheckPasswordPolicy(credentials.Login, newPassword);
                if (!adapter.IsPasswordNew(userId, newPassword)) throw new SSecurityException(SMessageResources.PasswordDoesNotMatchPolicy_NotNew);
            }

            var changeLog = new ChangeLog(credentials.Login);
            // The new password is stored as not expired. The change log, named after the login, is
            // written last, after the token reference and legacy desktop SIP credentials are
            // removed.
            adapter.SetUserCredentials(userId, credentials.Login, newPassword, false, info => changeLog.Add(info));
            new SecurityDataAdapter().DeleteUserTokenReference(userId);
            // DeleteSipCredentials returns true only when something was removed, and only then is
            // the removal traced.
            if (new UserDataAdapter().DeleteSipCredentials(userId, DeviceConfigType.Desktop))
                ClassTrace.Trace("ChangePassword", "Legacy SipCredentials of user {0} removed after changing password.", userId);
            changeLog.WriteChangeLog();
        }

        /// <summary>
        /// An administrator (or the server) sets the password of a user whose security level it reaches;
        /// expired makes the user change it at the next login. All tokens of the user are revoked.
        /// </summary>
        private static void SetPasswordByAdmin(int userId, string password, bool expired)
        {
            // Needs a write role that includes the server, and the caller must also reach the
            // security level required for this user before anything is read.
            SWSSecurityManager.AssertCallingPrincipalRole(writeAccessRolesServer);
            ClassTrace.TraceInfo("SetPasswordByAdmin", "(UserID: {0}, Expired: {1})", userId, expired);

            var adapter = new LoginDataAdapter();
            SWSSecurityManager.CheckForSecurityLevel(adapter.GetRequiredSecurityLevel(userId));
            UserCredentials credentials = adapter.GetUserCredentials(userId);
            // A user without stored credentials falls back to its user name as login. If both are
            // missing or empty, the call fails with UserNotFound.
            string login = credentials?.Login ?? new UserDataAdapter().GetUserName(userId);
            if (string.IsNullOrEmpty(login)) throw new UserDbException(UserDbException.Err.UserNotFound, "User not found");
            // Only the policy rules are checked here. Unlike ChangeOwnPassword, there is no check
            // against earlier passwords and no old password.
            if (adapter.IsPasswordPolicyEnabled(userId)) RenviLix.Security.PasswordPolicy.CheckPasswordPolicy(login, password);

            var changeLog = new ChangeLog();
            adapter.SetUserCredentials(userId, login, password, expired, info => changeLog.Add(info));
            changeLog.WriteChangeLog();

            // After the change log is written, the stored token reference is deleted and every
            // cached principal of the user revokes all its tokens.
            new SecurityDataAdapter().DeleteUserTokenReference(userId);
            SLoginManager.GetCachedPrincipals(userId).ForEach(x => x.RevokeAllTokens());
        }

        /// <summary>
        /// Counts a failed login of the user (the client checked the password itself); at the configured
        /// maximum of failed attempts the user is locked. False when no user has this name.
        /// </summary>
        public bool IncreaseFailedLoginAttempts(string ipPbxUserName, out bool locked)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IncreaseFailedLoginAttempts", noIdentity: true);
            // locked is set before the try so it has a value on every return path.
            locked = false;
            try
            {
                // An empty name or an unknown user yields id 0, which returns false without
                // counting anything.
                int userId = string.IsNullOrEmpty(ipPbxUserName) ? 0 : new UserDataAdapter().GetUserIdByName(ipPbxUserName);
                if (userId == 0) return false;

                // A negative maximum makes Init run before the limit is used.
                if (FailedAttempts.MaxAttempts < 0) FailedAttempts.Init();
                int attempts = SLoginManager.IncreaseFailedLoginAttempts(userId);
                ClassTrace.TraceWarning("IncreaseFailedLoginAttempts", "{0}: {1} failed attempts", ipPbxUserName, attempts);
                // A maximum of 0 disables locking. With a maximum of 5, attempts 1 to 4 are only
                // traced; the fifth locks the user, resets the counter to start over and sets
                // locked to true.
                if (FailedAttempts.MaxAttempts > 0 && attempts >= FailedAttempts.MaxAttempts)
                {
                    SIpPbxPrincipal.LockUser(userId);
                    SLoginManager.ResetFailedLoginAttempts(userId);
                    locked = true;
                }
                return true;
            }
            catch (Exception e)
            {
                throw Fault("IncreaseFailedLoginAttempts", e);
            }
        }

        #endregion

        #region Tokens, login ids, keys, certificates

        /// <summary>
        /// The refresh token of the user: the caller's own one, or (for the server and administrators)
        /// one bound to the user's token reference.
        /// </summary>
        public string GetUserRefreshToken(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserRefreshToken");
            try
            {
                // The id returned by CheckUserAccess replaces the argument. When it is the
                // caller's own id, the token comes from the current principal; otherwise it comes
                // from the user's stored token reference.
                userId = CheckUserAccess(userId, true);
                if (userId == SWSSecurityManager.GetCurrentIpPbxUserID())
                    return SWSSecurityManager.GetSecurityRefreshToken(SWSSecurityManager.GetCurrentPrincipal());
                return SWSSecurityManager.GetSecurityRefreshToken(new SecurityDataAdapter().GetUserTokenReference(userId), false);
            }
            catch (Exception e)
            {
                throw Fault("GetUserRefreshToken", e);
            }
        }

        public string GetVelvodexAccessToken()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetVelvodexAccessToken");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // Issues a token of the default access type for the calling principal itself; no
                // other user can be named.
                return SWSSecurityManager.GetSecurityToken(SWSSecurityManager.GetCurrentPrincipal(), AccessTokenType.Default);
            }
            catch (Exception e)
            {
                throw Fault("GetVelvodexAccessToken", e);
            }
        }

        public Guid GetUserLoginID()
        {
            // Both shortcut variants request a SIP login id; this one passes 0 as the user id.
            return GetUserLoginIDEx2(0, LoginIdType.Sip);
        }

        public Guid GetUserLoginIDEx(int UserID)
        {
            return GetUserLoginIDEx2(UserID, LoginIdType.Sip);
        }

        /// <summary>A one-time id with which the user's client logs in at the PBX.</summary>
        public Guid GetUserLoginIDEx2(int UserID, LoginIdType type)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserLoginIDEx2");
            try
            {
                // The id used is the one CheckUserAccess returns, not necessarily the one passed
                // in.
                UserID = CheckUserAccess(UserID, false);
                return LoginIDManager.GetUserLoginID(UserID, type);
            }
            catch (Exception e)
            {
                throw Fault("GetUserLoginIDEx2", e);
            }
        }

        public byte[] GetCurrentPSK()
        {
            // Passes 0 as the user id, like the other parameterless variants.
            return GetCurrentPSKEx(0);
        }

        public byte[] GetCurrentPSKEx(int UserID)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentPSKEx");
            try
            {
                UserID = CheckUserAccess(UserID, false);
                return LoginIDManager.GetUserPSK(UserID);
            }
            catch (Exception e)
            {
                throw Fault("GetCurrentPSKEx", e);
            }
        }

        /// <summary>
        /// The caller's remote connector client certificate with its private key (PFX, Base64); false
        /// when the user has none.
        /// </summary>
        public bool GetClientCertificate(out string Certificate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetClientCertificate");
            // Certificate stays null whenever the method returns false.
            Certificate = null;
            try
            {
                int userId = CheckUserAccess(0, false);
                X509Certificate2 certificate = new RemoteConnectorDataAdapter().GetClientCertificate(userId);
                if (certificate == null) return false;
                // The PFX export is Base64-encoded so the bytes can travel as a string.
                Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx));
                return true;
            }
            catch (Exception e)
            {
                throw Fault("GetClientCertificate", e);
            }
        }

        /// <summary>The LAN phone PINs of all users, for the PIN login of desk phones.</summary>
        public List<UserPinAuthEntry> GetAllUserPinAuthEntries()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetAllUserPinAuthEntries");
            try
            {
                // Restricted to the server access roles. Each entry is converted to the older
                // UserPinAuthEntry model before it is returned.
                SWSSecurityManager.AssertCallingPrincipalRole(accessRolesServer);
                return new UserDataAdapter().GetAllUserPhoneConfigEntries().Select(x => x.ToOldModel()).ToList();
            }
            catch (Exception e)
            {
                throw Fault("GetAllUserPinAuthEntries", e);
            }
        }

        /// <summary>The user's SIP credentials of the PBX without the password; empty fields when it has none.</summary>
        public TUserSipCredentialsShort GetSipCredentials(int userId)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetSipCredentials");
            try
            {
                userId = CheckUserAccess(userId, false);
                SipCredentials credentials = new UserDataAdapter().GetSipCredentials(userId, DeviceConfigType.PBX, string.Empty);
                // With no credentials the result carries empty strings rather than nulls, so
                // clients need no null checks.
                if (credentials == null)
                    return new TUserSipCredentialsShort { UserID = userId, SipRealm = string.Empty, SipUserID = string.Empty, SipUserName = string.Empty };

                var globalConfig = new DataSetGlobalConfig();
                // The realm is read from the first global configuration row, so that table must
                // hold a row; otherwise the indexing fails and becomes a fault.
                new DMGlobalConfig().fillDataSet(ref globalConfig);
                return new TUserSipCredentialsShort
                {
                    UserID = userId,
                    SipRealm = globalConfig.GlobalConfig[0].DefaultSIPRealm,
                    SipUserID = credentials.SIPUserID,
                    SipUserName = credentials.SIPUserName
                };
            }
            catch (Exception e)
            {
                throw Fault("GetSipCredentials", e);
            }
        }

        public UserInfo GetUserInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetUserInfo");
            try
            {
                // Resolves the user through CheckUserAccess with 0, the same call
                // GetClientCertificate makes, before loading the user info.
                return new UserDataAdapter().GetUserInfoByUserId(CheckUserAccess(0, false));
            }
            catch (Exception e)
            {
                throw Fault("GetUserInfo", e);
            }
        }

        #endregion
    }
}
