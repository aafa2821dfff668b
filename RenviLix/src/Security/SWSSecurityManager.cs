namespace RenviLix.Security
{
    using System;
    using System.IdentityModel.Tokens.Jwt;
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using IpPbx.Configuration.Controller.Adapter;
    using IpPbx.Configuration.Controller.Model;
    using Microsoft.IdentityModel.Tokens;
    using SWConfigDataLib.Datamanager;
    using SWConfigDataSharedLib.Exceptions;
    using SWConfigDataSharedLib.Tracing;
    using RenviLix.Security.OpenIdConnect;

    /// <summary>
    /// Access checks of the service operations against the principal of the calling client, and the
    /// tokens the data store issues: access tokens (JWT of the issuer "IpPbxCDS", signed with the STS
    /// certificate) and refresh tokens (JWT signed with the key of the user's token reference, so that
    /// deleting the reference revokes them).
    /// </summary>
    public static class SWSSecurityManager
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.WebServiceBase, typeof(SWSSecurityManager));

        /// <summary>Issuer of the data store's own tokens.</summary>
        public const string Issuer = "IpPbxCDS";

        /// <summary>Issuer of the tokens the cloud issues for this instance.</summary>
        public const string PowerCloudIssuer = "PowerCloud.STS";

        /// <summary>Key of the message property in which the authentication managers hand on the principal.</summary>
        public const string PrincipalProperty = "Principal";

        internal const string ClaimIsUser = "IsUser";
        internal const string ClaimUserId = "UserId";
        internal const string ClaimAdminUserId = "AdminUserId";
        internal const string ClaimCanSetOwnPassword = "CSOP";
        internal const string ClaimAccessTokenType = "AccessTokenType";
        internal const string ClaimReference = "ref";

        /// <summary>Size of the refresh token keys; the key column holds this many bytes.</summary>
        private const int RefreshKeySize = 77;

        public static TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

        /// <summary>Lifetime of first factor tokens, which only allow to send the second factor.</summary>
        public static TimeSpan FirstFactorTokenLifetime { get; set; } = TimeSpan.FromMinutes(5);

        public static TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);

        #region Principal of the caller

        /// <summary>
        /// The principal of the calling client: the thread's principal when it is one of ours, else the one
        /// the authentication manager stored in the message, else the one the user name validator cached for
        /// the identity of the security context (a Windows identity gets its Windows principal).
        /// </summary>
        public static SPrincipal GetCurrentPrincipal()
        {
            if (Thread.CurrentPrincipal is SPrincipal threadPrincipal)
            {
                return threadPrincipal;
            }

            OperationContext context = OperationContext.Current;
            if (context != null)
            {
                if (context.IncomingMessageProperties.TryGetValue(PrincipalProperty, out object property) && property is SPrincipal messagePrincipal)
                {
                    return messagePrincipal;
                }

                ServiceSecurityContext securityContext = context.ServiceSecurityContext;
                IIdentity identity = securityContext?.PrimaryIdentity;
                if (identity != null && identity.IsAuthenticated)
                {
                    if (identity is WindowsIdentity windowsIdentity)
                    {
                        return SPrincipal.GetWindowsPrincipal(new WindowsPrincipal(windowsIdentity));
                    }

                    SPrincipal cached = SLoginManager.GetCachedPrincipal(identity);
                    if (cached != null)
                    {
                        return cached;
                    }
                }
            }

            ClassTrace.TraceWarning(nameof(GetCurrentPrincipal), "No authenticated principal");
            throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.AccessDenied);
        }

        public static string GetCurrentPrincipalName()
        {
            return GetCurrentPrincipal().Identity?.Name;
        }

        public static int GetCurrentIpPbxUserID()
        {
            return GetCurrentPrincipal().GetIpPbxUserID();
        }

        public static string GetCurrentIpPbxUserName()
        {
            return GetCurrentPrincipal().GetIpPbxUserName();
        }

        public static string[] GetCurrentPossibleIpPbxUserNames()
        {
            return GetCurrentPrincipal().GetPossibleIpPbxUserNames();
        }

        /// <summary>
        /// Passes when the caller has at least one of the roles; a locked caller or one without any of them
        /// gets an access exception.
        /// </summary>
        public static void AssertCallingPrincipalRole(params BuildInRoles[] roles)
        {
            SPrincipal principal = GetCurrentPrincipal();
            if (principal.Locked)
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.UserLocked, SMessageResources.SecurityAccountIsLocked, principal.Identity?.Name);
            }

            if (roles != null && roles.Any(role => principal.IsInRole(role.ToString())))
            {
                return;
            }

            ClassTrace.TraceWarning(nameof(AssertCallingPrincipalRole), "{0} has none of the roles {1}", principal.Identity?.Name,
                roles == null ? "" : string.Join(", ", roles));
            throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NotAuthorized, SMessageResources.NoPrivilege, principal.Identity?.Name);
        }

        /// <summary>
        /// Passes when the caller's security level reaches the level the changed entity requires.
        /// </summary>
        public static void CheckForSecurityLevel(int requiredSecurityLevel)
        {
            SPrincipal principal = GetCurrentPrincipal();
            if (principal.SecurityLevel < requiredSecurityLevel)
            {
                ClassTrace.TraceWarning(nameof(CheckForSecurityLevel), "{0}: level {1} below {2}", principal.Identity?.Name, principal.SecurityLevel, requiredSecurityLevel);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.ACCESSMINLEVEL, SMessageResources.SE_ACCESSMINLEVEL, requiredSecurityLevel);
            }
        }

        #endregion

        #region Access tokens

        public static string GetSecurityToken(SPrincipal principal)
        {
            return GetSecurityToken(principal, AccessTokenType.Default);
        }

        /// <summary>
        /// An access token for the principal: its user (or the account name of an administrator without
        /// user), user id, administrator id and whether it may set its own password.
        /// </summary>
        public static string GetSecurityToken(SPrincipal principal, AccessTokenType tokenType)
        {
            // Without an STS certificate the monthly keys of the installation sign the token.
            SigningCredentials credentials = StsCertCredentials.GetSigningCredentials() ?? STSCredentials.GetSigningCredentials(DateTime.Now);

            int userId = principal.GetIpPbxUserID();
            var identity = new ClaimsIdentity();
            identity.AddClaim(new Claim(JwtRegisteredClaimNames.UniqueName, userId != 0 ? principal.GetIpPbxUserName() : principal.Identity.Name));
            identity.AddClaim(new Claim(ClaimUserId, userId.ToString()));
            identity.AddClaim(new Claim(ClaimIsUser, (userId != 0).ToString()));
            int? adminUserId = GetAdminUserId(principal);
            if (adminUserId.HasValue)
            {
                identity.AddClaim(new Claim(ClaimAdminUserId, adminUserId.Value.ToString()));
            }
            identity.AddClaim(new Claim(ClaimCanSetOwnPassword, principal.CanSetOwnPassword.ToString()));
            identity.AddClaim(new Claim(ClaimAccessTokenType, tokenType.ToString()));

            DateTime now = DateTime.UtcNow;
            var handler = new JwtSecurityTokenHandler();
            JwtSecurityToken token = handler.CreateJwtSecurityToken(Issuer, null, identity, now,
                now + (tokenType == AccessTokenType.Default ? AccessTokenLifetime : FirstFactorTokenLifetime), now, credentials);
            ClassTrace.TraceVerbose(nameof(GetSecurityToken), "{0} ({1}) until {2}", principal.Identity?.Name, tokenType, token.ValidTo);
            return handler.WriteToken(token);
        }

        private static int? GetAdminUserId(SPrincipal principal)
        {
            switch (principal)
            {
                case SWindowsPrincipal windowsPrincipal:
                    return windowsPrincipal.AdminUserId;
                case SFederatedPrincipal federatedPrincipal:
                    return federatedPrincipal.TokenAdminUserId;
                case SRefreshTokenPrincipal refreshTokenPrincipal:
                    return refreshTokenPrincipal.AdminUserId != 0 ? refreshTokenPrincipal.AdminUserId : (int?)null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The claims of a token of this data store or of the cloud (validated with the STS key), or of the
        /// configured identity provider. Tokens that only stand for a first factor are refused.
        /// </summary>
        public static ClaimsPrincipal GetClaimsPrincipal(string userName, string encodedToken, SPrincipal existingPrincipal = null)
        {
            ClassTrace.TraceVerbose(nameof(GetClaimsPrincipal), "({0}, cached: {1})", userName, existingPrincipal != null);
            ClaimsPrincipal claimsPrincipal = ValidateToken(encodedToken, out JwtSecurityToken token);
            string tokenType = token.Claims.Where(x => x.Type == ClaimAccessTokenType).Select(x => x.Value).FirstOrDefault();
            if (tokenType != null && tokenType != AccessTokenType.Default.ToString())
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.Not2FA, SMessageResources.MsgAuthInvalidToken);
            }
            return claimsPrincipal;
        }

        internal static ClaimsPrincipal ValidateToken(string encodedToken, out JwtSecurityToken token)
        {
            var handler = new JwtSecurityTokenHandler();
            token = handler.ReadJwtToken(encodedToken);
            try
            {
                if (Issuer.Equals(token.Issuer) || PowerCloudIssuer.Equals(token.Issuer))
                {
                    SecurityKey key = StsCertCredentials.GetValidationJsonWebKey();
                    var parameters = new TokenValidationParameters
                    {
                        ValidIssuers = new[] { Issuer, PowerCloudIssuer },
                        ValidateAudience = false,
                        // without an STS certificate: the monthly keys (see STSCredentials)
                        IssuerSigningKeys = key != null ? new[] { key } : STSCredentials.GetValidationKeys(DateTime.Now),
                    };
                    return handler.ValidateToken(encodedToken, parameters, out _);
                }

                ClaimsPrincipal external = OpenIdValidation.ValidateToken(handler, encodedToken);
                if (external == null)
                {
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.MsgAuthInvalidToken);
                }
                return external;
            }
            catch (SecurityTokenExpiredException ex)
            {
                ClassTrace.TraceInfo(nameof(ValidateToken), "Token expired: {0}", ex.Message);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.MsgAuthJwtTokenExpired);
            }
            catch (SecurityTokenException ex)
            {
                ClassTrace.TraceWarning(nameof(ValidateToken), "Token not valid: {0}", ex.Message);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.MsgAuthInvalidJwtToken);
            }
        }

        #endregion

        #region Refresh tokens

        public static string GetSecurityRefreshToken(SPrincipal principal)
        {
            return principal.GetSecurityRefreshToken();
        }

        /// <summary>
        /// A refresh token bound to the token reference: signed with the reference's key (created and
        /// stored on first use). No reference, no refresh token.
        /// </summary>
        public static string GetSecurityRefreshToken(ITokenReference reference, bool canSetOwnPassword)
        {
            if (reference == null)
            {
                return null;
            }

            if (reference.Key == null || reference.Key.Length != RefreshKeySize)
            {
                byte[] key = new byte[RefreshKeySize];
                using (var random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(key);
                }
                reference.Key = key;
                new SecurityDataAdapter().PutTokenReference(reference);
            }

            var identity = new ClaimsIdentity();
            identity.AddClaim(new Claim(ClaimReference, reference.Reference.ToString()));
            identity.AddClaim(new Claim(ClaimCanSetOwnPassword, canSetOwnPassword.ToString()));
            if (reference is AdminUserTokenReference adminReference)
            {
                identity.AddClaim(new Claim(ClaimAdminUserId, adminReference.AdminUserId.ToString()));
            }

            DateTime now = DateTime.UtcNow;
            var handler = new JwtSecurityTokenHandler();
            var credentials = new SigningCredentials(new SymmetricSecurityKey(reference.Key), SecurityAlgorithms.HmacSha256);
            return handler.WriteToken(handler.CreateJwtSecurityToken(Issuer, null, identity, now, now + RefreshTokenLifetime, now, credentials));
        }

        /// <summary>
        /// Validates a refresh token against its token reference and gives the user and administrator it
        /// stands for. The administrator id is set before the checks, so also for an expired token.
        /// </summary>
        public static void CheckClaimsPrincipalByRefreshToken(string token, out int userId, out string username, out int adminUserId, out bool isRefreshTokenFromAdmin)
        {
            var handler = new JwtSecurityTokenHandler();
            JwtSecurityToken jwt = handler.ReadJwtToken(token);
            int.TryParse(jwt.Claims.Where(x => x.Type == ClaimAdminUserId).Select(x => x.Value).FirstOrDefault(), out adminUserId);
            bool.TryParse(jwt.Claims.Where(x => x.Type == ClaimCanSetOwnPassword).Select(x => x.Value).FirstOrDefault(), out isRefreshTokenFromAdmin);
            userId = 0;
            username = null;

            if (!Guid.TryParse(jwt.Claims.Where(x => x.Type == ClaimReference).Select(x => x.Value).FirstOrDefault(), out Guid referenceId))
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.MsgAuthInvalidToken);
            }

            var adapter = new SecurityDataAdapter();
            ITokenReference reference = adapter.GetUserTokenReference(referenceId);
            if (reference == null || reference.Key == null || reference.Key.Length == 0)
            {
                // The reference was deleted (password change, revocation): the token is void.
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.MsgAuthInvalidToken);
            }

            try
            {
                handler.ValidateToken(token, new TokenValidationParameters
                {
                    ValidIssuer = Issuer,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(reference.Key),
                }, out _);
            }
            catch (SecurityTokenExpiredException)
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.MsgAuthJwtTokenExpired);
            }
            catch (SecurityTokenException ex)
            {
                ClassTrace.TraceWarning(nameof(CheckClaimsPrincipalByRefreshToken), "Refresh token not valid: {0}", ex.Message);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, SMessageResources.MsgAuthInvalidJwtToken);
            }

            if (reference is AdminUserTokenReference adminReference)
            {
                userId = adminReference.UserId;
                adminUserId = adminReference.AdminUserId;
                username = userId != 0 ? adapter.GetUserNameByUserId(userId) : adapter.GetAdminUserWindowsIdentity(adminUserId);
            }
            else if (reference is UserTokenReference userReference)
            {
                userId = userReference.UserId;
                username = adapter.GetUserNameByUserId(userId);
            }

            if (string.IsNullOrEmpty(username))
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.SecurityBad, SMessageResources.SecurityUserNotFound, userId);
            }
        }

        #endregion
    }
}
