namespace RenviLix.Security
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IdentityModel.Tokens;
	using System.Linq;
	using System.Security.Claims;
	using System.Security.Principal;
	using IpPbx.Configuration.Controller;
	using IpPbx.Configuration.Controller.Adapter;
	using IpPbx.Configuration.Controller.Model;
	using IpPbx.Configuration.Model.Entities;
	using IpPbx.Utility;
	using SWConfigDataLib.Datamanager;
	using SWConfigDataSharedLib.Config;
	using SWConfigDataSharedLib.Exceptions;
	using RenviLix.CallFlowFileServices;
	using RenviLix.Extensions;
	using RenviLix.Security.OpenIdConnect;
	using RenviLix.Server;
	using RenviLix.Server.UserSync;
	using static SWConfigDataLib.Datamanager.DataSetSecurity;

	/// <summary>
	/// The federated principal. This class wraps a claims principal created by WIF based on an incoming token.
	/// </summary>
	public class SFederatedPrincipal : SPrincipal
	{
		/// <summary>
		/// The known tokens with their expiration dates (UTC).
		/// </summary>
		private ConcurrentDictionary<string, DateTime> tokenHashes = new ConcurrentDictionary<string, DateTime>();

		/// <summary>
		/// The claims principal.
		/// </summary>
		private ClaimsPrincipal claimsPrincipal;

		/// <summary>
		/// The original name.
		/// </summary>
		private string originalName;

		/// <summary>
		/// Initializes a new instance of the <see cref="SFederatedPrincipal"/> class.
		/// </summary>
		/// <param name="claimsPrincipal">The claims principal.</param>
		/// <param name="encodedToken">Is the encoded token as issuesd by the IP PBX CDS STS.</param>
		public SFederatedPrincipal(ClaimsPrincipal claimsPrincipal, string encodedToken)
			: base(claimsPrincipal.Identities.FirstOrDefault(x => x.Name != null))
		{
			// Only the name is traced; the encoded token is masked so it never reaches the trace
			// output.
			ClassTrace.TraceInfo(string.Format("SFederatedPrincipal({0},****", claimsPrincipal.Identity.Name));

			this.claimsPrincipal = claimsPrincipal;
			this.originalName = claimsPrincipal.Identity.Name;

			// Throws if the token carries no "exp" claim, so such a principal is never
			// constructed. The parsed value below is treated as ticks and is not used further.
			var ex = claimsPrincipal.FindFirst("exp").Value;

			DateTime expiresOnLocalTime = new DateTime(long.Parse(ex));

			// Runs the full validation once at construction, so a token that fails any licence,
			// lock or expiry check never yields a principal.
			this.Refresh(claimsPrincipal, encodedToken);
		}

		public ClaimsPrincipal ClaimsPrincipal { get => this.claimsPrincipal; }

		public string ObjectIdentifier
		{
			get
			{
				string tenantID;
				FederationEndpointType objectIdentifierOrigin;

				return OpenIdValidation.GetOid(
					this.claimsPrincipal, out tenantID, out objectIdentifierOrigin);
			}
		}

		/// <summary>
		/// True only when an "IsUser" claim parses as true; a missing or unparsable claim means
		/// false, so the federated-identity lookup and licence checks apply.
		/// </summary>
		private bool TokenIsUser => bool.TryParse(
			this.claimsPrincipal.Claims.Where(x => x.Type == "IsUser").Select(x => x.Value).FirstOrDefault(),
			out bool isUser) && isUser;

		public int? TokenAdminUserId
		{
			get
			{
				var claimValue = this.claimsPrincipal.Claims
				  .Where(x => x.Type == "AdminUserId")
				  .Select(x => x.Value)
				  .FirstOrDefault();
				int adminUserId;
				if (int.TryParse(claimValue, out adminUserId))
				{
					return adminUserId;
				}

				return null;
			}
		}

		/// <summary>
		/// Refreshes this instance.
		/// </summary>
		/// <param name="claimsPrincipal">new claims principal</param>
		/// <param name="encodedToken">Is the encoded token as issuesd by the IP PBX CDS STS.</param>
		public void Refresh(ClaimsPrincipal claimsPrincipal, string encodedToken)
		{
			ClassTrace.TraceVerbose("Refresh", "(): {0}", this.Identity.Name);

			this.claimsPrincipal = claimsPrincipal;

			string name = this.Identity.Name;
			// The prefix is stripped case-insensitively, so "IPPBX:alice" and "ippbx:alice" both
			// become "alice" for the role lookup.
			if (name.StartsWith("ippbx:", StringComparison.InvariantCultureIgnoreCase))
			{
				name = name.Substring("ippbx:".Length);
			}

			FederationDataAdapter federationAdapter = new FederationDataAdapter();
			string objectIdentifier;
			FederationEndpointType objectIdentifierOrigin;
			objectIdentifier = OpenIdValidation.GetOid(
				claimsPrincipal, out string entraTenantID, out objectIdentifierOrigin);
			// Tokens flagged as user tokens skip the federated-identity table, so the user id
			// stays 0 and the user is resolved by name further down.
			int ippbxuserID = this.TokenIsUser ? 0 : federationAdapter.GetFederatedIdentityUserId(OpenIdValidation.FederationEndpointType, objectIdentifier);

			if (!string.IsNullOrEmpty(objectIdentifier) && ippbxuserID == 0)
			{
				// Only Entra ID object identifiers trigger an import; for other origins an unknown
				// oid leaves the user id at 0.
				if (objectIdentifierOrigin == FederationEndpointType.AzureEntraID)
				{
					// Look up by  oid  - This could be time-consuming operatation - it can delay several login-attempts.
					FederatedIdentityImporter.LookUpOid("Login: " + objectIdentifier, objectIdentifier);

					// The mapping is read again because the import above may have added the oid;
					// if it still finds nothing the id stays 0.
					ippbxuserID = federationAdapter.GetFederatedIdentityUserId(OpenIdValidation.FederationEndpointType, objectIdentifier);

					ClassTrace.Trace(nameof(Refresh), $"Oid {objectIdentifier} unknown. LookUp => {ippbxuserID}");
				}
			}

			SIpPbxIndentity userIdentity = null;

			if (ippbxuserID != 0)
			{
				userIdentity = SIpPbxIndentity.FromUserId(ippbxuserID, true);

				ClassTrace.TraceInfo(nameof(Refresh), $@"Oid {objectIdentifier} assigned to user {name}");

				// User tokens pass even when federated login is disabled for the user; only
				// external tokens are rejected here.
				if (!userIdentity.IsFederatedLoginAllowed && !this.TokenIsUser)
				{
					ClassTrace.TraceWarning(nameof(Refresh), $@"User {name} is not allowed to login with federated login. Check user configuration.");
					string errDetail1 = userIdentity.IpPbxUserName;
					ippbxuserID = 0;
					userIdentity = null;
					name = null;
					throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityLoginInvalidFederation,
						new object[] { errDetail1 });
				}

				// Licence checks depend on server type: this branch covers servers that are
				// neither SBC nor Active, the next covers SBC, and Active servers skip both.
				if (LicenseManager.ServerType != ServerType.SBC && LicenseManager.ServerType != ServerType.Active
					&& !this.TokenIsUser)
				{
					// Check user login license cloud
					if (!Server.Licensing.CloudLicenseBroker.Get().IsFederatedAuthenticationInProfile(userIdentity.FeatureProfileGlobalId)
					&& !federationAdapter.IsUserAddOnFeatureAssigned(userIdentity.IpPbxUserID, FeatureListBase.SCLUserFeatureFederatedAuth))
					{
						ClassTrace.TraceWarning(nameof(Refresh), $@"User {name} is not licensed to login with federated login. Check user configuration.");
						string errDetail1 = userIdentity.IpPbxUserName;
						ippbxuserID = 0;
						userIdentity = null;
						name = null;
						throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityLoginNotLicensedForFederation,
							new object[] { errDetail1 });
					}
				}

				// On an SBC only the feature profile counts; an add-on assignment alone is not
				// enough.
				if (LicenseManager.ServerType == ServerType.SBC && !this.TokenIsUser)
				{
					// Check user login license SBC
					if (!federationAdapter.IsFeatureAssignedByProfile(userIdentity.IpPbxUserID, FeatureListBase.SCLUserFeatureFederatedAuth))
					{
						ClassTrace.TraceWarning(nameof(Refresh), $@"User {name} is not licensed to login with federated login. Check user and feature profile configuration.");
						string errDetail1 = userIdentity.IpPbxUserName;
						ippbxuserID = 0;
						userIdentity = null;
						name = null;
						throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityLoginNotLicensedForFederation,
							new object[] { errDetail1 });
					}
				}

				// change username
				name = userIdentity.Name;
			}

			// Expiry is checked before roles are loaded, so an expired token fails without
			// touching the security data set.
			this.CheckAccessTokenExpirationAndSetTokenHash(claimsPrincipal, encodedToken);

			List<string> roleNames = new List<string>();
			DMSecurity security = new DMSecurity();
			DataSetSecurity ds = new DataSetSecurity();

			if (this.TokenIsUser || userIdentity != null)
			{
				// From here on the name is the local user name, not the token name, after the
				// reassignment above.
				security.fillDataSetWithUserAndRoles(ref ds, name, false, false);

				if (ds.IppbxUserWithRoles.Rows.Count == 0)
				{
					throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityUserNotFound, new object[] { name });
				}

				// The query returns one row per role, so lock state and user id come from the
				// first row and each row adds one role name.
				IppbxUserWithRolesRow row = (IppbxUserWithRolesRow)ds.IppbxUserWithRoles.Rows[0];
				foreach (IppbxUserWithRolesRow ippbxuserRolesRow in ds.IppbxUserWithRoles.Rows)
				{
					roleNames.Add(ippbxuserRolesRow.RoleName);
				}

				this.m_bPasswordExpired = false;
				this.m_bLocked = row.Locked;
				if (this.m_bLocked)
				{
					ClassTrace.TraceWarning(nameof(Refresh), @"{0} is locked", name);
					throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityNoAccess,
						SMessageResources.SecurityAccountIsLocked, new object[] { name });
				}

				// Reuses the identity resolved by oid when there is one; user tokens resolve by
				// the row's user id.
				this.principal = userIdentity ?? SIpPbxIndentity.FromUserId(row.UserID, true);
			}

			// the federation applicaiton can set a role as admin profile is with user-id or without
			// on admin profile is set - admin profile is preferd
			if (this.TokenAdminUserId.HasValue)
			{
				var adminUserIdentity = SIpPbxIndentity.FromAdminUserId(this.TokenAdminUserId.Value, this.GetIpPbxUserID(), true);
				if (adminUserIdentity != null)
				{
					roleNames.AddRange(GetRoleListFromAdminProfile(adminUserIdentity.AdminProfile, this.Identity));

					if (this.principal is SIpPbxIndentity pbxIndentity)
					{
						pbxIndentity.IpPbxAdminUserID = this.TokenAdminUserId.Value;
					}
					else
					{
						this.principal = adminUserIdentity;
					}
				}
			}

			// A principal that is still the GenericIdentity from the base class means neither a
			// user nor an admin was resolved, which counts as not found.
			if (this.principal == null || this.principal is GenericIdentity)
			{
				throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityUserNotFound, new object[] { name });
			}

			// User roles and admin-profile roles can overlap, so duplicates are dropped before
			// building the collection.
			roleNames = roleNames.Distinct().ToList();

			StringCollection newRoleNames = new StringCollection();
			roleNames.ForEach(x =>
			{
				newRoleNames.Add(x);
				ClassTrace.TraceVerbose(nameof(Refresh), "User " + this.Identity.Name + " has Role " + x);
				return;
			});

			this.m_RoleNames = newRoleNames;

			// check whether user's personal password can be changed
			var issuer = this.claimsPrincipal.Claims
				.Where(x => x.Type == "iss")
				.Select(x => x.Value).FirstOrDefault();

			// True when the CSOP claim is true, or when the issuer is anything other than
			// "IpPbxCDS". Tokens from that issuer therefore need an explicit CSOP claim.
			this.CanSetOwnPassword = bool.TryParse(this.claimsPrincipal.Claims.Where(x => x.Type == "CSOP").Select(x => x.Value).FirstOrDefault(), out bool csop) && csop || !"IpPbxCDS".Equals(issuer);
			ClassTrace.TraceVerbose(nameof(Refresh), $@"{this.Identity.Name} CanSetOwnPassword: { this.CanSetOwnPassword }");

			this.claimsPrincipal = claimsPrincipal;

			// Local time stamp for the base class's own expiry handling.
			this.m_InitTime = DateTime.Now;

			ClassTrace.TraceVerbose(nameof(Refresh), "{0} is authenticated successfully", this.principal.Name);
		}

		/// <summary>
		/// Check for token expiration dates and store hash of token
		/// </summary>
		/// <param name="principal">claims principal object</param>
		/// <param name="encodedToken">Signature of token will be used as hash</param>
		private void CheckAccessTokenExpirationAndSetTokenHash(ClaimsPrincipal principal, string encodedToken)
		{
			// The parameterless Refresh passes null here, so a refresh never adds or updates a
			// token entry.
			if (string.IsNullOrEmpty(encodedToken))
			{
				return;
			}

			// could be itn first format or int second format
			// expiration date and time epoch
			var expirationTimeString =
				principal.Claims
				.Where(x => x.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/expiration")
				.Select(x => x.Value).FirstOrDefault();

			// The WIF expiration claim wins; the JWT "exp" claim is the fallback.
			if (string.IsNullOrEmpty(expirationTimeString))
			{
				expirationTimeString = principal.Claims
					.Where(x => x.Type == "exp")
					.Select(x => x.Value).FirstOrDefault();
			}

			if (!string.IsNullOrEmpty(expirationTimeString))
			{
				// Parsed as Unix seconds in an int, so values past 2038 fail to parse and the
				// token is stored without an expiry entry. Example: 1700000000 gives 2023-11-14
				// 22:13:20 UTC.
				if (int.TryParse(expirationTimeString, out int expirationTimeInSeconds))
				{
					var expirationDateUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
					expirationDateUTC = expirationDateUTC.AddSeconds(expirationTimeInSeconds);

					// validate token expiration date
					if (expirationDateUTC < DateTime.UtcNow)
					{
						ClassTrace.TraceInfo(nameof(Refresh), "token expired {0}", expirationDateUTC.ToString());
						throw new SSecurityAccessException(
							SSecurityAccessException.AccessErr.SecurityBad,
							SMessageResources.SecurityUserTokenHasExpired, this.Identity.Name);
					}

					ClassTrace.TraceVerbose(
						nameof(Refresh), $"user: {this.Identity.Name}, token expiration UTC: {expirationDateUTC.ToLongTimeString()}");

					// Keyed by the full encoded token; presenting the same token again overwrites
					// its expiry rather than adding an entry.
					this.tokenHashes[encodedToken] = expirationDateUTC;
				}
				else
				{
					ClassTrace.TraceError(
						nameof(Refresh),
						$"user: {this.Identity.Name}, claims principal expiration date can not be parsed {expirationTimeString}");
						return;
				}
			}
			else
			{
				ClassTrace.TraceError(
					nameof(Refresh),
					$"user: {this.Identity.Name}, claims principal has no expiration date: Claims: {string.Join(", ", claimsPrincipal.Claims.Select(x => x.Type))}");
			}
		}



		/// <summary>
		/// Gets the role list from admin profile.
		/// </summary>
		/// <param name="profileName">Name of the profile.</param>
		/// <param name="identity">The identity.</param>
		/// <returns>A List</returns>
		private static List<string> GetRoleListFromAdminProfile(string profileName, IIdentity identity)
		{
			LoginDataAdapter loginDataAdapter = new LoginDataAdapter();
			AdminProfile adminProfile = loginDataAdapter.GetAdminProfile(profileName);

			if (adminProfile == null)
			{
				ClassTrace.TraceError(nameof(Refresh), "Admin profile: '" + profileName + "' of authenticated user '" + identity.Name + "' not found. User is autheticated but has no roles.");

				return new List<string>();
			}

			ClassTrace.TraceInfo(nameof(Refresh), "Admin profile: '" + profileName + "' of authenticated user '" + identity.Name + "' found.");

			return adminProfile.AdminProfileEntries.Select(x => x.APIRoleName).ToList();
		}

		/// <summary>
		/// Gets the ip PBX user ID.
		/// </summary>
		/// <returns>An int</returns>
		public override int GetIpPbxUserID()
		{
			if (this.principal is SIpPbxIndentity spbb)
			{
				return spbb.IpPbxUserID;
			}

			return 0;
		}


		/// <summary>
		/// Refreshes this instance.
		/// </summary>
		public override void Refresh()
		{
			this.Refresh(this.claimsPrincipal, null);
		}

		/// <summary>
		/// Resets this instance.
		/// </summary>
		public override void Reset()
		{
			this.Expire();
		}

		/// <summary>
		/// Gets the user token reference.
		/// </summary>
		/// <returns>An IUSerTokenReference</returns>
		/// <exception cref="SSecurityAccessException">IP PBX.Security.UserIsNotAuthorized: Security - The user is not authorized to perform this action. Please verify account information</exception>
		[AlwaysShownInternalTrace]
		protected override ITokenReference GetUserTokenReference()
		{
			var adapter = new SecurityDataAdapter();
			if (this.TokenAdminUserId.HasValue)
			{
				var tokenReference = adapter.GetAdminUserTokenReference(this.TokenAdminUserId.Value, this.GetIpPbxUserID());
				if (tokenReference == null)
				{
					tokenReference = new AdminUserTokenReference()
					{
						Reference = Guid.NewGuid(),
						AdminUserId = this.TokenAdminUserId.Value,
						UserId = this.GetIpPbxUserID(),

						Key = new byte[0],
					};
				}

				return tokenReference;
			}
			else
			{
				return adapter.GetUserTokenReference(this.GetIpPbxUserID());
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is expired.
		/// </summary>
		/// <value>
		/// It is true if token has expired
		/// </value>
		public override bool IsExpired
		{
			get
			{
				if (base.IsExpired)
				{
					return true;
				}

				// if no token hashes are there, but
				if (this.tokenHashes.IsEmpty)
				{
					return true;
				}

				// One expired token is enough to mark the whole principal expired, even if newer
				// tokens are still valid.
				return this.tokenHashes.Values.Any(x => x < DateTime.UtcNow);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is token new or expired.
		/// </summary>
		/// <param name="encodedToken">Token to be checked</param>
		/// <returns>False is token exists already and is not expired</returns>
		[AlwaysShownInternalTrace]
		public bool IsTokenNewOrExpired(string encodedToken)
		{
			// Prunes expired entries first, so an expired token is reported below as new rather
			// than found.
			var expiredHashes = this.tokenHashes.Where(x => x.Value < DateTime.UtcNow).Select(x => x.Key).ToList();

			expiredHashes.ForEach(x =>
			{
				this.tokenHashes.TryRemove(x, out DateTime dummy);
			});

			if (expiredHashes.Count > 0)
			{
				ClassTrace.TraceInfo(
					nameof(this.IsTokenNewOrExpired), $"Removed {expiredHashes.Count} expired token hashes from {this.principal.Name}. {this.tokenHashes.Count} left.", expiredHashes.Count);
			}

			if (!this.tokenHashes.TryGetValue(encodedToken, out DateTime value))
			{
				ClassTrace.TraceInfo(nameof(this.IsTokenNewOrExpired), $"New Token for {this.principal.Name}. Returning true");
				return true;
			}

			ClassTrace.TraceInfo(nameof(this.IsTokenNewOrExpired), $"Expiration in {value - DateTime.UtcNow} for token from {this.principal.Name}");
			return value < DateTime.UtcNow;
		}

		/// <summary>
		/// Gets the user name as determined by web service STS
		/// May differ from Identity.Name => e.g.: user01@tenant.onmicrosoft.com
		/// </summary>
		public override string GetIpPbxUserName() => this.principal.Name;

		/// <summary>
		/// Gets a unique name per external token.
		/// </summary>
		/// <returns></returns>
		public override string GetUniquePrincipalName()
		{
			if (this.principal is SIpPbxIndentity pbxIdentity)
			{
				return pbxIdentity.UniquePrincipalName;
			}

			return null;
		}

		public override string GetTenantDomain()
		{
			if (this.principal is SIpPbxIndentity pbxIdentity)
			{
				return pbxIdentity.TenantDomain;
			}

			return null;
		}

		/// <summary>
		/// Gets the name of the admin profile.
		/// </summary>
		/// <returns>A string</returns>
		public override string GetAdminProfileName()
		{
			if (this.principal is SIpPbxIndentity pbxIdentity)
			{
				return pbxIdentity.AdminProfile;
			}

			return null;
		}

		public override string GetUserEmailAddress()
		{
			if (this.principal is SIpPbxIndentity pbxIdentity)
			{
				return pbxIdentity.UserEmailAddress;
			}

			return null;
		}

		/// <summary>
		/// Gets the possible ip PBX user names.
		/// </summary>
		/// <returns>An array of string</returns>
		public override string[] GetPossibleIpPbxUserNames()
		{
			return new[] { this.GetIpPbxUserName() };
		}

		/// <summary>
		/// SelectedPrincipal method of derived class is called
		/// </summary>
		/// <param name="SelectedIpPbxUserName">Name of the selected ip PBX user.</param>
		/// <returns>An SPrincipal</returns>
		public override SPrincipal SelectedPrincipal(string SelectedIpPbxUserName)
		{
			return this;
		}

		internal override List<string> CacheKeys
		{
			get
			{
				var result = base.CacheKeys;
				// Cache keys are lowercased, so lookups by oid or name ignore case.
				if (!string.IsNullOrEmpty(this.ObjectIdentifier))
				{
					result.Add(this.ObjectIdentifier.ToLowerInvariant());
				}

				if (!string.IsNullOrEmpty(this.originalName))
				{
					// Admin tokens are not cached under the token name, so one admin name cannot
					// map to several admin principals.
					if (!this.TokenAdminUserId.HasValue)
					{
						// only for non admins
						result.Add(this.originalName.ToLowerInvariant());
					}
				}

				return result.Distinct().ToList();
			}
		}

		public bool IsExternalToken
		{
			get
			{
				var firstClaim = this.claimsPrincipal.Claims.FirstOrDefault();
				if (null == firstClaim)
				{
					return false;
				}

				// Only the first claim's issuer decides; tokens from the two local issuers count
				// as internal.
				if (firstClaim.Issuer.Equals("IpPbxCDS", StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}

				if (firstClaim.Issuer.Equals("PowerCloud.STS", StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}

				return true;
			}
		}

	}
}
