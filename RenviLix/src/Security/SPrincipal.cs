/*
 * Base principal for the web service. It holds the identity, role names, password and lock flags,
 * and a creation time that drives expiry, and it offers static factories for each login route.
 * Most factories look in the SLoginManager cache first. On a miss they take StaticLock and look
 * again before building and caching a new principal, so a thread that waited on the lock can pick
 * up what another thread just cached. The principal a factory returns is refreshed when it has
 * expired, or when the supplied credential no longer matches. Subclasses supply the user lookups
 * and Refresh behaviour.
 */
namespace RenviLix.Security
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Security.Principal;
    using System.Text;
    using SWConfigDataSharedLib.Security;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Tracing;
    using SWConfigDataSharedLib.Security.HTTPDigest;
    using RenviLix.Security.OpenIdConnect;
    using IpPbx.Configuration.Controller;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.Model;

    /// <summary>
    /// Custom IPrincipal.
    /// </summary>
    public abstract class SPrincipal : IPrincipal
    {
        /// <summary>
        /// Shared trace source, also used by subclasses such as STrustedPrincipal.
        /// </summary>
        internal static STraceInfo ClassTrace = new STraceInfo(TraceModules.TRC_WEBSERVICE, typeof(SPrincipal));
        /// <summary>
        /// Serializes cache-miss creation across all factories and all principal types.
        /// </summary>
        private        static object StaticLock = new object();
        /// <summary>
        /// Per-instance lock, used only around refresh-token reads.
        /// </summary>
        protected             object lockThis = new object();

        /// <summary>
        /// Checked by IsInRole, SecurityLevel and Roles. It starts empty, and nothing in this class
        /// adds to it.
        /// </summary>
        protected StringCollection m_RoleNames;
        /// <summary>
        /// Set at construction. IsExpired measures age from it, and Expire and RevokeAllTokens push
        /// it to DateTime.MinValue so the next check reports expired.
        /// </summary>
        protected DateTime m_InitTime;
        /// <summary>
        /// Holds the identity passed to the constructor; Identity, CacheKeys and the principal
        /// property all read it.
        /// </summary>
        protected IIdentity qs;
        /// <summary>The identity under the name SFederatedPrincipal uses for it.</summary>
        protected IIdentity principal { get => qs; set => qs = value; }
        /// <summary>
        /// These two flags are read through PasswordExpired and Locked; nothing in this class sets
        /// them.
        /// </summary>
        protected bool m_bPasswordExpired;
        protected bool m_bLocked;
        /// <summary>
        /// Loaded lazily by IsGroupMember; null until the first call.
        /// </summary>
        protected List<int> GroupIds;
        /// <summary>
        /// Set by ResetGroupList so that the next IsGroupMember call reloads GroupIds from the
        /// database.
        /// </summary>
        protected bool groupListReset;

        /// <summary>
        /// Subclass hooks. GetIpPbxUserID is relied on by RevokeAllTokens, IsGroupMember,
        /// GetUserTokenReference and several factories, where 0 means no PBX user.
        /// </summary>
        public abstract void Refresh();
        public abstract int GetIpPbxUserID();
        public abstract string GetIpPbxUserName();
        public abstract string GetUniquePrincipalName();
        public abstract string GetTenantDomain();
        public abstract string GetAdminProfileName();
        public abstract string GetUserEmailAddress();
        public abstract string[] GetPossibleIpPbxUserNames();
        public abstract SPrincipal SelectedPrincipal(string SelectedIpPbxUserName);
        public abstract void Reset();

        /// <summary>
        /// You may only create inheritors of this class..
        /// </summary>
        /// <param name="Identity"></param>
        internal SPrincipal(IIdentity Identity)
        {            
            // The role list starts empty and the clock starts now, so a new principal is not
            // expired until the login manager's span has passed.
            m_RoleNames = new StringCollection();
            m_InitTime = DateTime.Now;
            qs = Identity;
        }

        #region Properties and Methods Requested By The Remote Web Configurator Service Host

        /// <summary>
        /// Passed to the security manager when a refresh token is requested; false unless set.
        /// </summary>
        internal bool CanSetOwnPassword { get; set; }

        /// <summary>An access token for this principal (see SWSSecurityManager.GetSecurityToken).</summary>
        public string GetSecurityToken() => SWSSecurityManager.GetSecurityToken(this);

        /// <summary>
        /// A single key, the identity name lowered with the current culture. It is virtual so
        /// subclasses can return more keys. If there is no identity, the entry is null.
        /// </summary>
        internal virtual List<string> CacheKeys
        {
            get
            {
                return new List<string>
                {
                    qs?.Name.ToLower()
                };
            }
        }

        #endregion

        #region Static MemberFunctions Which Construct And Return Principal Objects

        #region GetPrincipal -1

        /// <summary>
        /// Password login. After the cache lookup, an expired principal is refreshed with the given
        /// credentials. A live principal is also refreshed when CheckPassword rejects the supplied
        /// password, so a changed password takes effect without waiting for expiry. A freshly built
        /// principal goes through the same checks. A cached entry of another principal type under
        /// the same name counts as a miss.
        /// </summary>
        internal static SIpPbxPrincipal GetIpPbxPrincipal(string Username, string PlainPassword)
        {
            ClassTrace.TraceInfo(nameof(GetIpPbxPrincipal), "({0})", Username);
            SIpPbxPrincipal userPrincipal = null;

            // The first lookup is made without the lock, so cache hits never wait on StaticLock.
            SPrincipal pr = SLoginManager.GetCachedPrincipal(Username);
            if ((pr != null) && (pr is SIpPbxPrincipal))
            {
                userPrincipal = (SIpPbxPrincipal)pr;
            }
            if (userPrincipal == null)
            {
                lock (StaticLock)
                {
                    // Look again under the lock, because another thread may have cached a
                    // principal while this one waited.
                    pr = SLoginManager.GetCachedPrincipal(Username);
                    if ((pr != null) && (pr is SIpPbxPrincipal))
                    {
                        userPrincipal = (SIpPbxPrincipal)pr;
                    }
                    if (userPrincipal == null)
                    {
                        userPrincipal = new SIpPbxPrincipal(Username, PlainPassword, true);
                        SLoginManager.CachePrincipal(userPrincipal);
                    }
                }
            }
            if (userPrincipal != null)
            {
                if (userPrincipal.IsExpired)
                {
                    ClassTrace.TraceInfo("Principal Expired");
                    userPrincipal.Refresh(Username, PlainPassword);
                }
                else if (!userPrincipal.CheckPassword(PlainPassword))
                {
                    ClassTrace.TraceInfo("Password mismatch");
                    userPrincipal.Refresh(Username, PlainPassword);
                }
            }

            if (userPrincipal == null)
                ClassTrace.TraceInfo("done() returning null");
            else
                ClassTrace.TraceInfo("done() returning {0}", userPrincipal.Identity.Name);

            return userPrincipal;
        }


        #endregion

        #region GetPrincipal -2

        /// <summary>
        /// Digest login by MAC address, keyed by the digest's identity name. An expired principal
        /// is refreshed from the header. Otherwise the header is validated against the cached
        /// principal on every call, so a hit still has its credential checked.
        /// </summary>
        internal static SLorveniaPrincipalMacAddress GetLorveniaPrincipal(DigestHeaderMacAddress digestHeader)
        {
            ClassTrace.TraceInfo("GetLorveniaPrincipal", "digest ({0})",
                digestHeader.GetIdentityName());

            SLorveniaPrincipalMacAddress phone = null;
            if (SLoginManager.GetCachedPrincipal(digestHeader.GetIdentityName()) is SLorveniaPrincipalMacAddress pr) phone = pr;
            if (phone == null)
            {
                lock (StaticLock)
                {
                    if (SLoginManager.GetCachedPrincipal(digestHeader.GetIdentityName()) is SLorveniaPrincipalMacAddress pr1) phone = pr1;
                    if (phone == null)
                    {
                        phone = new SLorveniaPrincipalMacAddress(digestHeader);
                        SLoginManager.CachePrincipal(phone);
                    }
                }
            }
            if (phone.IsExpired)
            {
                ClassTrace.TraceInfo("Principal Expired");
                phone.Refresh(digestHeader);
            }
            else
            {
                ClassTrace.TraceInfo("Principal Validation");
                phone.Validate(digestHeader);
            }

            ClassTrace.TraceInfo("done() returning " + phone.Identity.Name);
            return phone;
        }

        #endregion

        #region GetPrincipal -3

        /// <summary>
        /// Same flow as the MAC-address overload, for internal digest headers. Because of the type
        /// pattern, a principal of another type cached under the same name is not reused here and a
        /// new internal principal is built instead.
        /// </summary>
        internal static SLorveniaPrincipalInternal GetLorveniaPrincipal(DigestHeaderInternal digestHeader)
        {
            ClassTrace.TraceInfo("GetLorveniaPrincipal", "digest ({0})",
                digestHeader.GetIdentityName());

            SLorveniaPrincipalInternal phone = null;
            if (SLoginManager.GetCachedPrincipal(digestHeader.GetIdentityName()) is SLorveniaPrincipalInternal pr) phone = pr;
            if (phone == null)
            {
                lock (StaticLock)
                {
                    if (SLoginManager.GetCachedPrincipal(digestHeader.GetIdentityName()) is SLorveniaPrincipalInternal pr1)
                        phone = pr1;
                    if (phone == null)
                    {
                        phone = new SLorveniaPrincipalInternal(digestHeader);
                        SLoginManager.CachePrincipal(phone);
                    }
                }
            }
            if (phone.IsExpired)
            {
                ClassTrace.TraceInfo("Principal Expired");
                phone.Refresh(digestHeader);
            }
            else
            {
                ClassTrace.TraceInfo("Principal Validation");
                phone.Validate(digestHeader);
            }

            ClassTrace.TraceInfo("done() returning " + phone.Identity.Name);
            return phone;
        }

        #endregion

        #region GetPrincipal -4

        /// <summary>
        /// Create a new principal
        /// </summary>
        /// <param name="normalizedMacAddress"></param>
        internal static SLorveniaPrincipalMacAddress GetLorveniaPrincipal(string normalizedMacAddress)
        {
            // no authentication defined!
            ClassTrace.TraceInfo("GetLorveniaPrincipal", "No authentication ({0})", normalizedMacAddress);

            // Login with no credential. The only refresh happens on expiry, and there is no
            // Validate step as in the digest overloads.
            SLorveniaPrincipalMacAddress phone = null;
            if (SLoginManager.GetCachedPrincipal(normalizedMacAddress) is SLorveniaPrincipalMacAddress pr) phone= pr;
            if (phone == null)
            {
                lock (StaticLock)
                {
                    if (SLoginManager.GetCachedPrincipal(normalizedMacAddress) is SLorveniaPrincipalMacAddress pr1)
                        phone = pr1;
                    if (phone == null)
                    {
                        phone = new SLorveniaPrincipalMacAddress(normalizedMacAddress);
                        SLoginManager.CachePrincipal(phone);
                    }
                }
            }
            if (phone.IsExpired)
            {
                ClassTrace.TraceInfo("Principal Expired");
                phone.Refresh();
            }

            ClassTrace.TraceInfo("done() returning " + phone.Identity.Name);
            return phone;
        }

        #endregion

        #region GetPrincipal -5
        /// <summary>
        /// Opaque-token login with two cache lookups: first by the token string, then by the email
        /// address from the provider's user info. A hit is refreshed and recached when CheckHash
        /// reports a changed token or the principal has expired. A new principal is created only
        /// when both lookups miss.
        /// </summary>
        internal static SPrincipal GetOpenIdPrincipal(string  encodedToken)
        {
            ClassTrace.TraceInfo(nameof(GetOpenIdPrincipal), "()");

            // A hit here avoids the user-info request entirely.
            if (SLoginManager.GetCachedPrincipal(encodedToken) is SOpenIdOpaqueTokenPrincipal principal)
            {
                //check to see if the cached token is still valid, exipred and changed check
                bool tokenValid = principal.CheckHash(encodedToken);

                ClassTrace.TraceVerbose(nameof(GetOpenIdPrincipal), $"(found by token: {principal.Identity.Name}, Expired: {principal.IsExpired}, TokenChanged: {!tokenValid})");

                if (!tokenValid || principal.IsExpired)
                {
                    principal.Refresh(encodedToken);
                    SLoginManager.CachePrincipal(principal);
                }
                return principal;
            }
           
            // check by userinfo
            var userInfo = RenviLix.Security.OpenIdConnect.OpenIdValidation.GetUserInfo(encodedToken).Result;
            // The user-info request above blocks on .Result and runs only when the token lookup
            // misses. A principal cached under the email but built from an older token fails
            // CheckHash and is refreshed with the new one.
            if (SLoginManager.GetCachedPrincipal(userInfo.EmailAddress) is SOpenIdOpaqueTokenPrincipal math)
            {
                //check to see if the cached token is still valid, exipred and changed check
                bool tokenValid = math.CheckHash(encodedToken);
                ClassTrace.TraceVerbose(nameof(GetOpenIdPrincipal), $"(found by email: {math.Identity.Name}, Expired: {math.IsExpired}, TokenChanged: {!tokenValid})");
                if (math.IsExpired || !tokenValid)
                {
                    math.Refresh(encodedToken);
                    SLoginManager.CachePrincipal(math);
                }
                return math;
            }

            var tempPrinc = new SOpenIdOpaqueTokenPrincipal(userInfo, encodedToken,  RenviLix.Security.OpenIdConnect.OpenIdValidation.FederationEndpointType);
            // There is no second lookup under the lock here; the lock wraps only the insertion.
            lock (StaticLock)
            {
                SLoginManager.CachePrincipal(tempPrinc);
            }

            return tempPrinc;
        }
        #endregion

        #region GetPrincipal -6

        /// <summary>
        /// Federated token login. The cache is searched by oid when one is given, otherwise by user
        /// name, and the second look under the lock is by user name. A new principal is cached only
        /// when it carries a token admin user id or maps to a PBX user; otherwise it is returned
        /// uncached. Afterwards, IsTokenNewOrExpired decides whether to rebuild the claims
        /// principal from the identity name and the supplied token.
        /// </summary>
        internal static SFederatedPrincipal GetFederatedPrincipal(string userName, string oid, string encodedToken)
        {
            ClassTrace.TraceInfo(nameof(GetIpPbxPrincipal), "(userName: " + userName + " , oid : " + oid + ")");

            SFederatedPrincipal userPrincipal = null;
            SPrincipal pr = null;
            if (!String.IsNullOrEmpty(oid)) // Make sure it's  the right principle
                pr = SLoginManager.GetCachedPrincipal(oid);
            if (pr is null && !String.IsNullOrEmpty(userName)) // Otherwise try by userName
                pr = SLoginManager.GetCachedPrincipal(userName);
            if ((pr != null) && (pr is SFederatedPrincipal))
            {
                userPrincipal = (SFederatedPrincipal)pr;
            }
            if (userPrincipal == null)
            {
                lock (StaticLock)
                {
                    pr = SLoginManager.GetCachedPrincipal(userName);
                    if ((pr != null) && (pr is SFederatedPrincipal))
                    {
                        userPrincipal = (SFederatedPrincipal)pr;
                    }
                    if (userPrincipal == null)
                    {
                        userPrincipal = new SFederatedPrincipal(SWSSecurityManager.GetClaimsPrincipal(userName,
                            encodedToken), encodedToken);
                        // Example: a token for an account with no PBX user and no admin id gives
                        // GetIpPbxUserID() == 0 and a null TokenAdminUserId. Nothing is cached, so
                        // the next call builds a fresh principal again.
                        if (userPrincipal.TokenAdminUserId.HasValue || (userPrincipal.GetIpPbxUserID() != 0))
                        {
                            SLoginManager.CachePrincipal(userPrincipal);
                        }                       
                    }      
                }
            }

            if ((userPrincipal != null) && userPrincipal.IsTokenNewOrExpired(encodedToken))
            {
                    ClassTrace.TraceInfo(nameof(GetFederatedPrincipal), "Principal Expired");
                    userPrincipal.Refresh(SWSSecurityManager.GetClaimsPrincipal(userPrincipal.Identity.Name, encodedToken), encodedToken);
            }

            ClassTrace.TraceInfo(nameof(GetFederatedPrincipal),"done() returning " + userPrincipal.Identity.Name);

            return userPrincipal;
        }
        #endregion

        #region GetPrincipal -7

        /// <summary>
        /// Cloud token login keyed by user name, following the same pattern as password login.
        /// Expired principals are rebuilt from fresh claims, and live ones whose stored hash does
        /// not match the token are rebuilt too.
        /// </summary>
        internal static SPowerCloudPrincipal GetFederatedPowerCloudPrincipal(string userName, string encodedToken)
        {
            ClassTrace.TraceInfo(nameof(GetFederatedPowerCloudPrincipal), "(claimsPrincipal: {0})", userName);

            SPowerCloudPrincipal userPrincipal = null;
            SPrincipal pr = SLoginManager.GetCachedPrincipal(userName);
            if ((pr != null) && (pr is SPowerCloudPrincipal))
            {
                userPrincipal = (SPowerCloudPrincipal)pr;
            }
            if (userPrincipal == null)
            {
                lock (StaticLock)
                {
                    pr = SLoginManager.GetCachedPrincipal(userName);
                    if ((pr != null) && (pr is SPowerCloudPrincipal))
                    {
                        userPrincipal = (SPowerCloudPrincipal)pr;
                    }
                    if (userPrincipal == null)
                    {
                        userPrincipal = new SPowerCloudPrincipal(SWSSecurityManager.GetClaimsPrincipal(userName, encodedToken), encodedToken);
                        SLoginManager.CachePrincipal(userPrincipal);
                    }
                }
            }
                
            if (userPrincipal != null)
            {
                if (userPrincipal.IsExpired)
                {
                    ClassTrace.TraceInfo("Principal Expired");
                    userPrincipal.Refresh(SWSSecurityManager.GetClaimsPrincipal(userPrincipal.Identity.Name, encodedToken), encodedToken);
                }
                else if (!userPrincipal.CheckHash(encodedToken))
                {
                    ClassTrace.TraceInfo("Token mismatch");
                    // On a token mismatch, the existing principal is passed as a third argument to
                    // GetClaimsPrincipal; the expiry path does not pass it.
                    userPrincipal.Refresh(SWSSecurityManager.GetClaimsPrincipal(userPrincipal.Identity.Name, encodedToken, userPrincipal), encodedToken);
                }
            }

            if (userPrincipal == null)
                ClassTrace.TraceInfo("done() returning null");
            else
                ClassTrace.TraceInfo("done() returning {0}", userPrincipal.Identity.Name);

            return userPrincipal;
        }
        #endregion

        #region GetPrincipal -8

        /// <summary>
        /// Create a new principal
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="onlyIpPbxUsers"></param>
        /// <param name="selectedIpPbxUserName"></param>
        /// <returns></returns>		
        internal static STrustedPrincipal GetTrustedPrincipal(IIdentity identity, bool onlyIpPbxUsers, string selectedIpPbxUserName)
        {
            ClassTrace.TraceInfo("GetTrustedPrincipal", "({0}, {1})", identity.Name, onlyIpPbxUsers);

            // Trusted login keyed by the identity object. With onlyIpPbxUsers set, a cached
            // principal that maps to no PBX user (id 0) is discarded, both before and under the
            // lock, and a new one is built and cached. selectedIpPbxUserName is used only when a
            // new principal is built, so a cached hit keeps its earlier selection.
            STrustedPrincipal trustedUserPrincipal = null;
            SPrincipal pr = SLoginManager.GetCachedPrincipal(identity);
            if ((pr != null) && (pr is STrustedPrincipal))
            {
                trustedUserPrincipal = (STrustedPrincipal)pr;
            }
            if ((trustedUserPrincipal != null) && (trustedUserPrincipal.GetIpPbxUserID() == 0) && onlyIpPbxUsers)
            {
                trustedUserPrincipal = null;
            }
            if (trustedUserPrincipal == null)
            {
                lock (StaticLock)
                {
                    pr = SLoginManager.GetCachedPrincipal(identity);
                    if ((pr != null) && (pr is STrustedPrincipal))
                    {
                        trustedUserPrincipal = (STrustedPrincipal)pr;
                    }
                    if ((trustedUserPrincipal != null) && (trustedUserPrincipal.GetIpPbxUserID() == 0) && onlyIpPbxUsers)
                    {
                        trustedUserPrincipal = null;
                    }
                    if (trustedUserPrincipal == null)
                    {
                        ClassTrace.TraceVerbose("GetTrustedPrincipal","Create new for principal for user: {0}", identity.Name);
                        trustedUserPrincipal = new STrustedPrincipal(identity, onlyIpPbxUsers, selectedIpPbxUserName);
                        SLoginManager.CachePrincipal(trustedUserPrincipal);                     
                    }
                }
            }
            // Only expiry triggers a refresh here; no credential is rechecked.
            if ((trustedUserPrincipal != null) && (trustedUserPrincipal.IsExpired))
            {
                ClassTrace.TraceInfo("Principal Expired");
                trustedUserPrincipal.Refresh();
            }

            ClassTrace.TraceInfo("done");
            return trustedUserPrincipal;
        }


        #endregion 

        #region GetPrincipal -9

        /// <summary>
        /// Create a new principal.
        /// </summary>
        /// <param name="windowsPrincipal"></param>
        /// <returns>A SWindowsPrincipal instance.</returns>
        internal static SPrincipal GetWindowsPrincipal(System.Security.Principal.WindowsPrincipal windowsPrincipal)
        {
            ClassTrace.TraceInfo("GetWindowsPrincipal", "({0})", windowsPrincipal.Identity.Name);

            // Windows login keyed by the Windows identity. A cached hit is refreshed only on
            // expiry.
            SWindowsPrincipal swindowsPrincipal = null;
            SPrincipal pr = SLoginManager.GetCachedPrincipal(windowsPrincipal.Identity);
            if ((pr != null) && (pr is SWindowsPrincipal))
            {
                swindowsPrincipal = (SWindowsPrincipal)pr;
            }

            if (swindowsPrincipal != null)
                ClassTrace.TraceInfo("GetWindowsPrincipal", "Found cached");

            if (swindowsPrincipal == null)
            {
                lock (StaticLock)
                {
                    pr = SLoginManager.GetCachedPrincipal(windowsPrincipal.Identity);
                    if ((pr != null) && (pr is SWindowsPrincipal))
                    {
                        swindowsPrincipal = (SWindowsPrincipal)pr;
                    }
                    if (swindowsPrincipal == null)
                    {
                        swindowsPrincipal = new SWindowsPrincipal(windowsPrincipal);
                        SLoginManager.CachePrincipal(swindowsPrincipal);
                    }
                }
            }

            if ((swindowsPrincipal != null) && (swindowsPrincipal.IsExpired))
            {
                ClassTrace.TraceInfo("Principal Expired");
                swindowsPrincipal.Refresh();
            }

            ClassTrace.TraceVerbose("done");
            return swindowsPrincipal;
        }
        #endregion

        #endregion

        #region Other Properties And Methods


		/// <summary>
		/// You may only overwrite this functon.
		/// </summary>
		public virtual bool IsExpired
		{
			get
			{
				// Example: with a 20-minute span, a principal created 21 minutes ago is expired.
				// After Expire(), age is measured from DateTime.MinValue, so the principal counts
				// as expired for any span shorter than that age.
				if ((DateTime.Now - m_InitTime) > SLoginManager.ExprireTimeSpan)
                    return true;
                return false;
			}
		}     

		public void Expire()
		{
			// Nothing is reloaded here; the factories above refresh an expired principal the next
			// time it is requested.
			m_InitTime = DateTime.MinValue;  
		}

        /// <summary>
        /// Set expire date in past, revoke tokens from Database.
        /// This will only work when expire is relativly short compared to "normal" principal livetime.
        /// </summary>
		public void RevokeAllTokens()
		{
			// Expires the principal first, then deletes the stored token reference only for a real
			// PBX user. For id 0, only the expiry applies.
			m_InitTime = DateTime.MinValue;
			SecurityDataAdapter secAdpt = new SecurityDataAdapter();
            if(GetIpPbxUserID() != 0)
                secAdpt.DeleteUserTokenReference(GetIpPbxUserID());
        }        

		/// <summary>
		/// Implements the IPrincipal Identity Property.
		/// </summary>
		public IIdentity Identity
		{
			get 
			{
				return qs;
			}
		}

		/// <summary>
		/// Implements the IPrincipal IsInRole function.
		/// </summary>
		public virtual bool IsInRole(string role)
		{
			// An exact, case-sensitive match against the role names. Roles and SecurityLevel
			// depend on this method, or on the same list.
			return m_RoleNames.Contains(role);
		}



		/// <summary>
		/// Gets if the password needs to be changed.
		/// </summary>
		public bool PasswordExpired
		{
			get { return m_bPasswordExpired; }
		}
		/// <summary>
		/// Gets if the user is locked. (Must not login)
		/// </summary>
		public bool Locked
		{
			get { return m_bLocked; }
		}


        /// <summary>
        /// Numerical security level reflecting roles (0 worst, 6 best)
        /// </summary>
        public short SecurityLevel 
        {
            get
            {
                // The highest matching role wins. Example: roles ROLE_TAPI_CALL and ROLE_WEB_ADMIN
                // give 5, and no listed role gives 0. GetSecurityLevel repeats this ladder, so the
                // same role set yields the same number from both.
                if (m_RoleNames.Contains(BuildInRoles.ROLE_WEB_SUPERADMIN.ToString()))
                    return 6;
                if (m_RoleNames.Contains(BuildInRoles.ROLE_WEB_ADMIN.ToString()))
                    return 5;
                if (m_RoleNames.Contains(BuildInRoles.ROLE_TAPI_CALL.ToString()))
                    return 4;
                if (m_RoleNames.Contains(BuildInRoles.ROLE_TAPI_CONFIG.ToString()))
                    return 3;
                if (m_RoleNames.Contains(BuildInRoles.ROLE_PRIVATE_USERPROFILE_VIEW.ToString()))                
                    return 2;
                if (m_RoleNames.Contains(BuildInRoles.ROLE_PRIVATE_USERPROFILE.ToString()))
                    return 1;
                return 0;
            }
        }

        /// <summary>
        /// Numerical security level reflecting roles given an UID.
        /// 0 not allowed, 6 max rights.
        /// </summary>
        /// <param name="userName"></param>
        internal static int GetSecurityLevel(string userName)
        {
            // Builds the role set from the database for the given user name rather than from a
            // principal. Role names are deduplicated while copying, then ranked with the same
            // ladder as SecurityLevel. No rows gives 0.
            DMSecurity p = new DMSecurity();
            DataSetSecurity ds = new DataSetSecurity();

            p.fillDataSetWithUserAndRoles(ref ds, userName, false, true);

            StringCollection strCol = new StringCollection();

            foreach (DataSetSecurity.IppbxUserWithRolesRow dr in ds.IppbxUserWithRoles.Rows)
            {
                if (!strCol.Contains(dr.RoleName))
                    strCol.Add(dr.RoleName);
            }

            if (strCol.Contains(BuildInRoles.ROLE_WEB_SUPERADMIN.ToString()))
                return 6;
            if (strCol.Contains(BuildInRoles.ROLE_WEB_ADMIN.ToString()))
                return 5;
            if (strCol.Contains(BuildInRoles.ROLE_TAPI_CALL.ToString()))
                return 4;
            if (strCol.Contains(BuildInRoles.ROLE_TAPI_CONFIG.ToString()))
                return 3;
            if (strCol.Contains(BuildInRoles.ROLE_PRIVATE_USERPROFILE_VIEW.ToString()))
                return 2;
            if (strCol.Contains(BuildInRoles.ROLE_PRIVATE_USERPROFILE.ToString()))
                return 1;
            return 0;
        }

        /// <summary>
        /// Similar to GetName returns a string like ROLE_WEB_SUPERADMIN, ROLE_WEB_ADMIN, ...
        /// The Min seperator is ", " To distinct 1 from 16, use string.Format("; {0};",name) in client.
        /// </summary>
        /// <returns></returns>
        public string RolesString()
        {
            // Capacity assumes about ten characters per role. Example: ROLE_WEB_ADMIN and
            // ROLE_TAPI_CALL give "ROLE_WEB_ADMIN, ROLE_TAPI_CALL"; an empty list gives an empty
            // string.
            StringBuilder sb = new StringBuilder(m_RoleNames.Count * 10);
            foreach (string s in m_RoleNames)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(s);
            }
			return sb.ToString();
        }


        /// <summary>
        /// Gets as unique list of all roles.
        /// </summary>
        public System.Collections.Generic.ICollection<BuildInRoles> Roles
        {
            get 
            {
                // Walks every BuildInRoles value and keeps those that IsInRole accepts, so the
                // result follows enum order and honours any IsInRole override.
                List<BuildInRoles> col = new List<BuildInRoles>();
                foreach( BuildInRoles eRole in Enum.GetValues(typeof(BuildInRoles)))
                {
                    if (IsInRole(eRole.ToString()))
                        col.Add(eRole);
                }
                return col;
                
            }
        }



     
     
	    /// <summary>
	    /// Check if the user is a group member.
	    /// A Catched Authorization Granting Service must not reference the DB
	    /// in the same login process.
	    /// </summary>
	    internal bool IsGroupMember(int groupId)
	    {             
		    // Returns the cached answer while GroupIds is loaded and not reset. Otherwise it
		    // reloads the groups for the current PBX user id and clears the reset flag.
		    if ((GroupIds != null) && (!groupListReset))
        	    return GroupIds.Contains(groupId);

            SecurityDataAdapter sda = new SecurityDataAdapter();
            GroupIds = sda.GetGroups(GetIpPbxUserID());
            groupListReset = false;
            return GroupIds.Contains(groupId);
	    }


	    /// <summary>
	    /// Reset group list
	    /// (implicit request to renew at next time)
	    /// </summary>
	    internal void ResetGroupList()
	    {
		    // Only flags the list; the reload happens lazily inside the next IsGroupMember call.
		    groupListReset = true;
	    }

		#endregion

		#region External Portal Functionality

        /// <summary>
        /// Get db token stored for user.
        /// </summary>
        /// <returns></returns>
        protected virtual ITokenReference GetUserTokenReference()
        {
            // With no PBX user there is no stored token, and null is returned without touching the
            // database.
            if (GetIpPbxUserID() == 0)
                return null;

            SecurityDataAdapter sda = new SecurityDataAdapter();
            return sda.GetUserTokenReference(GetIpPbxUserID());
        }
	    /// <summary>
	    /// Get Refresh token for stored in db for this user.
	    /// </summary>
	    /// <returns></returns>
	    public virtual string GetSecurityRefreshToken()
	    {
            // The per-instance lock makes concurrent requests on one principal read the token
            // reference one at a time. The reference may be null for id 0 and is passed on
            // unchanged.
            lock(lockThis)
            {
                ITokenReference tt = GetUserTokenReference();
                ClassTrace.TraceVerbose("GetSecurityRefreshToken", string.Format("Principal: {0} Ref: {1}", GetHashCode(), tt));
                return SWSSecurityManager.GetSecurityRefreshToken(tt, CanSetOwnPassword);
            }
	    }

		#endregion




    }
}
