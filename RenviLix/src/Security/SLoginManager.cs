/*
 * Authenticates callers of the service, keeps authenticated principals in a shared in-memory
 * cache, tracks failed logins per user, and handles locking users and password-reset requests.
 * Credential checks pass a password, a device digest, a MAC address or a JWT on to SPrincipal
 * factory methods, which choose the principal type. Principals are stored under each of their
 * CacheKeys in one static dictionary, and every cache read or write takes the same static lock.
 * Failed-login counters live in a concurrent dictionary keyed by user ID and need no lock.
 * Password-reset methods read a lazily cached control-center configuration, validate the request,
 * then store a reset token and build the link that is mailed or returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using SWConfigDataSharedLib.Security.HTTPDigest;
using SWConfigDataSharedLib.Comm;
using SWConfigDataSharedLib.Classes;
using SWConfigDataSharedLib.Exceptions;

using SWConfigDataLib.Datamanager;
using System.Data;
using SWConfigDataLib.Factories;
using SWConfigDataLib.Security;
using RenviLix.ChangeManagement.Detection;
using System.Collections.Concurrent;
using RenviLix.Server;
using RenviLix.Security.OpenIdConnect;
using SWConfigDataSharedLib.Utilities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Parameters;
using SWConfigDataLib.Server;

namespace RenviLix.Security
{
    /// <summary>
    /// Static only: every member is static, so the cache, the counters and the control-center
    /// settings are shared across all requests in the process.
    /// </summary>
    public class SLoginManager
    {
        private static SWConfigDataSharedLib.Tracing.STraceInfo ClassTrace =
            new SWConfigDataSharedLib.Tracing.STraceInfo(SWConfigDataSharedLib.Tracing.TraceModules.WebServiceBase, typeof(SLoginManager));

        /// <summary>
        /// Maps lower-case names (and, for some identities, "name#adminUserId") to principals; one
        /// principal can sit under several keys, so Values may list it more than once.
        /// </summary>
        private static Dictionary<string, SPrincipal> principalCache = new Dictionary<string, SPrincipal>(100);
        /// <summary>
        /// Guards principalCache, which is a plain Dictionary and not safe for concurrent writes;
        /// every cache method below locks on it.
        /// </summary>
        private static object m_GetPrincipalMutex = new object();
        public static TimeSpan ExprireTimeSpan = new TimeSpan(0, 5, 0);
        public static TimeSpan LorveniaExpireTimeSpan = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Failed-login counters keyed by IpPbx user ID; ConcurrentDictionary allows lookups and
        /// adds without m_GetPrincipalMutex.
        /// </summary>
        private static ConcurrentDictionary<int, FailedAttempts> failedLoginAttempts = new ConcurrentDictionary<int, FailedAttempts>();

        /// <summary>
        /// The principal returned by GetIpPbxPrincipal is discarded; the method only reports
        /// success when that call returns without throwing, so a failure reaches the caller as that
        /// call's exception.
        /// </summary>
        public static void VerifyPassword(string UserName, string plainPassword)
        {
            ClassTrace.TraceInfo("VerifyPassword", "({0},{1})", UserName, "**************");
            //Try to to receive principal
            SPrincipal.GetIpPbxPrincipal(UserName, plainPassword);
            ClassTrace.TraceInfo("VerifyPassword", "succeeded");
        }

        /// <summary>
        /// Device checks trace the device's identifier and hand the digest to SPrincipal, returning
        /// whatever principal it builds; authentication itself happens inside GetLorveniaPrincipal.
        /// </summary>
        internal static SPrincipal VerifyDeviceMacAddressPin(DigestHeaderMacAddress digestHeader)
        {
            ClassTrace.TraceInfo("VerifyDeviceMacAddressPin", "Digest({0})", digestHeader.MacAddress);
            SLorveniaPrincipalMacAddress lorveniaPrincipalMacAddress = SPrincipal.GetLorveniaPrincipal(digestHeader);
            ClassTrace.TraceInfo("succeeded");
            return lorveniaPrincipalMacAddress;
        }

        internal static SPrincipal VerifyDeviceUserInternalPin(DigestHeaderInternal digestHeader)
        {
            ClassTrace.TraceInfo("VerifyDeviceUserInternalPin", "Digest({0})", digestHeader.InternalNumber);

            SLorveniaPrincipalInternal lorveniaPrincipalInternal = SPrincipal.GetLorveniaPrincipal(digestHeader);
            ClassTrace.TraceInfo("succeeded");
            return lorveniaPrincipalInternal;
        }


        /// <summary>
        /// Takes an already normalized MAC address and performs no digest or PIN check, as its
        /// trace line records; the principal comes straight from the address.
        /// </summary>
        internal static SPrincipal VerifyDeviceMacAddress(string normalizedMacAddress)
        {
            ClassTrace.TraceInfo("VerifyDeviceMacAddress", "No authentication({0})", normalizedMacAddress);
            SLorveniaPrincipalMacAddress lorveniaPrincipalMacAddress = SPrincipal.GetLorveniaPrincipal(normalizedMacAddress);
            ClassTrace.TraceInfo("succeeded");
            return lorveniaPrincipalMacAddress;
        }

        /// <summary>
        /// Routes a JWT to one of three principal factories by its issuer; the resulting principals
        /// are not returned, so callers that need one use VerifyJasonWebTokenAndGetPrincipal.
        /// </summary>
        public static void VerifyJasonWebToken(string userName, string jwtEncodedString)
        {
            ClassTrace.TraceInfo("VerifyJasonWebToken", "({0})", userName);

            var handler = new JwtSecurityTokenHandler();
            // ReadToken only parses the string and checks no signature, so any verification is
            // left to the SPrincipal factories; the cast yields null when the parsed token is not
            // a JwtSecurityToken.
            var jsonToken = handler.ReadToken(jwtEncodedString) as JwtSecurityToken;
            if (jsonToken == null)
            {
                throw new SSecurityException("Security Token is null");
            }

            // No issuer selects the older OpenId path, one fixed issuer string selects the cloud
            // federation path keyed by the caller's userName, and any other issuer goes through
            // the object-id path.
            if (jsonToken.Issuer == null)
            {
                // old Login for CPE on CDS (own oauth-server => obsolete)
                SPrincipal.GetOpenIdPrincipal(jwtEncodedString);
            }
            else if(jsonToken.Issuer.Equals("PowerCloud.STS"))
            {
                SPrincipal.GetFederatedPowerCloudPrincipal(userName, jwtEncodedString);
            }
            else
            {
                // The "unknown" value is never read: an out argument must be assigned by GetOid,
                // so audience is always overwritten and then ignored.
                var audience = "unknown";
                var oid = OpenIdValidation.GetOid(jsonToken, out audience);
                SPrincipal.GetFederatedPrincipal(userName, oid, jwtEncodedString);
            }

            ClassTrace.TraceInfo("VerifyJasonWebToken", "succeeded");
        }

        /// <summary>
        /// Same issuer dispatch as VerifyJasonWebToken, but the user name comes from the token's
        /// own claims instead of a parameter, and the principal is returned.
        /// </summary>
        public static SPrincipal VerifyJasonWebTokenAndGetPrincipal(string jwtEncodedString)
        {
            SPrincipal principal = null;
            string upn;
            string oid;

            var handler = new JwtSecurityTokenHandler();
            var jsonToken = handler.ReadToken(jwtEncodedString) as JwtSecurityToken;
            if (jsonToken == null)
            {
                throw new SSecurityException("Security Token is not supported");
            }

            // Takes the first "upn" claim; FirstOrDefault gives null when the token has none,
            // which triggers the unique_name fallback below.
            upn = jsonToken.Claims.Where(x => x.Type == "upn").Select(x => x.Value).FirstOrDefault();
            var audience = "unknown";
            oid = OpenIdValidation.GetOid(jsonToken, out audience);

            // Without upn: try unique_name
            if (string.IsNullOrEmpty(upn))
            {
                // Fallback to the first "unique_name" claim; upn can still be null if neither
                // claim exists, and the factories below receive that null.
                upn = jsonToken.Claims.Where(x => x.Type == "unique_name").Select(x => x.Value).FirstOrDefault();
                ClassTrace.TraceWarning("VerifyJasonWebTokenAndGetPrincipal", "claim upn not set. Using claim unique_name");
            }

            if (jsonToken.Issuer == null)
            {
                // old Login for CPE on CDS (own oauth-server => obsolete)
                SPrincipal.GetOpenIdPrincipal(jwtEncodedString);
            }
            else if (jsonToken.Issuer.Equals("PowerCloud.STS"))
            {
                ClassTrace.TraceInfo("VerifyJasonWebTokenAndGetPrincipal", "PowerCloud (name: {0})", upn);
                principal = SPrincipal.GetFederatedPowerCloudPrincipal(upn, jwtEncodedString);
            }
            else
            {
                ClassTrace.TraceInfo("VerifyJasonWebTokenAndGetPrincipal", "CPE (upn: {0}, oid {1})", upn, oid);
                principal = SPrincipal.GetFederatedPrincipal(upn, oid, jwtEncodedString);
            }

            // Guards against a factory that yields no principal, so callers never receive null
            // from this method.
            if (principal == null)
            {
                throw new SSecurityAccessException("Token contains no supported identifier");
            }

            ClassTrace.TraceInfo("VerifyJasonWebToken", "succeeded");
            return principal;
        }

        /// <summary>
        /// Stores the principal under every key in its CacheKeys; an existing entry for a key is
        /// replaced, so the most recent login for that key wins.
        /// </summary>
        internal static void CachePrincipal(SPrincipal principal)
        {
            ClassTrace.TraceVerbose("CachePrincipal", "(Keys: {0}: name: {1})",
                string.Join(", ", principal.CacheKeys.Select(k => k).ToArray()),
                principal.Identity.Name);
            lock (m_GetPrincipalMutex)
            {
                // Both branches end with the key mapped to this principal; the ContainsKey test
                // only separates an add from an overwrite.
                principal.CacheKeys.ForEach(key =>
                    {
                        if (principalCache.ContainsKey(key) == false)
                        {
                            principalCache.Add(key, principal);
                        }
                        else
                        {
                            principalCache[key] = principal;
                        }
                    });
            }
            ClassTrace.TraceVerbose("CachePrincipal", "() done");
        }

        /// <summary>
        /// Resolves the name through the same lookup as GetCachedPrincipal, using a GenericIdentity
        /// so only the plain lower-case name key is tried, then removes every key of the principal
        /// found.
        /// </summary>
        internal static void RemovePrincipalFromCache(string username)
        {
            SPrincipal principal = GetCachedPrincipal(new GenericIdentity(username));
            if (principal != null)
            {
                RemovePrincipalFromCache(principal);
            }
        }

        /// <summary>
        /// GetCachedPrincipals returns a copied list, so removing entries while iterating it does
        /// not disturb the enumeration; a principal listed twice is simply removed twice, which the
        /// ContainsKey check makes harmless.
        /// </summary>
        internal static void RemovePrincipalFromCache(int userId)
        {
            GetCachedPrincipals(userId).ForEach(RemovePrincipalFromCache);
        }

        /// <summary>
        /// Removes each of the principal's keys whatever principal that key now maps to, so a newer
        /// principal cached under a shared key is removed as well.
        /// </summary>
        internal static void RemovePrincipalFromCache(SPrincipal principal)
        {
            lock (m_GetPrincipalMutex)
            {
                principal.CacheKeys.ForEach(key =>
                {
                    if (principalCache.ContainsKey(key) == true)
                    {
                        principalCache.Remove(key);
                    }
                });
            }
        }

        /// <summary>
        /// Looks up a principal by identity, trying the admin-specific key first and the plain name
        /// key second; returns null when neither exists.
        /// </summary>
        internal static SPrincipal GetCachedPrincipal(IIdentity Identity)
        {
            ClassTrace.TraceVerbose("GetCachedPrincipal", "({0})", Identity.Name);

            SIpPbxIndentity ipPbxIndentity;
            lock (m_GetPrincipalMutex)
            {
                // Only SIpPbxIndentity carries an admin user ID; other identity types, and admin
                // ID 0, go straight to the name lookup.
                if ((ipPbxIndentity = Identity as SIpPbxIndentity) != null)
                {
                    if (ipPbxIndentity.IpPbxAdminUserID != 0)
                    {
                        // For name "Alice" and admin user ID 7 the key is "alice#7"; if it is
                        // absent, the lookup below tries "alice".
                        if (principalCache.ContainsKey(string.Format("{0}#{1}", Identity.Name.ToLower(), ipPbxIndentity.IpPbxAdminUserID)))
                        {
                            SPrincipal principal = principalCache[string.Format("{0}#{1}", Identity.Name.ToLower(), ipPbxIndentity.IpPbxAdminUserID)];
                            ClassTrace.TraceVerbose("GetCachedPrincipal", "() done");
                            return principal;
                        }
                    }
                }
                // Names are lower-cased before lookup, so the cache is case-insensitive only as
                // long as keys are stored lower-case as well.
                if (principalCache.ContainsKey(Identity.Name.ToLower()) == true)
                {
                    SPrincipal principal = principalCache[Identity.Name.ToLower()];
                    ClassTrace.TraceVerbose("GetCachedPrincipal", "() done");
                    return principal;
                }
                return null;
            }
        }

        internal static List<SPrincipal> GetCachedPrincipals(int userId)
        {
            ClassTrace.TraceVerbose("GetCachedPrincipals", "({0})", userId);

            lock (m_GetPrincipalMutex)
            {
                // Scans every cached value, so a principal stored under several keys appears once
                // per key in the result.
                return principalCache.Values.Where(x => x.GetIpPbxUserID() == userId).ToList();
            }
        }


        internal static List<SPrincipal> GetCachedPrincipals()
        {
            ClassTrace.TraceVerbose("GetCachedPrincipals", "()");

            lock (m_GetPrincipalMutex)
            {
                return principalCache.Values.ToList();
            }
        }

        internal static List<SFederatedPrincipal> GetAllFederatedPrincipals()
        {
            ClassTrace.TraceVerbose("GetAllFederatedPrincipals", "()");

            lock (m_GetPrincipalMutex)
            {
                // Compares exact runtime types, so subclasses of SFederatedPrincipal are not
                // included.
                return principalCache.Values.Where(x => x.GetType() == typeof(SFederatedPrincipal)).Cast<SFederatedPrincipal>().ToList();
            }
        }

        internal static List<SPowerCloudPrincipal> GetAllPowerCloudPrincipals()
        {
            ClassTrace.TraceVerbose("GetAllPowerCloudPrincipals", "()"); 
            lock (m_GetPrincipalMutex)
            {
                return principalCache.Values.Where(x => x.GetType() == typeof(SPowerCloudPrincipal)).Cast<SPowerCloudPrincipal>().ToList();
            }
        }

        /// <summary>
        /// Plain name lookup without the admin-ID key form; null or empty names return null without
        /// taking the lock.
        /// </summary>
        internal static SPrincipal GetCachedPrincipal(string Name)
        {
            if (string.IsNullOrEmpty(Name)) return null;
            lock (m_GetPrincipalMutex)
            {
                if (principalCache.ContainsKey(Name.ToLower()) == true) return principalCache[Name.ToLower()];
                return null;
            }
        }

        /// <summary>
        /// Does nothing unless the given trace switch is at verbose level; otherwise it writes
        /// every cache key, one per line, as a single block.
        /// </summary>
        public static void TraceVerbosePrincipalCache(SWConfigDataSharedLib.Tracing.STraceInfo trace)
        {
            if (trace.TraceSwitch.TraceVerbose)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string key in principalCache.Keys)
                {
                    sb.AppendLine(key);
                }
                trace.TraceVerbose("PrincipalCache", "Verbose:");
                SWConfigDataSharedLib.Tracing.STrace.WriteBlock(trace, System.Diagnostics.TraceLevel.Verbose, sb.ToString());
            }
        }

        /// <summary>
        /// Drops all counters, unlike the per-user overload, which keeps the entry and resets it.
        /// </summary>
        public static void ResetFailedLoginAttempts()
        {
            failedLoginAttempts.Clear();
        }

        /// <summary>
        /// Returns 0 for a user with no recorded failures.
        /// </summary>
        public static int GetFailedLoginAttempts(int UserID)
        {
            int value = 0;
            if (failedLoginAttempts.TryGetValue(UserID, out FailedAttempts curValue))
            {
                value = curValue.Value;
            }

            return value;
        }

        /// <summary>
        /// Returns the new count after recording one failure, or 0 if anything throws, so a 0
        /// result means the count is unknown rather than clean.
        /// </summary>
        public static int IncreaseFailedLoginAttempts(int UserID)
        {
            try
            {
                int value = 1;
                // An existing entry is incremented through FailedAttempts.Increase and its result
                // returned.
                if (failedLoginAttempts.TryGetValue(UserID, out FailedAttempts curValue))
                {
                    value = curValue.Increase();
                }
                else
                {
                    // A first failure adds a new entry and reports 1; if another thread adds the
                    // same user first, TryAdd returns false and this failure is not added to that
                    // entry.
                    failedLoginAttempts.TryAdd(UserID, new FailedAttempts(UserID));
                }

                return value;
            }
            catch (Exception e)
            {
                // Exceptions are traced and swallowed so that counting failures never aborts the
                // login path.
                ClassTrace.TraceException(e);
                return 0;
            }
        }

        /// <summary>
        /// Resets the user's counter in place; a user without an entry is left without one, and
        /// errors are only traced.
        /// </summary>
        public static void ResetFailedLoginAttempts(int UserID)
        {
            try
            {
                if (failedLoginAttempts.TryGetValue(UserID, out FailedAttempts curValue))
                {
                    curValue.Reset();
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Sets or clears the Locked flag of one user after checking that the current user's
        /// security level covers the target; returns false with an empty name when no such user
        /// exists, and throws SSecurityAccessException when the level checks fail.
        /// </summary>
        internal static bool LockUser(int userID, bool value, out string name)
        {
            ClassTrace.TraceInfo("LockUser", "(UserID: {0}, Value: {1})", userID, value);

            bool returnValue = false;
            DMUser datamanager = new DMUser();
            DataSetUser datasetUser = new DataSetUser();
            name = "";

            // Read user to be locked
            datamanager.fillDataSet(ref datasetUser, new OrderBy[0], true, false, DMUser.SubtableNames.None, userID, "", "", "", SBoolean.NullBoolean, SBoolean.NullBoolean, "", "");

            // fillDataSet is filtered by userID, so at most the first row is used and an empty
            // result means the user does not exist.
            if (datasetUser.Users.Count > 0)
            {
                DataSetUser.UsersRow userRow = datasetUser.Users[0];
                // The detector is created before Locked is changed and asked to compare only after
                // the save, so it sees both the old and the new row state.
                UserEnumChangeDetector detector = new UserEnumChangeDetector(userRow);

                // updating requested row
                userRow.Locked = value;
                name = userRow.Name;

                Dictionary<int, short> requiredSecurityLevels = new DMSecurity().GetRequiredSecurityLevels();

                bool lowerSecurityLevelFound;
                bool securityLevelError;
                // Computes the highest security level any row in the dataset requires relative to
                // the current user; the two out flags report a malformed level or a target at a
                // higher level than allowed.
                short requiredSecurityLevel = datamanager.GetMaxSecurityLevelRequired(datasetUser, requiredSecurityLevels,
                    SWSSecurityManager.GetCurrentIpPbxUserID(), out lowerSecurityLevelFound, out securityLevelError);
                if (securityLevelError)
                {
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NotAuthorized, SMessageResources.SecErrSecLevelValueError);
                }
                if (lowerSecurityLevelFound)
                {
                    throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NotAuthorized, SMessageResources.SecErrTargetMatchSecLevelExceed);
                }

                ClassTrace.TraceVerbose("LockUser", "Required SecurityLevel: {0}", requiredSecurityLevel);

                // Runs before updateDataSet, so a caller who fails any of these checks leaves the
                // database unchanged.
                SWSSecurityManager.CheckForSecurityLevel(requiredSecurityLevel);

                // save changes
                datamanager.updateDataSet(datasetUser);

                // detect changes and trigger server events
                detector.detectChanges(userRow);
                returnValue = true;
            }
            return returnValue;
        }

        #region PasswordResetStuff
        /// <summary>
        /// Lazily filled cache of the control-center settings; it is set without a lock, so
        /// concurrent first reads may each build it, and ResetControlCenterConfiguration forces a
        /// re-read.
        /// </summary>
        private static ControlCenterConfigurationInfo _controlCenterConfiguration = null;
        public static void ResetControlCenterConfiguration()
        {
            _controlCenterConfiguration = null;
        }
        /// <summary>
        /// Reads the base URL and both relative reset paths from global config, falling back to
        /// built-in defaults, and records whether a mail server is configured.
        /// </summary>
        public static ControlCenterConfigurationInfo GetControlCenterConfiguration()
        {
            if (_controlCenterConfiguration != null)
                return _controlCenterConfiguration;
            DMGlobalConfig globalConfig = new DMGlobalConfig();
            LoginDataAdapter loginDataAdapter = new LoginDataAdapter();
            // Only cloud servers get a non-empty default base URL; on other server types
            // password-reset links stay disabled until a BaseUrl is configured.
            string controlCenterBaseUrlDefaultValue = LicenseManager.ServerType == ServerType.Cloud ? "https://portal.cloudpbx.example/ControlCenter" : "";
            ControlCenterConfigurationInfo controlCenterConfigurationInfo = new ControlCenterConfigurationInfo
            {
                BaseUrl = (string)globalConfig.ReadGlobalConfigItem("CDS", "SCCPortal", "BaseUrl", controlCenterBaseUrlDefaultValue),
                PasswordResetCreateRelativePath = (string)globalConfig.ReadGlobalConfigItem("CDS", "SCCPortal", "PasswordResetCreateRelativePath", "Account/ResetPassword"),
                PasswordResetPerformRelativePath = (string)globalConfig.ReadGlobalConfigItem("CDS", "SCCPortal", "PasswordResetPerformRelativePath", "Account/ResetPasswordWithToken"),
                MailServerConfigured = loginDataAdapter.IsMailServerConfigured()
            };
            _controlCenterConfiguration = controlCenterConfigurationInfo;
            return _controlCenterConfiguration;
        }

        /// <summary>
        /// Returns the absolute URL of the page where a password reset is requested, or an empty
        /// string when the base URL is missing, no mail server is set up, or building the URI
        /// throws.
        /// </summary>
        public static string GetVelvodexControlCenterUrlForCreatingPasswordReset()
        {
            string result = string.Empty;
            try
            {
                var settings = GetControlCenterConfiguration();
                // Without a mail server no reset mail could be sent, so the link is withheld as
                // well.
                if (string.IsNullOrEmpty(settings.BaseUrl) || !settings.MailServerConfigured)
                    return "";
                // Relative resolution replaces the base path's last segment unless it ends in '/':
                // base path /a/b with relative path c/d yields /a/c/d, while /a/b/ yields
                // /a/b/c/d.
                Uri mailLink = new Uri(new Uri(settings.BaseUrl), settings.PasswordResetCreateRelativePath);
                result = mailLink.AbsoluteUri;
            }
            catch (Exception ex)
            {
                // Malformed URLs from configuration end up here and are reported to the caller
                // only as an empty string.
                ClassTrace.TraceError("GetTenantInfo", "Failed to get url for resetting password: " + ex.Message);
                return "";
            }
            return result;
        }

        /// <summary>
        /// Validates the request, creates a stored reset token, mails the link to the user and
        /// reports the outcome as a result type, not an exception.
        /// </summary>
        internal static UserPasswordResetRequestResult CreatePasswordResetRequestInternal(UserPasswordResetRequestCreate userPasswordResetRequestCreate)
        {
            ControlCenterConfigurationInfo controlCenterConfigurationInfo = GetControlCenterConfiguration();
            LoginDataAdapter loginDataAdapter = new LoginDataAdapter();
            UserIdentity user;
            UserPasswordResetRequestResult validationResult = ValidatePasswordResetRequestSettings(userPasswordResetRequestCreate, loginDataAdapter, controlCenterConfigurationInfo, out user);
            if(validationResult.Result != PasswordResetRequestResultType.Ok)
            {
                return validationResult;
            }
            // The reset request is stored by CreatePasswordResetUri before the mail is sent, so a
            // MailError result still leaves a valid token behind.
            Uri mailLink = CreatePasswordResetUri(controlCenterConfigurationInfo, loginDataAdapter, user);
            if (!PasswordResetMails.SendMail(user, mailLink))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MailError,
                    Detail = "Password reset initiated but email could not be sent."
                };
            }
            return new UserPasswordResetRequestResult
            {
                Result = PasswordResetRequestResultType.Ok
            };
        }

        /// <summary>
        /// Like CreatePasswordResetRequestInternal but returns the link instead of mailing it; any
        /// validation failure gives an empty string and its Detail is lost.
        /// </summary>
        internal static string CreatePasswordResetRequestUriInternal(int userId, UserPasswordResetRequestCreate userPasswordResetRequestCreate)
        {
            ControlCenterConfigurationInfo controlCenterConfigurationInfo = GetControlCenterConfiguration();
            LoginDataAdapter loginDataAdapter = new LoginDataAdapter();
            // Runs before validation, so the IpPbxLoginAllowed check there sees the updated flag
            // when the e-mail address resolves to this same user; the flag stays set even if
            // validation then fails.
            loginDataAdapter.SetUserIpPbxAllowed(userId, true);
            UserIdentity user;
            UserPasswordResetRequestResult validationResult = ValidatePasswordResetRequestSettings(userPasswordResetRequestCreate, loginDataAdapter, controlCenterConfigurationInfo, out user);
            if (validationResult.Result != PasswordResetRequestResultType.Ok)
            {
                return string.Empty;
            }
            Uri mailLink = CreatePasswordResetUri(controlCenterConfigurationInfo, loginDataAdapter, user);
            return mailLink.ToString();
        }

        /// <summary>
        /// Stores a reset request with a random 30-character alphanumeric token valid for 24 hours
        /// and builds the link carrying that token.
        /// </summary>
        private static Uri CreatePasswordResetUri(ControlCenterConfigurationInfo controlCenterConfiguration, LoginDataAdapter da, UserIdentity user)
        {
            Uri baseMailLink = new Uri(new Uri(controlCenterConfiguration.BaseUrl), controlCenterConfiguration.PasswordResetPerformRelativePath);
            var resetRequest = da.CreateUserPasswordResetRequest(user, baseMailLink.AbsoluteUri, SWConfigDataSharedLib.Security.SRandomPassword.RandomAlphaNumericString(30), TimeSpan.FromHours(24));
            // Cloud links add the tenant domain as "d", or "none" when it is null, giving
            // ...?t=<token>&d=<domain>; other server types carry only the token.
            Uri mailLink = LicenseManager.ServerType == ServerType.Cloud
                ? new Uri(baseMailLink.AbsoluteUri + "?t=" + resetRequest.Token + "&d=" + (da.GetTenantDomainName() ?? "none"))
                : new Uri(baseMailLink.AbsoluteUri  + "?t=" + resetRequest.Token);
            return mailLink;
        }

        /// <summary>
        /// Checks configuration first, then finds the user by e-mail address or, failing that, by
        /// UPN using the same input, then applies the eligibility checks in order; the first
        /// failing check decides the result, and user is null only when the configuration checks
        /// fail or no user is found.
        /// </summary>
        private static UserPasswordResetRequestResult ValidatePasswordResetRequestSettings(
            UserPasswordResetRequestCreate userPasswordResetRequestCreate,
            LoginDataAdapter loginDataAdapter,
            ControlCenterConfigurationInfo controlCenterConfig,
            out UserIdentity user)
        {
            user = null;
            if (!controlCenterConfig.MailServerConfigured)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingVelvodexControlCenterConfiguration,
                    Detail = "SMTP Server is not configured."
                };
            }
            if (string.IsNullOrEmpty(controlCenterConfig.BaseUrl) || string.IsNullOrEmpty(controlCenterConfig.PasswordResetPerformRelativePath))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingVelvodexControlCenterConfiguration,
                    Detail = "VelvodexControlCenter Url is not configured."
                };
            }
            // The single input field is tried as an e-mail address and then as a UPN, so either
            // form identifies the user.
            user = loginDataAdapter.GetUserIdentityByEmailAddress(userPasswordResetRequestCreate.UserEmailAddress);
            if (user == null)
            {
                user = loginDataAdapter.GetUserIdentityByUpn(userPasswordResetRequestCreate.UserEmailAddress);
            }
            if (user == null)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.UserNotFound,
                    Detail = "No user with email or upn: " + userPasswordResetRequestCreate.UserEmailAddress
                };
            }
            // Several different eligibility failures share the
            // MissingVelvodexControlCenterConfiguration result type. Only Detail tells them apart.
            if (!user.IpPbxLoginAllowed)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingVelvodexControlCenterConfiguration,
                    Detail = "User is not allowed to login with credentials"
                };
            }
            if (user.Locked)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingVelvodexControlCenterConfiguration,
                    Detail = "User is locked"
                };
            }
            if (string.IsNullOrEmpty(user.UserEmailAddress))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingEmailAddress,
                    Detail = "User has no valid email address"
                };
            }
            if (TwoFactorAuthenticationProvider.IsTwoFactorAuthenticationRequiredForAdminProfile(user.AdminProfileId))
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.MissingVelvodexControlCenterConfiguration,
                    Detail = "Password Reset for this user is not allowed."
                };
            }
            // Five requests within the last hour already block a sixth, so at most five reset
            // requests per user are created per hour.
            if(loginDataAdapter.GetNumberOfPasswordResetRequestWithinLastHour(user) >= 5)
            {
                return new UserPasswordResetRequestResult
                {
                    Result = PasswordResetRequestResultType.TooManyRequest,
                    Detail = "There are more than 5 password requests created within the last hour."
                };
            }
            return new UserPasswordResetRequestResult
            {
                Result = PasswordResetRequestResultType.Ok
            };
        }

        #endregion
    }
}
