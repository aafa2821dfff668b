/*
 * Principal for OpenID Connect users presented with an opaque access token. The identity is the
 * email from the user info, and Refresh maps it through the federated identity records of the
 * endpoint type to an IpPbx user id. From that id it builds an SIpPbxIndentity, loads the user's
 * roles, rejects locked users, then stores the identity in qs and the deduplicated roles in
 * m_RoleNames. Refresh(string) handles a new token by fetching its user info, requiring the same
 * email, dropping the old token's cache entry and rerunning. CacheKeys adds the lowercased email
 * and token so the login cache can find the principal by either.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.DataAdapter.Authorization;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.Security.OpenIdConnect;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;

namespace RenviLix.Security
{
    public class SOpenIdOpaqueTokenPrincipal : SPrincipal
    {
        private OpenIdConnectUserInfo _openIdConnectUserInfo;
        private FederationEndpointType _federationEndpointType;
        private string _accessToken;

        /// <summary>
        /// The base identity is the email; ObjectIdentifier reads the same email later and is the
        /// key for the federation lookup.
        /// </summary>
        public SOpenIdOpaqueTokenPrincipal(OpenIdConnectUserInfo userInfo, string encodedToken, FederationEndpointType type) : base(new GenericIdentity(userInfo.EmailAddress))
        {
            ClassTrace.TraceInfo($"SOpenIdPrincipal({userInfo.EmailAddress},****");
            _openIdConnectUserInfo= userInfo;
            _federationEndpointType = type;        
            Refresh(userInfo, encodedToken);
        }

        public string ObjectIdentifier
        {
            get 
            {
                return _openIdConnectUserInfo.EmailAddress;
            }
        }

        public bool Refresh(string encodedToken)
        {
            // Blocks on the asynchronous user-info lookup with .Result.
            var userInfo = OpenIdValidation.GetUserInfo(encodedToken).Result;
            // Ordinal and case-sensitive: a null user info or a differing email returns false and
            // leaves the principal unchanged, e.g. "Bob@x" against "bob@x" fails.
            if (string.CompareOrdinal(userInfo?.EmailAddress, ObjectIdentifier) != 0)
            {
                return false;
            }

            // Removes the cache entry keyed by the previous token before _accessToken is replaced
            // by the new one.
            SLoginManager.RemovePrincipalFromCache(_accessToken);
            Refresh(userInfo, encodedToken);
            return true;
        }

        public void Refresh(OpenIdConnectUserInfo userInfo, string encodedToken)
        {
            ClassTrace.TraceVerbose("Refresh", "(): {0}", Identity.Name);
            // A null or empty token keeps the current _accessToken; the parameterless Refresh
            // relies on this by passing null.
            if (!string.IsNullOrEmpty(encodedToken))
            {
                _accessToken = encodedToken;
            }

            string userName = Identity.Name;
            FederationDataAdapter federatedIdentityAdapter = new FederationDataAdapter();
            int userId = federatedIdentityAdapter.GetFederatedIdentityUserId(_federationEndpointType, ObjectIdentifier);
            // A user id of 0 means no federated mapping exists for this email and endpoint type.
            if (userId == 0)
            {
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_LDAP_UNKNOWN_USER,
                    userName);
            }

            var newIdentity = SIpPbxIndentity.FromUserId(userId, true);
            userName = newIdentity.Name;
            ClassTrace.Trace("Refresh", "Oid " + ObjectIdentifier + " assigned to user " + userName);

            List<string> rolenames = new List<string>();
            var theManager = new DMSecurity();
            var security = new DataSetSecurity();
            // Fills one row per role of the user; an empty table means the user name is unknown.
            theManager.fillDataSetWithUserAndRoles(ref security, userName, false, false);
            if (security.IppbxUserWithRoles.Rows.Count == 0)
            {
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_LDAP_UNKNOWN_USER,
                    userName);
            }

            // The lock flag is read from the first row only.
            var row = (DataSetSecurity.IppbxUserWithRolesRow)security.IppbxUserWithRoles.Rows[0];
            foreach (DataSetSecurity.IppbxUserWithRolesRow iprow in security.IppbxUserWithRoles.Rows)
            {
                rolenames.Add(iprow.RoleName);
            }

            // check if IpPbx user is locked.
            m_bPasswordExpired = false;
            // Throwing here happens before qs and m_RoleNames are replaced, so a locked user keeps
            // the previous identity and roles but m_bLocked is set.
            m_bLocked = row.Locked;
            if (m_bLocked)
            {
                ClassTrace.TraceWarning("Refresh", "{0} is locked", userName);
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.UserLocked,
                    SMessageResources.ERR_UM_USER_LOCKED,
                    userName);
            }

            qs = newIdentity;

            // make sure the group/role names list is unique
            rolenames = rolenames.Distinct().ToList();
            StringCollection newRoleNames = new StringCollection();
            rolenames.ForEach(x =>
            {
                newRoleNames.Add(x);
                ClassTrace.TraceVerbose("Refresh", "User " + Identity.Name + " has Role " + x);
            });
            // A fresh collection is swapped in whole rather than altering the existing one.
            m_RoleNames = newRoleNames;

            m_InitTime = DateTime.Now;
            ClassTrace.TraceVerbose("Refresh", "{0} is authenticated successfully", qs.Name);
        }

        public bool CheckHash(string encodedToken)
        {
            // Compares the raw token ordinally with the stored access token; no hashing is done
            // here.
            return string.CompareOrdinal(encodedToken, _accessToken) == 0;
        }

        /// <summary>
        /// LoginResponseUser.IPPbxUserName
        /// </summary>
        /// <returns></returns>
        public override int GetIpPbxUserID()
        {
            // Returns 0 whenever qs is not an SIpPbxIndentity.
            if (qs is SIpPbxIndentity s)
            {
                return s.IpPbxUserID;
            }

            return 0;
        }

        public override void Refresh()
        {
            // Passing null keeps the current access token and remaps the stored user info's email.
            Refresh(_openIdConnectUserInfo, null);
        }

        public override void Reset()
        {
            Expire();
        }

        public override string GetIpPbxUserName()
        {
            return qs.Name;
        }

        public override string GetUniquePrincipalName()
        {
            if (qs is SIpPbxIndentity s)
            {
                return s.UniquePrincipalName;
            }

            return null;
        }

        public override string GetTenantDomain()
        {
            if (qs is SIpPbxIndentity s)
            {
                return s.TenantDomain;
            }

            return null;
        }

        public override string GetAdminProfileName()
        {
            if (qs is SIpPbxIndentity s)
            {
                return s.AdminProfile;
            }

            return null;
        }

        public override string GetUserEmailAddress()
        {
            if (qs is SIpPbxIndentity s)
            {
                return s.UserEmailAddress;
            }

            return null;
        }
        
        /// <summary>
        /// LoginResponseUser.IPPbxUserName
        /// </summary>
        /// <returns></returns>
        public override string[] GetPossibleIpPbxUserNames()
        {
            return new string[] { GetIpPbxUserName() };
        }

        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
        {
            return this;
        }

        // For cached principals only
        internal override List<string> CacheKeys
        {
            get 
            {
                var keys = base.CacheKeys;

                // Register additional cache keys
                if (!string.IsNullOrEmpty(ObjectIdentifier.ToLowerInvariant()))
                {
                    keys.Add(ObjectIdentifier.ToLowerInvariant());
                }

                if (!string.IsNullOrEmpty(_accessToken))
                {
                    // The token key is added only once a non-empty token has been stored.
                    keys.Add(_accessToken.ToLowerInvariant());
                }

                return keys;
            }
        }
    }
}
