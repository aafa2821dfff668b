/*
 * Implements the login web service: it checks client versions, authenticates user names and
 * passwords, issues and refreshes access and refresh tokens, validates own and federated tokens,
 * and runs a password reset driven by a reset token. Each public operation first records the call
 * with the diagnostics counter, then hands the work to principal classes, the security and login
 * managers, and data adapters. Most failures are traced and rethrown as FaultException<TException>
 * built from the caught exception, while Login, ValidateAccessToken and the federated check turn
 * known failures into result values. The two reset operations share
 * GetUserPasswordResetTokenValidationResult, so a token is checked the same way before it is only
 * reported on and before a password is changed.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Web.Model;
using Credentials = IpPbx.Web.Model.Credentials;
using IpPbxCDSSharedServiceLib.Services.WCFUtils;
using Newtonsoft.Json.Linq;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Extensions;
using RenviLix.Security;
using RenviLix.Security.OpenIdConnect;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using TokenValidationResultType = IpPbx.Configuration.Model.Info.TokenValidationResultType;
using PasswordPolicy = RenviLix.Security.PasswordPolicy;

namespace RenviLix.WebServices
{

    /// <summary>
    /// One service instance serves all calls, and calls may run at the same time, so methods keep
    /// per-call data in locals. The only field is the static trace below.
    /// IncludeExceptionDetailInFaults lets fault messages carry exception details to the client.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CLoginImpl : ILogin
    {
        /// <summary>
        /// Static and shared by all concurrent calls; the methods below use it for their info,
        /// warning, error and exception traces.
        /// </summary>
        private static STraceInfo ClassTrace = new STraceInfo(TraceModules.LogLevelIpbxCdsWs, typeof(CLoginImpl));

        #region ILogin

        /// <summary>
        /// Does no work beyond recording the call, so a client can check that the service answers.
        /// </summary>
        public void Ping()
        {
            SDiagnostics.OnCallReceived(ClassTrace, nameof(Ping), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);
        }

        public string[] GetSupportedClientVersions()
        {
            ClassTrace.TraceInfo("GetSupportedClientVersions", "()");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(GetSupportedClientVersions), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // Returns the versions accepted for the phone client type as strings, from the
                // same table that CheckVersion tests against.
                return WSConfig.GetSupportedClientVersionsStrings(WSConfig.ClientType.PhoneClient);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetSupportedClientVersions", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void CheckVersion()
        {
            ClassTrace.TraceInfo("CheckVersion", "()");
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(CheckVersion), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // The version the current client sent must be a key of the phone-client version
                // table. Otherwise the thrown exception carries the supported list and the sent
                // version, and the catch below turns it into a fault.
                if (!WSConfig.GetSupportedClientVersions(WSConfig.ClientType.PhoneClient).ContainsKey(SServerContext.Current.ClientVersion))
                    throw new SConfigDataException(SMessageResources.MsgAuthUnsupportedClientVersion,
                        WSConfig.GetSupportedClientVersionsString(WSConfig.ClientType.PhoneClient),
                        SServerContext.Current.ClientVersion);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckVersion", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Unlike AcquireToken, reports an expired password, a locked account and tenant problems
        /// as result types instead of faults; only other exceptions become faults.
        /// </summary>
        public UserCredentialsAuthenticationResult Login(Credentials credentials)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(Login), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // A null argument throws ArgumentException, which the general catch turns into a
                // fault rather than an AccessDenied result.
                if (credentials == null)
                    throw new System.ArgumentException(@"Parameter credentials is null");

                ClassTrace.TraceInfo("Login",
                    $"username:'{credentials?.UserName}' Client Version: {SServerContext.Current?.ClientVersion}");

                // Any SSecurityAccessException raised while building this principal or its tokens
                // is mapped to a result type in the first catch below.
                var ownPrincipal = new SIpPbxPrincipal(credentials.UserName, credentials.Password);
                ownPrincipal.IsPasswordPolicyEnabled();
                // An expired password still yields tokens with the PasswordExpired result, so the
                // client can use them to set a new password. This check is skipped for a locked
                // account, so an account that is both expired and locked is reported as AccountLocked.
                if (ownPrincipal.PasswordExpired && !ownPrincipal.Locked)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        AccessToken = ownPrincipal.GetSecurityToken(),
                        UserId = ownPrincipal.GetIpPbxUserID(),
                        RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(ownPrincipal),
                        ResultType = UserCredentialsAuthenticationResultType.PasswordExpired,
                        PasswordPolicyEnabled = ownPrincipal.IsPasswordPolicyEnabled()
                    };
                }

                // A locked account gets no access token, refresh token or user id, only the result
                // type and the policy flag.
                if (ownPrincipal.Locked)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        ResultType = UserCredentialsAuthenticationResultType.AccountLocked,
                        PasswordPolicyEnabled = ownPrincipal.IsPasswordPolicyEnabled()
                    };
                }

                // Normal success: access token, user id, refresh token and the policy flag all
                // come from the same principal.
                return new UserCredentialsAuthenticationResult
                {
                    AccessToken = ownPrincipal.GetSecurityToken(),
                    UserId = ownPrincipal.GetIpPbxUserID(),
                    RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(ownPrincipal),
                    ResultType = UserCredentialsAuthenticationResultType.Success,
                    PasswordPolicyEnabled = ownPrincipal.IsPasswordPolicyEnabled()
                };
            }
            catch (SSecurityAccessException ex)
            {
                // ErrNotAuthorized is reported to the client as AccountLocked, not as
                // AccessDenied.
                if (ex.ErrorCode == SSecurityAccessException.AccessErr.ErrNotAuthorized)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        ResultType = UserCredentialsAuthenticationResultType.AccountLocked
                    };
                }
                // Each of the three tenant error codes has its own result type, so the client can
                // tell these states apart.
                if (ex.ErrorCode == SSecurityAccessException.AccessErr.ErrTenantNotRestorable)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        ResultType = UserCredentialsAuthenticationResultType.TenantNotRestorable
                    };
                }
                if (ex.ErrorCode == SSecurityAccessException.AccessErr.ErrTenantNotAccessible)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        ResultType = UserCredentialsAuthenticationResultType.TenantNotAccessible
                    };
                }
                if (ex.ErrorCode == SSecurityAccessException.AccessErr.ErrTenantBlocked)
                {
                    return new UserCredentialsAuthenticationResult
                    {
                        ResultType = UserCredentialsAuthenticationResultType.TenantBlocked
                    };
                }
                // Any other security error code becomes a plain AccessDenied, traced at info level
                // only and without the stack trace.
                ClassTrace.TraceInfo("Login", "Failed with {0}", ex.Message);
                return new UserCredentialsAuthenticationResult
                {
                    ResultType = UserCredentialsAuthenticationResultType.AccessDenied
                };
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("Login", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns tokens only for a password that has not expired. An expired password throws
        /// ErrPasswordExpired, which the catch turns into a fault, whereas Login still hands out
        /// tokens with the PasswordExpired result.
        /// </summary>
        public AuthenticationResult AcquireToken(Credentials credentials)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(AcquireToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                if (credentials == null)
                    throw new System.ArgumentException(@"Parameter credentials is null");

                ClassTrace.TraceInfo("AcquireToken",
                    $"username:'{credentials?.UserName}' Client Version: {SServerContext.Current?.ClientVersion}");

                var result = new AuthenticationResult();
                SIpPbxPrincipal ownPrincipal;
                // The lock object is looked up by user name, so building principals is serialized
                // between concurrent calls that get the same lock for that name. The checks and
                // token creation after it run outside the lock.
                lock (LoginThreadLocks.GetLock(credentials.UserName))
                {
                    ownPrincipal = new SIpPbxPrincipal(credentials.UserName, credentials.Password);
                }
                // The exception carries the user id and the policy flag, then goes through the
                // general catch like any other failure.
                if (ownPrincipal.PasswordExpired)
                    throw new SSecurityAccessException(ownPrincipal.GetIpPbxUserID(), ownPrincipal.IsPasswordPolicyEnabled(), SSecurityAccessException.AccessErr.ErrPasswordExpired,
                        SMessageResources.MsgPasswordExpiredError);
                // Access token, user id and refresh token all come from the one principal built
                // under the lock.
                result.AccessToken = ownPrincipal.GetSecurityToken();
                result.UserId = ownPrincipal.GetIpPbxUserID();
                result.RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(ownPrincipal);

                {
                    ClassTrace.TraceVerbose("AcquireToken", $"username:'{credentials?.UserName}' Done");

                    return result;
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AcquireToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// First step of the two-factor login. The result holds only the user id, a first-factor
        /// access token and, for new users, a shared key; no refresh token is issued here. The
        /// second step is AcquireTokenByTwoFactors.
        /// </summary>
        public FirstFactorAuthenticationResult AcquireFirstFactorToken(Credentials credentials)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(AcquireFirstFactorToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                if (credentials == null)
                    throw new System.ArgumentException(@"Parameter credentials is null");

                ClassTrace.TraceInfo("AcquireFirstFactorToken", $"username:'{credentials?.UserName}' Client Version: {SServerContext.Current?.ClientVersion}");
                var result = new FirstFactorAuthenticationResult();
                SIpPbxPrincipal cdsPrincipal;
                // Same per-user-name locking as in AcquireToken.
                lock (LoginThreadLocks.GetLock(credentials.UserName))
                {
                    cdsPrincipal = new SIpPbxPrincipal(credentials.UserName, credentials.Password);
                }
                // An expired password ends the first factor with a fault, before any two-factor
                // key is looked up or created.
                if (cdsPrincipal.PasswordExpired)
                    throw new SSecurityAccessException(cdsPrincipal.GetIpPbxUserID(), cdsPrincipal.IsPasswordPolicyEnabled(), SSecurityAccessException.AccessErr.ErrPasswordExpired,
                        SMessageResources.MsgPasswordExpiredError);

                result.UserId = cdsPrincipal.GetIpPbxUserID();
                var tokenAccessTokenType = AccessTokenType.FirstFactor;
                // A user without a stored two-factor key gets a new pre-shared key, returned in
                // SharedKey, and a FirstTimeFirstFactor token. A user who already has a key gets a
                // FirstFactor token and SharedKey stays unset.
                if (!new UserDataAdapter().HasTwoFactorAuthKey(result.UserId))
                {
                    var twoFactorAuthKey = TwoFactorAuthenticationProvider.CreateNewTwoFactorPresharedKey(result.UserId);
                    result.SharedKey = twoFactorAuthKey.PresharedKey;
                    tokenAccessTokenType = AccessTokenType.FirstTimeFirstFactor;
                }
                // The token type chosen above is passed in, so the token itself tells the second
                // step which case applies.
                result.AccessToken = cdsPrincipal.GetSecurityToken(tokenAccessTokenType);
                ClassTrace.TraceVerbose("AcquireFirstFactorToken", $"Upn:'{credentials.UserName}' done");
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AcquireFirstFactorToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Second step of the two-factor login; after the null check the provider does all the
        /// work, and this method only wraps its exceptions into faults.
        /// </summary>
        public AuthenticationResult AcquireTokenByTwoFactors(TwoFactorCredentials credentials)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(AcquireFirstFactorToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                if (credentials == null)
                    throw new System.ArgumentException(@"Parameter credentials is null");

                return TwoFactorAuthenticationProvider.AcquireTokenByTwoFactors(credentials);

            }
            catch (Exception e)
            {
                ClassTrace.TraceError("AcquireFirstFactorToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        /// <summary>
        /// Never throws. Every failure comes back as false with a reason in details; for an
        /// exception, details holds its message.
        /// </summary>
        public bool ValidateAccessToken(string accessToken, out string details)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(ValidateAccessToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // A null principal means the token did not resolve to a known user.
                var principal = SLoginManager.VerifyJasonWebTokenAndGetPrincipal(accessToken);
                if (principal == null)
                {
                    details = "User not known";
                    return false;
                }

                // The caller passes only with at least one of the two built-in roles; any other
                // set of roles gives false with "Insufficient rights".
                if (!principal.IsInRole(BuildInRoles.PowerCloudCallCenter.ToString()) && !principal.IsInRole(BuildInRoles.UaAdmin.ToString()))
                {
                    details = "Insufficient rights";
                    return false;
                }

                // On success details is empty rather than null.
                details = "";
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ValidateAccessToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                details = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reports token problems as TokenValidationResultType values instead of faults where the
        /// cause is recognized; only the Success result carries UserInfo.
        /// </summary>
        public FederatedAccessTokenValidationResult GetFederatedAccessTokenValidationResult(string accessToken)
        {
            // Declared outside the try so the catch can name the user in its warning. It stays
            // empty if the failure happens before GetOid sets it.
            var upn = string.Empty;
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(GetFederatedAccessTokenValidationResult), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);


                var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // A string the JWT handler cannot parse is answered as InvalidToken at once,
                // without any trace.
                if (!tokenHandler.CanReadToken(accessToken))
                    return new FederatedAccessTokenValidationResult()
                    {
                        TokenValidationResult = TokenValidationResultType.InvalidToken
                    };
                var tokenS = tokenHandler.ReadToken(accessToken) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;

                // GetOid yields the tenant path and, through the out parameter, the user principal
                // name used by the federated branches below.
                string tenantPath = OpenIdValidation.GetOid(tokenS, out upn);

                SPrincipal federatedPrincipal;
                // The issuer picks where the principal comes from. A missing token object or
                // issuer goes through the OpenID path with the raw token, one fixed issuer name
                // goes to GetFederatedPowerCloudPrincipal with the upn, and any other issuer uses
                // the upn plus the tenant path.
                if (tokenS == null || tokenS.Issuer == null)
                {
                    federatedPrincipal = SPrincipal.GetOpenIdPrincipal(accessToken);
                }
                else if (tokenS.Issuer.Equals("PowerCloud.STS"))
                {
                    federatedPrincipal = SPrincipal.GetFederatedPowerCloudPrincipal(upn, accessToken);
                }
                else
                {
                    federatedPrincipal = SPrincipal.GetFederatedPrincipal(upn, tenantPath, accessToken);
                }

                var userDataAdapter = new UserDataAdapter();
                // User info is looked up by the user id of whichever principal was built, so every
                // issuer path ends in the same lookup.
                var user = userDataAdapter.GetUserInfoByUserId(federatedPrincipal.GetIpPbxUserID());

                return new FederatedAccessTokenValidationResult()
                {
                    TokenValidationResult = TokenValidationResultType.Success,
                    UserInfo = user
                };
            }
            catch (SSecurityAccessException e)
            {
                // The warning names the user only when GetOid had already set upn before the
                // failure.
                if (!string.IsNullOrEmpty(upn))
                {
                    ClassTrace.TraceWarning("GetFederatedAccessTokenValidationResult", "Authentication of user {0} failed with: {1}", upn, e.Message);
                }
                else
                {
                    ClassTrace.TraceWarning("GetFederatedAccessTokenValidationResult", "Failed: {0}", e.Message);
                }

                // Message resources are compared as strings and map as follows: token expired
                // gives Expired, MsgAuthInvalidToken gives UserNotFound, MsgAuthInvalidJwtToken
                // gives InvalidJwtToken, and MsgUserNotFoundException gives OIDNotFound. Any other
                // resource becomes a fault.
                if (e.MessageResource == SMessageResources.MsgAuthJwtTokenExpired.ToString())
                {
                    return new FederatedAccessTokenValidationResult()
                    {
                        TokenValidationResult = TokenValidationResultType.Expired,
                    };
                }

                if (e.MessageResource == SMessageResources.MsgAuthInvalidToken.ToString())
                {
                    return new FederatedAccessTokenValidationResult()
                    {
                        TokenValidationResult = TokenValidationResultType.UserNotFound,
                    };
                }

                if (e.MessageResource == SMessageResources.MsgAuthInvalidJwtToken.ToString())
                {
                    return new FederatedAccessTokenValidationResult()
                    {
                        TokenValidationResult = TokenValidationResultType.InvalidJwtToken,
                    };
                }

                if (e.MessageResource == SMessageResources.MsgUserNotFoundException.ToString())
                {
                    return new FederatedAccessTokenValidationResult()
                    {
                        TokenValidationResult = TokenValidationResultType.OIDNotFound,
                    };
                }

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
            catch (Exception e)
            {
                // Other exceptions become faults without a trace in this method.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        // Refresh JWT token, is a simple wrapper around getting claimsPrincipal from refresh token.
        public AuthenticationResult RefreshToken(string token)
        {
            // The token must be a readable JWT from the service's own issuer.
            // CheckClaimsPrincipalByRefreshToken then reads from it the user id, user name, admin
            // user id and own-password flag that the steps below use.
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(RefreshToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                if (string.IsNullOrEmpty(token))
                    throw new System.ArgumentException(@"Parameter token is empty or null");

                var result = new AuthenticationResult();

                var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                if (!tokenHandler.CanReadToken(token))
                    throw new System.ArgumentException(@"Token is not a valid refresh token");
                var tokenS = tokenHandler.ReadToken(token) as System.IdentityModel.Tokens.Jwt.JwtSecurityToken;

                // Any other issuer throws ArgumentException, which the general catch turns into a
                // fault like every other rejection here.
                if (tokenS == null || !tokenS.Issuer.Equals("IpPbxCDS"))
                    throw new System.ArgumentException(@"Token is not a valid CDS refresh token");

                SWSSecurityManager.CheckClaimsPrincipalByRefreshToken(
                    token,
                    out int userId,
                    out string username,
                    out int adminUserId,
                    out bool canSetOwnPassword);

                {
                    ClassTrace.TraceVerbose("RefreshToken",
                        $"username:'{username}', userId: {userId}, adminUserId: {adminUserId}");

                    // The cache key joins name and admin user id. For example, user "user1" in an
                    // admin session with adminUserId 7 gives "user1#7", and a direct login with
                    // adminUserId 0 gives "user1#0", so the two sessions are cached apart.
                    var authCookie = $"{username}#{adminUserId}";

                    var principal = SLoginManager.GetCachedPrincipal(authCookie);

                    // On a cache miss a refresh-token principal is built from the claims. It is
                    // added to the cache only when its identity is authenticated.
                    if (principal == null)
                    {
                        principal = new SRefreshTokenPrincipal(authCookie, username, adminUserId, userId);
                        if (principal.Identity.IsAuthenticated)
                        {
                            SLoginManager.CachePrincipal(principal);
                        }
                    }

                    // Set from the refresh token on every call, overwriting whatever a cached
                    // principal held.
                    principal.CanSetOwnPassword = canSetOwnPassword;
                    // only user which are logged in via admin
                    if ((adminUserId != 0) && (principal is SWindowsPrincipal windowsPrincipal))
                    {
                        // A different admin user id on a cached Windows principal is only traced
                        // as a warning.
                        if (windowsPrincipal.AdminUserId != adminUserId)
                        {
                            ClassTrace.TraceWarning("RefreshToken", $"Principal used for Refresh has wrong adminUserId. Expected {adminUserId}, Actually {windowsPrincipal.AdminUserId}");
                        }
                    }

                    // only user which are logged in via admin
                    if ((adminUserId != 0) && (principal is SFederatedPrincipal federatedPrincipal))
                    {
                        if (federatedPrincipal.TokenAdminUserId != adminUserId)
                        {
                            ClassTrace.TraceWarning("RefreshToken", $"Principal used for Refresh has wrong adminUserId. Expected {adminUserId}, Actually {federatedPrincipal.TokenAdminUserId}");
                        }
                    }

                    // only user which are logged in directly
                    if (userId != 0)
                    {
                        // A user id mismatch is traced only; it does not change the result below.
                        if (principal.GetIpPbxUserID() != userId)
                        {
                            ClassTrace.TraceWarning("RefreshToken", $"Principal used for Refresh has wrong userId. Expected {userId}, Actually {principal.GetIpPbxUserID()}");
                        }
                    }

                    // Tokens come from the principal resolved above, whatever the checks before
                    // traced, and a new refresh token is issued on every call.
                    result.AccessToken = principal.GetSecurityToken();
                    result.UserId = principal.GetIpPbxUserID();
                    result.RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(principal);

                    return result;
                }
            }
            catch (UserDbException e)
            {
                // Database errors from the user store are traced as warnings without the stack
                // trace; every other exception is traced as an error with the full exception.
                ClassTrace.TraceWarning("RefreshToken", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("RefreshToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public TenantFederationInfo GetTenantInfo()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(GetTenantInfo), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // Federation details come from the OpenID Connect configuration; the reset URL is
                // always overwritten with the one from the login manager.
                var tenantFederationInfo =  OpenIdConnectConfigurationProvider.GetTenantFederationInfo();
                tenantFederationInfo.UserPasswordResetUrl = SLoginManager.GetVelvodexControlCenterUrlForCreatingPasswordReset();
                return tenantFederationInfo;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTenantInfo", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        public UserPasswordResetRequestResult CreateUserPasswordResetRequest(
            UserPasswordResetRequestCreate userPasswordResetRequestCreate)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(CreateUserPasswordResetRequest), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // The trace records the e-mail address and the outcome; a null result prints as
                // empty values rather than failing.
                var result = SLoginManager.CreatePasswordResetRequestInternal(userPasswordResetRequestCreate);
                ClassTrace.Trace("CreateUserPasswordResetRequest", $"({userPasswordResetRequestCreate.UserEmailAddress}) => {result?.Result} / '{result?.Detail}'");
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateUserPasswordResetRequest", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public UserPasswordResetTokenValidationResult ValidateUserPasswordResetToken(string token)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(ValidateUserPasswordResetToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                // Only validates the token; the request found by the lookup is discarded.
                var loginDataAdapter = new LoginDataAdapter();
                return GetUserPasswordResetTokenValidationResult(
                    token,
                    loginDataAdapter,
                    out _);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("ValidateUserPasswordResetToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public UserPasswordResetWithTokenResult UserPasswordResetWithToken(string token, string password)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, nameof(UserPasswordResetWithToken), SPerformanceCounterManager.CounterName.IpPbxCDSWebService);

                var loginDataAdapter = new LoginDataAdapter();
                // The adapter is created here and passed in, so the internal method can also be
                // called with an adapter the caller supplies.
                return UserPasswordResetWithTokenResultInternal(token, password, loginDataAdapter);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UserPasswordResetWithToken", "Failed with {0}", e.Message);
                ClassTrace.TraceException(e);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        /// <summary>
        /// Order matters: the token is validated first, then the password policy is checked, and
        /// only then are old tokens revoked and the new credentials stored. Every result carries
        /// the token validation type.
        /// </summary>
        internal static UserPasswordResetWithTokenResult UserPasswordResetWithTokenResultInternal(string token, string password, LoginDataAdapter da)
        {
            var tokenValidationResult =
                GetUserPasswordResetTokenValidationResult(
                    token,
                    da,
                    out var passwordResetRequest);
            // An invalid token returns Error along with the token result, so the client can see
            // whether the token was unknown or expired.
            if (tokenValidationResult.ResultType != PasswordResetRequestTokenValidationResultType.Valid)
            {
                return new UserPasswordResetWithTokenResult()
                {
                    Result = UserPasswordResetWithTokenResultType.Error,
                    TokenValidationResult = tokenValidationResult.ResultType
                };
            }

            // Policy checks run only when the policy is enabled for the user, and the first
            // failure wins. A password that is too short and also fails IsValid is reported as
            // WeakPassword, because length is checked first.
            if (da.IsPasswordPolicyEnabled(passwordResetRequest.UserId))
            {
                if (!PasswordPolicy.HasMinimumLength(password))
                {
                    return new UserPasswordResetWithTokenResult()
                    {
                        Result = UserPasswordResetWithTokenResultType.WeakPassword,
                        TokenValidationResult = tokenValidationResult.ResultType
                    };
                }

                if (!PasswordPolicy.IsValid(password))
                {
                    return new UserPasswordResetWithTokenResult()
                    {
                        Result = UserPasswordResetWithTokenResultType.InvalidPassword,
                        TokenValidationResult = tokenValidationResult.ResultType
                    };
                }

                // Returns PasswordReused when IsPasswordNew says the password is not new for this
                // user.
                if (!da.IsPasswordNew(passwordResetRequest.UserId, password))
                {
                    return new UserPasswordResetWithTokenResult()
                    {
                        Result = UserPasswordResetWithTokenResultType.PasswordReused,
                        TokenValidationResult = tokenValidationResult.ResultType
                    };
                }
            }

            // Before the new password is stored, the user's token references are deleted and every
            // cached principal of the user revokes its tokens, so tokens issued before the reset
            // are dropped from storage and from the cache.
            var secDataAda = new SecurityDataAdapter();
            secDataAda.DeleteUserTokenReference(passwordResetRequest.UserId);
            SLoginManager.GetCachedPrincipals(passwordResetRequest.UserId).ForEach(x => x.RevokeAllTokens());
            // The change log is opened for the login in the request. SetUserCredentials reports
            // each change through the callback, and the collected log is written once after the
            // credentials are set.
            var changeLog = new ChangeLog(passwordResetRequest.Login);
            da.SetUserCredentials(passwordResetRequest.UserId, passwordResetRequest.Login, password,
                false, info => changeLog.Add(info));
            changeLog.WriteChangeLog();
            return new UserPasswordResetWithTokenResult()
            {
                Result = UserPasswordResetWithTokenResultType.Success,
                TokenValidationResult = tokenValidationResult.ResultType
            };
        }

        /// <summary>
        /// Checks run in this order: unknown token, then expiry, then a changed login. The out
        /// request is assigned from the lookup even when the result is not Valid, and it is null
        /// for an unknown token, so callers use it only after a Valid result.
        /// </summary>
        internal static UserPasswordResetTokenValidationResult GetUserPasswordResetTokenValidationResult(string token, LoginDataAdapter da, out UserPasswordResetRequest request)
        {
            request = da.GetUserPasswordResetRequest(token);
            if (request == null)
            {
                return new UserPasswordResetTokenValidationResult()
                {
                    ResultType = PasswordResetRequestTokenValidationResultType.ErrorUnknownToken
                };
            }

            // The comparison is strict. A NotValidAfter of 12:00:00 still counts as valid at
            // exactly 12:00:00 and as Expired at any later instant; DateTimeOffset compares the
            // UTC instants whatever the offsets.
            if (DateTimeOffset.Now > request.NotValidAfter)
            {
                return new UserPasswordResetTokenValidationResult()
                {
                    ResultType = PasswordResetRequestTokenValidationResultType.Expired
                };
            }

            var userCredentials = da.GetUserCredentials(request.UserId);
            // If the user's stored login differs from the one recorded in the request, compared
            // ordinally and so case-sensitively, the token counts as Expired. For example, a
            // request made for "User1" is rejected once the login reads "user1". If no credentials
            // are found, this check is skipped.
            if ((userCredentials != null) && (string.CompareOrdinal(userCredentials.Login, request.Login)) != 0)
            {
                return new UserPasswordResetTokenValidationResult()
                {
                    ResultType = PasswordResetRequestTokenValidationResultType.Expired
                };
            }

            // Only the Valid result carries the password policy flag; the other results leave it
            // at its default.
            return new UserPasswordResetTokenValidationResult()
            {
                ResultType = PasswordResetRequestTokenValidationResultType.Valid,
                PasswordPolicyEnabled = da.IsPasswordPolicyEnabled(request.UserId)
            };
        }

        #endregion
    }
}
