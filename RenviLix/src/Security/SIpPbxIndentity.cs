/*
 * Wraps a user record from the configuration data adapters as an IIdentity. The two internal
 * factories look a user up by user id, or by admin id plus user id, and build an anonymous
 * identity when no record comes back, so callers always receive an object. Property getters read
 * straight through to the wrapped record. Only the admin user id can be written back.
 */
namespace RenviLix.Security
{
    using System;
    using System.Security.Principal;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.Model;

    public class SIpPbxIndentity : IIdentity  //  meaningful information regarding a PBX user
    {
        /// <summary>
        /// The wrapped record. The anonymous constructor fills it with placeholder values, and the
        /// factories pass only non-null records, so neither construction path leaves it null.
        /// </summary>
        private readonly UserIdentity _identity;
        /// <summary>
        /// Fixed at construction and exposed through IsAuthenticated; nothing in this class changes
        /// it afterwards.
        /// </summary>
        protected bool m_IsAuthenticated;
        protected string m_AuthenticationType;

        #region Constructors
        /// <summary>
        /// Anonymous fallback: not authenticated, user and admin ids 0, no security level
        /// requirement, empty admin profile and email, and no feature profile.
        /// </summary>
        private SIpPbxIndentity()  // anonymous
        {
            m_AuthenticationType = "IpPbx";
            m_IsAuthenticated = false;

            _identity = new UserIdentity
            {
                Login = "Anonymous",
                Name = "Anonymous",
                TenantDomain = "velvodex.com",
                RequiredSecurityLevel = 0,
                UserId = 0,
                AdminUserId = 0,
                AdminProfileName = "",
                UserEmailAddress = "",
                FeatureProfileGlobalId = null
            };
        }

        private SIpPbxIndentity(UserIdentity identity, bool isAuthenticated, string authenticationType)
        {
            _identity = identity;
            m_AuthenticationType = authenticationType;
            m_IsAuthenticated = isAuthenticated;
        }

        #endregion

        #region Static Constructors
        /// <summary>
        /// A user id of 0 skips the lookup and yields the anonymous identity, and so does a lookup
        /// that returns no record. The authenticated flag is passed through unchanged, so a caller
        /// can build a found but unauthenticated identity.
        /// </summary>
        internal static SIpPbxIndentity FromUserId(int userId, bool authenticated = true)
        {
            UserDataAdapter uda = new UserDataAdapter();
            var identity = userId != 0 ? uda.GetUserIdentity(userId) : null;
            return identity != null ? new SIpPbxIndentity(identity, authenticated, "IpPbx") : new SIpPbxIndentity();
        }

        /// <summary>
        /// Unlike FromUserId there is no shortcut for id 0. The pair is always sent to the security
        /// adapter, and a null result gives the anonymous identity.
        /// </summary>
        internal static SIpPbxIndentity FromAdminUserId(int adminUserId, int userId, bool authenticated = true)
        {
            var identity = new SecurityDataAdapter().GetUserIdentityForWindowsAdmin(adminUserId, userId);
            return identity != null ? new SIpPbxIndentity(identity, authenticated, "IpPbx") : new SIpPbxIndentity();
        }
        #endregion

        #region Properties
        public int IpPbxUserID
        {
            get => _identity.UserId;
        }

        /// <summary>
        /// This is the only writable property. The value goes into the wrapped record, so later
        /// reads of IpPbxAdminUserID return it.
        /// </summary>
        public int IpPbxAdminUserID
        {
            get => _identity.AdminUserId;
            set => _identity.AdminUserId = value;
        }

        public string IpPbxUserName
        {
            get => _identity?.Name;
        }

        public string UniquePrincipalName
        {
            get => _identity?.UniquePrincipalName;
        }

        public bool IsFederatedLoginAllowed
        {
            // Reports false when there is no record.
            get => _identity?.FederatedLoginAllowed ?? false;
        }

        public Guid? FeatureProfileGlobalId => _identity?.FeatureProfileGlobalId;

        #endregion
        #region IIdentity Members

        public string AuthenticationType
        {
            get => m_AuthenticationType;
        }

        public bool IsAuthenticated
        {
            get
            {
                return m_IsAuthenticated;
            }
        }

        /// <summary>
        /// Get Name, which will be displayed in client.
        /// This is the ippbx user name.
        /// </summary>
        public string Name
        {
            // Returns the same value as IpPbxUserName.
            get => _identity?.Name;
        }

        public string AdminProfile
        {
            get => _identity?.AdminProfileName;
        }

        public string UserEmailAddress
        {
            get => _identity?.UserEmailAddress;
        }

        #endregion

        public string TenantDomain
        {
            get => _identity?.TenantDomain;
        }
    }
}
