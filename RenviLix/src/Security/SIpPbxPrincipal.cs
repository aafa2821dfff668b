/*
 * Authenticates a phone-system user by name and password and keeps the resulting roles, lock state
 * and expiry state for later checks. Every authentication path runs under lockThis. Load fetches
 * the stored credentials and roles, and IsMatching compares the password against the stored hash
 * and salt. A wrong password goes through OnFailedAttempt, which always throws and locks the user
 * through LockUser once the configured maximum is reached. The parameterless Refresh rechecks the
 * stored state later and ends the principal when the hash or salt has changed since the login.
 */
namespace RenviLix.Security
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Security.Principal;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Controller.Model;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataLib.Factories;
    using SWConfigDataSharedLib.Exceptions;
    using RenviLix.ChangeManagement.Detection;

    /// <summary>
    /// Principal of a phone-system user who logged in with login (or, where allowed, display name) and
    /// password. The roles are the user's roles. A wrong password counts as a failed attempt of the user;
    /// reaching the configured maximum locks the user. A locked user is refused.
    /// </summary>
    public class SIpPbxPrincipal : SPrincipal
    {
        private readonly bool m_AllowDisplayName;
        private SIpPbxIndentity m_IpPbxIdentity;
        private FullUserCredentials m_Credentials;

        public SIpPbxPrincipal(string userName, string plainPassword)
            : this(userName, plainPassword, false)
        {
        }

        /// <param name="allowDisplayName">Whether the user may also log in with his display name instead of the login.</param>
        public SIpPbxPrincipal(string userName, string plainPassword, bool allowDisplayName)
            : base(new GenericIdentity(userName ?? string.Empty, "IpPbx"))
        {
            ClassTrace.TraceInfo($"SIpPbxPrincipal({userName})");
            m_AllowDisplayName = allowDisplayName;
            CanSetOwnPassword = true;
            // Authentication happens in the constructor: any failure in Refresh throws, so no
            // principal is created for a wrong, unknown or locked login.
            Refresh(userName, plainPassword);
        }

        /// <summary>Authenticates again with the given credentials and reloads roles and state.</summary>
        public void Refresh(string userName, string plainPassword)
        {
            lock (lockThis)
            {
                FullUserCredentials credentials = Load(userName);
                if (credentials == null)
                {
                    ClassTrace.TraceInfo("Refresh", "Unknown login {0}", userName);
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.InvalidCredentials, SMessageResources.LoginNotValid, userName);
                }

                // The lock is checked before the password, so attempts against a locked user are
                // refused without raising the failed-attempt counter.
                if (credentials.Locked)
                {
                    m_bLocked = true;
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.ErrNotAuthorized, SMessageResources.SecurityAccountIsLocked, userName);
                }

                // OnFailedAttempt always throws, so the steps below run only after a matching
                // password.
                if (!IsMatching(credentials, plainPassword))
                {
                    OnFailedAttempt(credentials.UserId, userName);
                }

                // A successful login clears the counter, so only consecutive failures count toward
                // the lock.
                SLoginManager.ResetFailedLoginAttempts(credentials.UserId);
                m_Credentials = credentials;
                m_InitTime = DateTime.Now;
            }
        }

        /// <summary>Reloads roles and state; a password changed since the login ends the principal.</summary>
        public override void Refresh()
        {
            lock (lockThis)
            {
                FullUserCredentials credentials = Load(qs.Name);
                // Comparing hash and salt with the values stored at login detects a password
                // change made by any means; a principal without stored credentials fails the same
                // way.
                if (credentials == null || m_Credentials == null
                    || credentials.IpPbxPasswordHash != m_Credentials.IpPbxPasswordHash || credentials.Salt != m_Credentials.Salt)
                {
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.LoginNotValid, qs.Name);
                }
                if (credentials.Locked)
                {
                    m_bLocked = true;
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.ErrNotAuthorized, SMessageResources.SecurityAccountIsLocked, qs.Name);
                }
                m_Credentials = credentials;
                m_InitTime = DateTime.Now;
            }
        }

        /// <summary>Whether the password is the one this principal was authenticated with.</summary>
        public bool CheckPassword(string plainPassword)
        {
            lock (lockThis)
            {
                // Without stored credentials every password is rejected.
                return m_Credentials != null && IsMatching(m_Credentials, plainPassword);
            }
        }

        public bool IsPasswordPolicyEnabled()
        {
            return new LoginDataAdapter().IsPasswordPolicyEnabled(GetIpPbxUserID());
        }

        public string GetSecurityToken()
        {
            return SWSSecurityManager.GetSecurityToken(this, AccessTokenType.Default);
        }

        public string GetSecurityToken(AccessTokenType tokenType)
        {
            return SWSSecurityManager.GetSecurityToken(this, tokenType);
        }

        private FullUserCredentials Load(string userName)
        {
            var adapter = new LoginDataAdapter();
            FullUserCredentials credentials = adapter.GetUserFullCredentials(userName, out List<UserRole> roles, out bool displayNameMatch);
            // A match found by display name is handled like an unknown user unless the principal
            // was created with allowDisplayName.
            if (credentials == null || (displayNameMatch && !m_AllowDisplayName))
            {
                return null;
            }

            var roleNames = new StringCollection();
            // Distinct collapses duplicate role names coming from several roles into one entry.
            foreach (string role in roles.Select(r => r.RoleName).Distinct())
            {
                roleNames.Add(role);
            }
            m_RoleNames = roleNames;
            m_bLocked = credentials.Locked;
            // The password counts as expired when the stored flag is set or NotValidAfter lies in
            // the past. For example, a NotValidAfter one minute ago marks it expired even while
            // Expired is false.
            m_bPasswordExpired = credentials.Expired || (credentials.NotValidAfter.HasValue && credentials.NotValidAfter.Value < DateTimeOffset.Now);
            // The identity is rebuilt only when none exists yet or the user id has changed, so
            // repeated refreshes of the same user keep the loaded identity.
            if (m_IpPbxIdentity == null || m_IpPbxIdentity.IpPbxUserID != credentials.UserId)
            {
                m_IpPbxIdentity = SIpPbxIndentity.FromUserId(credentials.UserId, true);
            }
            return credentials;
        }

        private static bool IsMatching(FullUserCredentials credentials, string plainPassword)
        {
            // A null password never matches, whatever is stored.
            return plainPassword != null && UserCredentials.IsPasswordMatching(
                new UserCredentialHistoryEntry { UserId = credentials.UserId, Login = credentials.Login, IpPbxPasswordHash = credentials.IpPbxPasswordHash, Salt = credentials.Salt },
                plainPassword);
        }

        /// <summary>
        /// Counts the failed attempt; at the configured maximum the user is locked. Always throws.
        /// </summary>
        private void OnFailedAttempt(int userId, string userName)
        {
            // A negative maximum makes the code call Init before the maximum is compared.
            if (FailedAttempts.MaxAttempts < 0)
            {
                FailedAttempts.Init();
            }
            int attempts = SLoginManager.IncreaseFailedLoginAttempts(userId);
            // A maximum of zero never locks. With a maximum of 3, the first two failures return
            // counts 1 and 2 and throw InvalidCredentials. The third returns 3, which reaches the
            // limit, so the user is locked, the counter is reset and ErrNotAuthorized is thrown.
            if (FailedAttempts.MaxAttempts > 0 && attempts >= FailedAttempts.MaxAttempts)
            {
                ClassTrace.TraceWarning("Refresh", "{0} failed attempts of {1}: locking the user", attempts, userName);
                LockUser(userId);
                m_bLocked = true;
                SLoginManager.ResetFailedLoginAttempts(userId);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.ErrNotAuthorized, SMessageResources.SecurityAccountIsLocked, userName);
            }
            throw new SSecurityAccessException(SSecurityAccessException.AccessErr.InvalidCredentials, SMessageResources.LoginNotValid, userName);
        }

        internal static void LockUser(int userId)
        {
            var datamanager = new DMUser();
            var dataset = new DataSetUser();
            datamanager.fillDataSet(ref dataset, new OrderBy[0], true, false, DMUser.SubtableNames.None, userId);
            // An unknown user id leaves nothing to lock, so the method returns without error.
            if (dataset.Users.Count == 0)
            {
                return;
            }
            DataSetUser.UsersRow row = dataset.Users[0];
            // The detector is built from the row before Locked is set and is asked for changes
            // after the update is written, so these steps must keep this order.
            var detector = new UserEnumChangeDetector(row);
            row.Locked = true;
            datamanager.updateDataSet(dataset);
            detector.detectChanges(row);
        }

        /// <summary>
        /// Before an identity is loaded, the id is 0 and the name getters below return null.
        /// </summary>
        public override int GetIpPbxUserID() => m_IpPbxIdentity?.IpPbxUserID ?? 0;

        public override string GetIpPbxUserName() => m_IpPbxIdentity?.IpPbxUserName;

        public override string GetUniquePrincipalName() => m_IpPbxIdentity?.UniquePrincipalName;

        public override string GetTenantDomain() => m_IpPbxIdentity?.TenantDomain;

        public override string GetAdminProfileName() => m_IpPbxIdentity?.AdminProfile;

        public override string GetUserEmailAddress() => m_IpPbxIdentity?.UserEmailAddress;

        public override string[] GetPossibleIpPbxUserNames() => new[] { GetIpPbxUserName() };

        /// <summary>
        /// The argument is ignored: this principal has only its own user name, so it returns
        /// itself.
        /// </summary>
        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName) => this;

        public override void Reset()
        {
            Expire();
        }
    }
}
