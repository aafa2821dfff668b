/*
 * Builds a principal for a user id, an administrator id or both, loading the user's roles from the
 * security data set and the administrator's roles from SecurityDataAdapter, and caches it under
 * one lower-cased key. The base gets an identity made from the admin id when that is non-zero,
 * else from the user id. The constructor then calls Refresh, which takes that identity as qs cast
 * to SIpPbxIndentity and reloads roles under lockThis. The name getters fall back to the user name
 * passed in when there is no identity, and Reset only expires the principal.
 */
namespace RenviLix.Security
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.Model;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;

    /// <summary>
    /// Principal rebuilt from a validated refresh token (or for a service user): the phone-system user
    /// and/or the administrator the token stands for, with their roles from the database. It is cached
    /// under the given key.
    /// </summary>
    public class SRefreshTokenPrincipal : SPrincipal
    {
        /// <summary>
        /// Lower-cased when handed out as the only cache key; a null key gives a list holding one
        /// null.
        /// </summary>
        private readonly string m_CacheKey;
        private readonly string m_UserName;
        private SIpPbxIndentity m_IpPbxIdentity;

        /// <summary>
        /// Refresh runs at the end, so an unknown or locked user makes the constructor throw
        /// SSecurityAccessException.
        /// </summary>
        public SRefreshTokenPrincipal(string cacheKey, string userName, int adminUserId, int userId)
            : base(adminUserId != 0 ? SIpPbxIndentity.FromAdminUserId(adminUserId, userId, true) : SIpPbxIndentity.FromUserId(userId, true))
        {
            ClassTrace.TraceInfo($"SRefreshTokenPrincipal({userName}, {adminUserId}, {userId})");
            m_CacheKey = cacheKey;
            m_UserName = userName;
            AdminUserId = adminUserId;
            UserId = userId;
            Refresh();
        }

        public int AdminUserId { get; }

        public int UserId { get; }

        internal override List<string> CacheKeys => new List<string> { m_CacheKey?.ToLower() };

        public override void Refresh()
        {
            lock (lockThis)
            {
                var roles = new List<string>();
                // The cast gives null when qs is not an SIpPbxIndentity; the lookups below then
                // use m_UserName instead.
                m_IpPbxIdentity = qs as SIpPbxIndentity;
                // User roles are read only for a non-zero UserId, so an admin-only principal gets
                // just the admin roles below.
                if (UserId != 0)
                {
                    var ds = new DataSetSecurity();
                    new DMSecurity().fillDataSetWithUserAndRoles(ref ds, m_IpPbxIdentity?.IpPbxUserName ?? m_UserName, false, false);
                    // No row means the name is unknown, and the principal is rejected rather than
                    // left with no roles.
                    if (ds.IppbxUserWithRoles.Rows.Count == 0)
                    {
                        throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityUserNotFound, m_UserName);
                    }
                    foreach (DataSetSecurity.IppbxUserWithRolesRow row in ds.IppbxUserWithRoles.Rows)
                    {
                        roles.Add(row.RoleName);
                    }
                    // The locked flag is read from the first row only.
                    m_bLocked = ((DataSetSecurity.IppbxUserWithRolesRow)ds.IppbxUserWithRoles.Rows[0]).Locked;
                    if (m_bLocked)
                    {
                        throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityNoAccess, SMessageResources.SecurityAccountIsLocked, m_UserName);
                    }
                }
                if (AdminUserId != 0)
                {
                    // Admin roles are appended after the user roles, and Distinct below drops
                    // repeats; for example, {A,B} plus {B,C} gives A, B, C.
                    roles.AddRange(new SecurityDataAdapter().GetRolesOfWindowsAdmin(AdminUserId));
                }

                var roleNames = new StringCollection();
                roleNames.AddRange(roles.Distinct().ToArray());
                m_RoleNames = roleNames;
                m_InitTime = DateTime.Now;
            }
        }

        public override int GetIpPbxUserID() => m_IpPbxIdentity?.IpPbxUserID ?? 0;

        public override string GetIpPbxUserName() => m_IpPbxIdentity?.IpPbxUserName ?? m_UserName;

        public override string GetUniquePrincipalName() => m_IpPbxIdentity?.UniquePrincipalName;

        public override string GetTenantDomain() => m_IpPbxIdentity?.TenantDomain;

        public override string GetAdminProfileName() => m_IpPbxIdentity?.AdminProfile;

        public override string GetUserEmailAddress() => m_IpPbxIdentity?.UserEmailAddress;

        /// <summary>
        /// Only one user name is possible, so SelectedPrincipal returns this principal whatever
        /// name is chosen.
        /// </summary>
        public override string[] GetPossibleIpPbxUserNames() => new[] { GetIpPbxUserName() };

        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName) => this;

        public override void Reset()
        {
            Expire();
        }

        protected override ITokenReference GetUserTokenReference()
        {
            // Without an administrator the base reference is used. With one, the stored reference
            // for the admin and user pair is used, else a new one with a fresh Guid that this
            // method does not save.
            if (AdminUserId == 0)
            {
                return base.GetUserTokenReference();
            }
            var adapter = new SecurityDataAdapter();
            return adapter.GetAdminUserTokenReference(AdminUserId, UserId)
                ?? new AdminUserTokenReference { Reference = Guid.NewGuid(), AdminUserId = AdminUserId, UserId = UserId, Key = new byte[0] };
        }
    }
}
