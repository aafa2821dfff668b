/*
 * Principal built from an already validated claims principal and its encoded token. Refresh checks
 * the expiration claim, requires the InstanceId claim to equal the configured
 * PowerCloud_InstanceId, keeps the newest token, and when the AdminProfile claim differs from the
 * profile last loaded, loads that profile's API role names as roles. It sets qs to the claims
 * identity, so most name queries answer from the claims. CheckHash compares tokens as given, and
 * the parameterless Refresh reruns on the stored claims without a new token. No IpPbx user id or
 * selectable user names are offered.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

using System;
using System.Collections.Specialized;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Xml.Serialization;

using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.DataAdapter.Authorization;
using IpPbx.Configuration.Controller.Model;

using SWConfigDataLib.Datamanager;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.Encryption;

namespace RenviLix.Security
{
    public class SPowerCloudPrincipal : SPrincipal
    {
        private ClaimsPrincipal claimsPrincipal;
        private string tokenHash;        
        /// <summary>
        /// Name of the admin profile whose roles are in m_RoleNames; empty forces a reload on the
        /// next Refresh, which Reset relies on.
        /// </summary>
        private string _adminProfileName = string.Empty;

        public SPowerCloudPrincipal(ClaimsPrincipal claimsPrincipal, string encodedToken)
            :base(claimsPrincipal.Identity)
        {
            ClassTrace.TraceInfo($"SPowerCloudPrincipal({claimsPrincipal.Identity.Name},****");
            this.claimsPrincipal = claimsPrincipal;
            // Stored before Refresh so CheckHash works even when Refresh does not replace it.
            this.tokenHash = encodedToken;

            Refresh(claimsPrincipal, encodedToken);
        }

        public System.Security.Claims.ClaimsPrincipal ClaimsPrincipal
        {
            get { return claimsPrincipal; }
        }

        public string ObjectIdentifier
        {
            // Each claim getter returns the first matching claim value, or null when the claim is
            // absent.
            get { return claimsPrincipal.Claims.Where(x => x.Type == "http://schemas.microsoft.com/identity/claims/objectidentifier").Select(x => x.Value).FirstOrDefault(); }
        }

        public string InstanceId
        {
            get { return claimsPrincipal.Claims.Where(x => x.Type == "InstanceId").Select(x => x.Value).FirstOrDefault(); }
        }

        public string AdminProfile
        {
            get { return claimsPrincipal.Claims.Where(x => x.Type == "AdminProfile").Select(x => x.Value).FirstOrDefault(); }
        }

        public void Refresh(ClaimsPrincipal claimsPrincipal, string encodedToken)
        {
            ClassTrace.TraceVerbose("Refresh", "(): {0}", Identity.Name);

            // Identity.Name is the email address of the user.
            string userName = Identity.Name;

            if (userName.StartsWith("ippbx:", StringComparison.InvariantCultureIgnoreCase))
            {
                userName = userName.Substring(6);
            }

            string expString = claimsPrincipal.Claims.Where(x => x.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/expiration").Select(x => x.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(expString)) // .NET Framework 4.6.2
            {
                expString = claimsPrincipal.Claims.Where(x => x.Type == "exp").Select(x => x.Value).FirstOrDefault(); // .NET Core 2.2
            }

            if (!string.IsNullOrEmpty(expString))
            {
                int exp;
                // The value is seconds since the Unix epoch in UTC; values outside the int range
                // fail to parse and are only logged.
                if (int.TryParse(expString, out exp))
                {
                    DateTime expTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                    expTime = expTime.AddSeconds(exp);
                    // Only a parsed, past expiration rejects the token; a missing or unparsable
                    // one is logged and the principal is still accepted.
                    if (expTime < DateTime.UtcNow)
                    {
                        ClassTrace.TraceInfo("Refresh", "token expired {0}", expTime.ToString());
                        throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.UNAUTHORISED_ACCESS_TO_API_USER_AUTHENTICATION_EXPIRED, Identity.Name);
                    }

                    ClassTrace.TraceVerbose("Refresh", "user: {0}, token expiration UTC: {1}", Identity.Name, expTime.ToLongTimeString());
                }
                else
                {
                    ClassTrace.TraceError("Refresh", "user: {0}, claims principal expiration date can not be parsed {1}", Identity.Name, expString);
                }
            }
            else
            {
                ClassTrace.TraceError("Refresh", "user: {0}, claims principal has no expiration date: Claims: {1}", Identity.Name, String.Join(", ", claimsPrincipal.Claims.Select(x => x.Type)));
            }

            this.claimsPrincipal = claimsPrincipal;
            // Claims and qs are replaced before the instance check, so a rejected token still
            // leaves them updated.
            qs = claimsPrincipal.Identity;
            
            // Ordinal equality, so a missing InstanceId claim (null) fails against any configured
            // value.
            if (string.CompareOrdinal(InstanceId, Properties.Settings.Default.PowerCloud_InstanceId) != 0)
            {
                ClassTrace.TraceInfo("Refresh", "Invalid or missing instance id in token: '{0}'", InstanceId);
                // On a wrong instance the principal leaves the login cache and Reset clears the
                // profile and expires it before the exception.
                SLoginManager.RemovePrincipalFromCache(this);
                Reset();
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.ERR_INTERFACE_LANPHONE_AUTHENTICATION_FAILED, Identity.Name);
            }

            // ADFS JWT tokens expire after 5 hours and can't be refreshed, but our internal token must be refreshed.
            if (encodedToken != null)
            {
                // A null token, as passed by the parameterless Refresh, keeps the stored token.
                tokenHash = encodedToken;
            }

            // The admin profile containing roles probably also changed.
            string adminProfileName = AdminProfile;
            // Roles are reloaded only when the profile name changes, e.g. a later Refresh with the
            // same "Admin" claim skips the lookup.
            if (string.Compare(adminProfileName, _adminProfileName, StringComparison.Ordinal) != 0)
            {
                var adapter = new LoginDataAdapter();
                AdminProfile p = adapter.GetAdminProfile(adminProfileName);

                StringCollection roleNames = new StringCollection();
                if (p == null)
                {
                    // An unknown profile leaves _adminProfileName unchanged, so the next Refresh
                    // tries again, while the roles become empty.
                    ClassTrace.TraceError("Refresh", "Admin profile: '{0}' of authenticated user '{1}' not found. User is autheticated but has no roles.", adminProfileName, Identity.Name);
                }
                else
                {
                    ClassTrace.TraceInfo("Refresh", "Admin profile: '{0}' of authenticated user '{1}' found.", adminProfileName, Identity.Name);
                    _adminProfileName = p.Name;
                    foreach (var r in p.AdminProfileEntries.Select(x => x.APIRoleName))
                    {
                        // Skips repeated API role names across profile entries.
                        if (!roleNames.Contains(r))
                        {
                            ClassTrace.TraceVerbose($"IpPbxUser {Identity.Name} has Role {r}");
                            roleNames.Add(r);
                        }
                    }
                }

                m_RoleNames = roleNames;
            }

            m_InitTime = DateTime.Now;
            ClassTrace.TraceVerbose("Refresh", "{0} is authenticated successfully", qs.Name);
        }

        public bool CheckHash(string encodedToken)
        {
            return string.CompareOrdinal(tokenHash, encodedToken) == 0;
        }

        /// <summary>
        /// LoginResponseUser.IPPbxUserName
        /// </summary>
        /// <returns></returns>
        public override int GetIpPbxUserID()
        {
            // This principal has no IpPbx user id and always returns 0.
            return 0;
        }

        public override void Refresh()
        {
            // Reuses the stored claims; null keeps the current token.
            Refresh(this.claimsPrincipal, null);
        }

        public override void Reset()
        {
            // Clearing the name makes the next Refresh reload the admin profile roles.
            _adminProfileName = string.Empty;
            Expire();
        }

        public override string GetIpPbxUserName()
        {
            return qs.Name;
        }

        public override string GetUniquePrincipalName()
        {
            return qs.Name;
        }

        public override string GetTenantDomain()
        {
            // Refresh sets qs to the claims identity, so the IpPbx identity values may be absent.
            return (qs as SIpPbxIndentity)?.TenantDomain;
        }

        public override string GetAdminProfileName()
        {
            // Falls back to the AdminProfile claim when qs is not an SIpPbxIndentity or has no
            // profile.
            return (qs as SIpPbxIndentity)?.AdminProfile ?? AdminProfile;
        }

        public override string GetUserEmailAddress()
        {
            // Falls back to the identity name, which holds the user's email address.
            return (qs as SIpPbxIndentity)?.UserEmailAddress ?? qs.Name;
        }

        /// <summary>
        /// LoginResponseUser.IPPbxUserName
        /// </summary>
        /// <returns></returns>
        public override string[] GetPossibleIpPbxUserNames()
        {
            // An empty array: no IpPbx user names are selectable for this principal.
            return new string[0];
        }

        public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
        {
            return this;
        }
    }
}
