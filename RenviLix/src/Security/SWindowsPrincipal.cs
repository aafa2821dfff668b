/*
 * Builds a role-bearing principal for an authenticated Windows account by resolving its SID and
 * matching it against admin users and IpPbx users in the database. Refresh does the work under
 * lockThis: it collects admin roles, tries a direct SID-to-IpPbx-user match, falls back to a
 * selected IpPbx name or flags the account as ambiguous, and finally denies an account that
 * matched nothing. The resolved m_IpPbxIdentity backs the IpPbx getters and the token reference.
 * SelectedPrincipal caches one child principal per chosen IpPbx name, and Reset marks this
 * principal and every cached child for reloading.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Principal;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataLib;
using SWConfigDataLib.Datamanager;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using System.Linq;

namespace RenviLix.Security
{
    /// <summary>
    /// Windows-account principal whose roles and IpPbx identity are filled by Refresh; the public
    /// constructors call Refresh, so construction can throw SSecurityAccessException for an account
    /// with no privilege.
    /// </summary>
    public class SWindowsPrincipal : SPrincipal
    {
        protected SIpPbxIndentity m_IpPbxIdentity;
        protected SecurityIdentifier m_Sid = null;
        /// <summary>
        /// IpPbx user name chosen among several that share the SID; empty means none was chosen,
        /// and Refresh then decides ambiguity instead of matching by name.
        /// </summary>
        protected string m_SelectedIpPbxUserName;
        /// <summary>
        /// Child principals made by SelectedPrincipal, keyed by the name exactly as passed, so
        /// "Alice" and "alice" become two children even though Refresh compares names
        /// case-insensitively.
        /// </summary>
        protected Dictionary<string, SWindowsPrincipal> m_SelectedPrincipals;
        /// <summary>
        /// True when the admin user and role query returned rows; such an account passes the final
        /// deny check even without an IpPbx identity.
        /// </summary>
        protected bool m_FoundAdminUser = false;
        /// <summary>
        /// Set when the SID maps to more than one IpPbx user and no name was selected; cleared
        /// again when the account is also an admin user.
        /// </summary>
        protected bool m_WindowsUserIsAmbiguous = false;
        /// <summary>
        /// When true, Refresh skips the admin user query, so roles can come only through IpPbx
        /// users.
        /// </summary>
        protected bool _onlyIpPbxUsers;
        /// <summary>
        /// Set by Reset; IsWindowsUserAmbiguous re-runs Refresh while it is set, and only a Refresh
        /// that finishes without throwing clears it.
        /// </summary>
        protected bool m_Reset = false;

        // Store the AdminUserId from the LORVENIA_AdminUser table.  (Not to be confused with the AdminProfileIDFK in the IppUser table)
        public int? AdminUserId { get; private set; }

		public SWindowsPrincipal(WindowsPrincipal windowsPrincipal) : base(windowsPrincipal.Identity)
        {
            ClassTrace.TraceInfo(String.Format("SWindowsPrincipal({0}", windowsPrincipal.Identity.Name));

			m_SelectedIpPbxUserName = "";
			m_SelectedPrincipals = new Dictionary<string, SWindowsPrincipal>();
			this.CanSetOwnPassword = true;
			Refresh();
        }

        public SWindowsPrincipal(WindowsPrincipal windowsPrincipal, string SelectedIpPbxUserName) : base(windowsPrincipal.Identity)
        {
            ClassTrace.TraceInfo(String.Format("SWindowsPrincipal({0},{1})", windowsPrincipal.Identity.Name, SelectedIpPbxUserName));

			m_SelectedIpPbxUserName = SelectedIpPbxUserName;
			m_SelectedPrincipals = new Dictionary<string, SWindowsPrincipal>();
			this.CanSetOwnPassword = true;
			Refresh();
        }
        /// <summary>
        /// Unlike the public constructors, this one does not call Refresh, so nothing is loaded
        /// after it returns.
        /// </summary>
        protected SWindowsPrincipal(IIdentity identity) : base(identity)
        {
			m_SelectedIpPbxUserName = "";
			m_SelectedPrincipals = new Dictionary<string, SWindowsPrincipal>();
			this.CanSetOwnPassword = true;
        }

        public SWindowsPrincipal(IIdentity identity, string SelectedIpPbxUserName) : base(identity)
        {
			m_SelectedIpPbxUserName = SelectedIpPbxUserName;
			m_SelectedPrincipals = new Dictionary<string, SWindowsPrincipal>();
			this.CanSetOwnPassword = true;
			// Expire comes first because Refresh returns at once unless IsExpired is true.
			Expire();
			Refresh();
        }
        
        public override void Refresh()
        {
            ClassTrace.TraceInfo("Refresh", "(onlyIpPbxUsers:{0})", this._onlyIpPbxUsers);

            lock (lockThis)
            {
				// While the cached state has not expired nothing is reloaded; every later step
				// runs only after expiry.
				if (!this.IsExpired)
                {
                    ClassTrace.TraceInfo("Refresh", "Skipped");
                    return;
                }
                else
                {
                    ClassTrace.TraceVerbose("Refresh", "Monitor entered");
                }

                try
                {
					DMSecurity dm = new DMSecurity();
	                DataSetSecurity ds = new DataSetSecurity();

                    // Get the SID of the current user
                    NTAccount ntAcct = new NTAccount(this.qs.Name);
                    if (ntAcct.IsValidTargetType(typeof(SecurityIdentifier)) == true)
                    {
                        try
                        {
                            // If translation throws, the Null SID is used so later queries still
                            // get a SID; if IsValidTargetType is false, m_Sid keeps its previous
                            // value, which can be null.
                            m_Sid = (SecurityIdentifier)ntAcct.Translate(typeof(SecurityIdentifier));
                        }
                        catch (System.Exception)
                        {
                            ClassTrace.TraceVerbose("Refresh", "Using NullSid");
                            // use Null Sid
                            m_Sid = new SecurityIdentifier("S-1-0-0");
                        }
                    }

                    if (m_Sid == null)
                    {
                        ClassTrace.TraceVerbose("Refresh", "SID: {0}", "S-1-0-0");
                    }
                    else
                    {
                        ClassTrace.TraceVerbose("Refresh", "SID: {0}", m_Sid.ToString());
                    }

                    // Load the users and roles from the database.
                    if (!this._onlyIpPbxUsers)
                    {
                        // Skipped when _onlyIpPbxUsers is set, which leaves RolesOfWindowsUser
                        // empty so the account counts as not being an admin user.
                        dm.fillDataSetWithUserAndRoles(ref ds, this.qs.Name, m_Sid);
                    }
                    
                    ClassTrace.TraceVerbose("Refresh", "User and Roles loaded {0}", ds.AdminUsers.Rows.Count);

                    // Prepare user role collection
                    StringCollection roles = new StringCollection();

                    // Check if we have any rows... if not, we havent found any users... cant execute this.
                    if (ds.RolesOfWindowsUser.Rows.Count == 0)
                    {
                        ClassTrace.TraceInfo("Refresh", "User {0} is not an AdminUser.", this.qs.Name);
                        m_FoundAdminUser = false;
                    }
                    else
                    {	// yepp
                        m_FoundAdminUser = true;
                        ClassTrace.TraceInfo("Refresh", "User {0} is an AdminUser. Reading roles...", this.qs.Name);

                        // Loop thru the roles row (contains data for all AdminUser SID's)
                        foreach (DataSetSecurity.RolesOfWindowsUserRow roleRow in ds.RolesOfWindowsUser.Rows)
                        {
                            // Save the AdminUserId.  (Not to be confused with the AdminProfileIDFK in the IppUser table)
                            if (roleRow.IsAdminUserIDNull() == false && roleRow.AdminUserID != 0)
                            {
                                // Rows with a null or zero AdminUserID leave the property
                                // unchanged; with several qualifying rows the last one wins, e.g.
                                // IDs 0, 5, 7 end as 7.
                                this.AdminUserId = roleRow.AdminUserID;
                            }

                            // Add to total rolls
                            if (roles.Contains(roleRow.RoleName) == false)
                            {
                                // Duplicates are dropped, so a role granted through two admin SIDs
                                // is listed once.
                                roles.Add(roleRow.RoleName);
                                ClassTrace.TraceVerbose(String.Format("User {0} has Role {1}", Identity.Name, roleRow.RoleName));
                            }
                        }
                    }

                    // Reload
                    ds = new DataSetSecurity();
					try
					{
						ClassTrace.TraceInfo("Refresh", "Loading matching IpPbxUsers for: {0}", m_Sid);
						// Direct match: loads IpPbx users, with their roles, that are bound to
						// this SID.
						dm.fillDataSetWithUserAndRoles(ref ds, m_Sid);
					}
					catch (Exception excp)
					{
                        ClassTrace.TraceError("Refresh", "Error occured by loading matching IpPbxUsers for {0}", m_Sid);
                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceException(excp);
                        }
                        else
                        {
                            ClassTrace.TraceException(excp, false);
                        }
						// A failed lookup is logged and treated as no match, so control falls
						// through to the name-based path.
						ds.Clear();
					}


                    if (ds.IppbxUserWithRoles.Rows.Count > 0)
                    {
                        ClassTrace.TraceVerbose("Refresh", " {0},{1},{2},{3}",
                                ds.IppbxUserWithRoles.Rows[0][0].ToString(),
                                ds.IppbxUserWithRoles.Rows[0][1].ToString(),
                                ds.IppbxUserWithRoles.Rows[0][2].ToString(),
                                ds.IppbxUserWithRoles.Rows[0][3].ToString());

                        // Only the first row supplies the identity and lock state; all rows still
                        // add their roles in the merge loop below.
                        DataSetSecurity.IppbxUserWithRolesRow ipPbxRow = (DataSetSecurity.IppbxUserWithRolesRow)(ds.IppbxUserWithRoles.Rows[0]);
                        m_IpPbxIdentity = SIpPbxIndentity.FromUserId(ipPbxRow.UserID, true);
						m_WindowsUserIsAmbiguous = false;

                        m_bLocked = ipPbxRow.Locked;
						m_bPasswordExpired = false;
                        ClassTrace.TraceInfo("Refresh", "User {0} is an IpPbxUser ({1}).", this.qs.Name, m_IpPbxIdentity.Name);
                    }
                    else
                    {
                        // at this point we got an active directory user which belongs to more than on ippbxuser
                        // or any active directory groub of which the sitewalker user is a member of and which belongs to many ippbxuser

						if (this.m_SelectedIpPbxUserName.Length > 0)
						{
							// Cleared first so the null check after the loop detects that no name
							// matched.
							m_IpPbxIdentity = null;

							dm.fillDataSetWithUsersBySID(ref ds, m_Sid);


							foreach(DataSetSecurity.IpPbxUserNamesRow ipPbxRow in ds.IpPbxUserNames)
							{
								// Case-insensitive comparison: selecting "alice" matches a row
								// named "ALICE".
								if (ipPbxRow.Name.ToLower().Equals(this.m_SelectedIpPbxUserName.ToLower()))
								{
									m_IpPbxIdentity = SIpPbxIndentity.FromUserId(ipPbxRow.UserID, true);
                                    ds.Clear();
                                    // ds is reloaded with the chosen user's roles, so the merge
                                    // loop below reads that user's rows.
                                    dm.fillDataSetWithUserAndRoles(ref ds, m_IpPbxIdentity.IpPbxUserName, true, false);
                                    ClassTrace.TraceInfo("Refresh", "User {0} is an IpPbxUser ({1}).", this.qs.Name, m_IpPbxIdentity.Name);
									m_WindowsUserIsAmbiguous = false;

                                    // Locked is OR-ed in, so a lock already set stays set; an
                                    // empty result adds nothing.
                                    m_bLocked |= ds.IppbxUserWithRoles.FirstOrDefault()?.Locked ?? false;
									break;
								}
							}

							// if no matching user found, throw exception
							if (m_IpPbxIdentity == null)
							{
								// Thrown inside the outer try, so it is traced there and rethrown
								// to the caller.
								throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AccessDenied, SMessageResources.NoPrivilege, m_SelectedIpPbxUserName);
							}
						}
						else
						{
							dm.fillDataSetWithUsersBySID(ref ds, m_Sid);

							// Example: a SID mapped to two IpPbx users gives 2 rows and marks the
							// account ambiguous; a single row is not ambiguous, yet the identity
							// still stays null.
							if (ds.IpPbxUserNames.Rows.Count > 1)
							{
								this.m_WindowsUserIsAmbiguous = true;
							}
							else
							{
								this.m_WindowsUserIsAmbiguous = false;
							}
							ClassTrace.TraceInfo("Refresh", $"{ds.IpPbxUserNames.Rows.Count} users found for account {this.qs.Name}, WindowsUserIsAmbiguous {this.m_WindowsUserIsAmbiguous}");

							this.m_IpPbxIdentity = null;
						}

						// Admin privileges win over ambiguity: the candidate IpPbx users are only
						// traced, and the cleared flag makes CacheKeys and IsWindowsUserAmbiguous
						// treat the account as unambiguous.
						if (this.m_WindowsUserIsAmbiguous && this.m_FoundAdminUser) 
						{
                            ClassTrace.Trace("Refresh", "The windows user {0} is assigned to more than one IpPbx account but The user owns priviliges by its AdminUsers profile. " +
								"The priviliges from the ippx user AdminProfiles will be ignored. The account is not ambiguous", Identity.Name);
							
							if(ClassTrace.TraceSwitch.TraceVerbose) 
							{
								ClassTrace.TraceVerbose("Refresh", "Skipped ippbx users:");
								// Sized at 30 characters per name as a starting capacity; the
								// builder grows when names are longer.
								System.Text.StringBuilder writer =  new System.Text.StringBuilder(ds.IpPbxUserNames.Rows.Count * 30);
								try
								{
									foreach (DataSetSecurity.IpPbxUserNamesRow ipPbxRow in ds.IpPbxUserNames.Rows)
										writer.AppendLine(ipPbxRow.Name);
								}
								catch
								{
									writer.AppendLine("verbose tracing broken");
								}
								STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Verbose, writer.ToString());
							}
							
							m_WindowsUserIsAmbiguous = false;
                        }

                        // The built-in IpPbx role is added only on this name-based path and only
                        // with a resolved, unambiguous identity; a direct match gets its roles
                        // from its rows alone.
                        if (m_IpPbxIdentity != null && !this.m_WindowsUserIsAmbiguous) 
						{
							if (!roles.Contains(BuildInRoles.IpPbx.ToString()))
							{
                                ClassTrace.TraceVerbose(String.Format("User {0} has Role {1}", Identity.Name, BuildInRoles.IpPbx.ToString()));
								roles.Add(BuildInRoles.IpPbx.ToString());
							}
						}
                    }

					// add assigned user roles
					foreach (DataSetSecurity.IppbxUserWithRolesRow rolesRow in ds.IppbxUserWithRoles.Rows)
					{
						// Merges the roles from whatever IppbxUserWithRoles rows the path above
						// left in ds, skipping ones already present.
						if (!roles.Contains(rolesRow.RoleName))
						{
							ClassTrace.TraceVerbose(String.Format("User {0} has Role {1}", Identity.Name, rolesRow.RoleName));
							roles.Add(rolesRow.RoleName);
						}
					}

					// set new roles
					m_RoleNames = roles;
                    // Roles and init time are replaced before the deny check, so they are set even
                    // when access is then denied.
                    m_InitTime = DateTime.Now;

					ds.Clear();

					// Check the following:  1) This wasn't an ippbx user  AND  2) This wasn't an admin user  AND 3) Windows user is ambiguous
                    if(!m_FoundAdminUser && m_IpPbxIdentity == null && !m_WindowsUserIsAmbiguous)
					{
						// Denies an account that is neither an admin user nor resolved to an IpPbx
						// user; an ambiguous account still passes, with no identity.
						throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AccessDenied, SMessageResources.NoPrivilege, qs.Name);
					}
                    else			
					{
                        if (m_IpPbxIdentity != null)
                        {
                            ClassTrace.TraceInfo("Refresh", "User {0} is an IpPbxUser {1}.", this.qs.Name, m_IpPbxIdentity.Name);
                        }
                        else
                        {
                            ClassTrace.TraceInfo("Refresh", "User {0} is not an IpPbxUser.", this.qs.Name);
						}

						if (m_FoundAdminUser)
						{
							if (AdminUserId.HasValue && m_IpPbxIdentity == null && !m_WindowsUserIsAmbiguous)
							{
								// Gives an admin-only account an identity built from AdminUserId;
								// GetIpPbxUserID re-enters lockThis, which the same thread may do,
								// and returns 0 here because m_IpPbxIdentity is still null.
								m_IpPbxIdentity = SIpPbxIndentity.FromAdminUserId(AdminUserId.Value, this.GetIpPbxUserID(), true);
							}
						}
					}
                }
                catch (Exception excp)
                {
                    ClassTrace.TraceException(excp);
                    throw;
                }

                // Reached only without an exception, so a failed Refresh leaves m_Reset set.
                this.m_Reset = false;
            } // Lock
        }
        
        protected override ITokenReference GetUserTokenReference()
        {
            SecurityDataAdapter sd = new SecurityDataAdapter();
            // With an AdminUserId the reference is looked up for that admin and the IpPbx user id;
            // if none exists a new one with a random Guid and empty key is returned, and this
            // method does not store it.
            if (AdminUserId.HasValue)
            {
                var t = sd.GetAdminUserTokenReference(AdminUserId.Value, this.GetIpPbxUserID());
                return t ?? new AdminUserTokenReference()
                {
                    Reference = System.Guid.NewGuid(),
                    AdminUserId = AdminUserId.Value,
                    UserId = GetIpPbxUserID(),
                    Key = new byte[0]					
                };
            }
            else
            {
                // Looked up by IpPbx user id alone, which is 0 when no identity was resolved.
                return sd.GetUserTokenReference(GetIpPbxUserID());
            }
        }

        /// <summary>True when the Windows account was authenticated by the transport (Kerberos/NTLM).</summary>
        public bool CheckIsAuthenticated()
        {
            return qs != null && qs.IsAuthenticated;
        }

        public virtual bool IsWindowsUserAmbiguous
        {
            get
            {
                lock (lockThis)
                {
                    // After Reset the first read re-runs Refresh, which can throw; the lock is
                    // re-entrant, so Refresh taking lockThis again does not block.
                    if (m_Reset)
                        Refresh();

                    return this.m_WindowsUserIsAmbiguous;
                }
            }
        }

        public override int GetIpPbxUserID()
        {
            lock (lockThis)
            {
                // 0 means no IpPbx user was resolved; the getters below return null in the same
                // case.
                if (this.m_IpPbxIdentity == null)
                    return 0;
                else
                    return this.m_IpPbxIdentity.IpPbxUserID;
            }
        }
        public override string GetIpPbxUserName()
        {
            lock (lockThis)
            {
                return this.m_IpPbxIdentity?.IpPbxUserName;
            }
        }
        public override string GetUniquePrincipalName()
        {
            lock (lockThis)
            {
                return this.m_IpPbxIdentity?.UniquePrincipalName;
            }
        }
        public override string GetTenantDomain()
        {
            lock (lockThis)
            {
                return this.m_IpPbxIdentity?.TenantDomain;
            }
        }
        public override string GetAdminProfileName()
        {
            lock (lockThis)
            {
                return this.m_IpPbxIdentity?.AdminProfile;
            }
        }
        public override string GetUserEmailAddress()
        {
            lock (lockThis)
            {
                return this.m_IpPbxIdentity?.UserEmailAddress;
            }
        }
        public override string[] GetPossibleIpPbxUserNames()
        {
            lock (lockThis)
            {
                // Without a SID there is nothing to query; m_Sid is set only by Refresh or the SID
                // property.
                if (m_Sid == null)
                {
                    return new string[0];
                }

                DMSecurity dm = new DMSecurity();
                DataSetSecurity ds = new DataSetSecurity();
                // Queried afresh on every call rather than cached; the array follows the result's
                // row order.
                dm.fillDataSetWithUsersBySID(ref ds, m_Sid);
                string[] ippbxUsers = new string[ds.IpPbxUserNames.Rows.Count];

                int c = 0;

                foreach (DataSetSecurity.IpPbxUserNamesRow ipPbxRow in ds.IpPbxUserNames)
                {
                    ippbxUsers[c++] = ipPbxRow.Name;
                }

                return ippbxUsers;
            }
        }

		/// <summary>
		/// Get the principal of the specified ippbx user (the current user must be assigned to the principal)
		/// </summary>
		public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
		{
            // Null or empty selects nothing, so this principal itself is returned.
            if ((SelectedIpPbxUserName == null) || (SelectedIpPbxUserName.Length == 0))
            {
                return this;
            }
			ClassTrace.TraceInfo("SelectedPrincipal", "({0})", SelectedIpPbxUserName);

			SWindowsPrincipal princ;
            lock (lockThis)
            {
                if (m_SelectedPrincipals.ContainsKey(SelectedIpPbxUserName))
                {
                    princ = m_SelectedPrincipals[SelectedIpPbxUserName];
                }
                else
                {
                    // The constructor runs Refresh, and an unmatched name throws before Add, so a
                    // failed name is never cached.
                    princ = new SWindowsPrincipal(this.qs, SelectedIpPbxUserName);
                    m_SelectedPrincipals.Add(SelectedIpPbxUserName, princ);
                }
            }
            // Checked outside lockThis; an expired cached child reloads through its own Refresh.
            if (princ.IsExpired)
            {
                ClassTrace.TraceInfo("Sub Principal Expired");
                princ.Refresh();
            }

			ClassTrace.TraceInfo("SelectedPrincipal", "done");
			
			return princ;
		}
        public override void Reset()
        {
            this.m_Reset = true;
            this.Expire();

            // Each cached child is reset too; children stay in the dictionary and reload on their
            // next refresh.
            foreach (SWindowsPrincipal principal in this.m_SelectedPrincipals.Values)
            {
                principal.Reset();
            }
        }

        #region SPrincipal Members

        public string SID
        {
            get
            {
                // Resolves the SID lazily when Refresh has not set it, with the same Null SID
                // fallback; returns null when the name cannot target a SecurityIdentifier.
                if (this.m_Sid != null)
                {
                    return this.m_Sid.ToString();
                }
                else
                {
                    NTAccount ntAcct = new NTAccount(this.qs.Name);
                    if (ntAcct.IsValidTargetType(typeof(SecurityIdentifier)))
                    {
                        try
                        {
                            this.m_Sid = (SecurityIdentifier)ntAcct.Translate(typeof(SecurityIdentifier));
                        }
                        catch (System.Exception)
                        {
                            ClassTrace.TraceVerbose("Refresh", "Using NullSid");
                            // use Null Sid
                            this.m_Sid = new SecurityIdentifier("S-1-0-0");
                        }
                        return this.m_Sid.ToString();
                    }
                    return null;
                }
            }
        }

        internal override List<string> CacheKeys
        {
            get
            {
                // An ambiguous account returns no keys at all, not even the base ones.
                if (m_WindowsUserIsAmbiguous)
                {
                    return new List<string>();
                }
                else
                {
                    // Reading SID here may resolve and store m_Sid as a side effect.
                    List<string> l = base.CacheKeys;
                    if (!String.IsNullOrEmpty(this.SID))
                    {
                        l.Add(this.SID);
                    }
                    return l;
                }
            }
        }
        #endregion
    }
}
