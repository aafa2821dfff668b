/*
 * Serves the unauthenticated login REST operations: password login, two-step login with a second
 * factor, refresh-token renewal, token validation for other services, tenant and federation
 * discovery, password change and reset, and version, health and license queries. Each operation
 * first tags tracing with the caller's request id. It then builds a principal or calls a security
 * or data adapter and packs the outcome into a web model. Almost every failure goes through
 * WCFUtils.SDiagnostics.HandleException into a WebFaultException carrying a WebApiFault and its
 * HTTP status. ValidateToken differs: it returns status values for known token and account
 * failures and raises FaultException<TException> for everything else. The service runs as one
 * instance with concurrent calls, so the static tenant domain, SIP realm and build version caches
 * are shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Ensure;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Configuration;
using RenviLix.ModelExtensions;
using RenviLix.RestServices.Interfaces;
using RenviLix.Security;
using RenviLix.Security.BigIp;
using RenviLix.Security.OpenIdConnect;
using RenviLix.Server.Licensing;
using RenviLix.Server.Monitoring;
using RenviLix.WebServices;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Web.Model;
using Credentials = IpPbx.Web.Model.Credentials;
using IpPbx.Web.Model.Auth;
using IpPbx.Web.Model.Parameters;
using Microsoft.IdentityModel.Tokens;
using SwaggerWcf.Attributes;
using WCFUtils = RenviLix.WebServices.WCFUtils;

namespace RenviLix.RestServices
{
  /// <summary>
  /// A single instance with Multiple concurrency means one object serves all requests in parallel;
  /// the only state the class keeps is in static members shared by every call.
  /// </summary>
  [ServiceBehavior(
    IncludeExceptionDetailInFaults = false,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    InstanceContextMode = InstanceContextMode.Single,
    MaxItemsInObjectGraph = int.MaxValue)]
  [SwaggerWcfAttribute("/ippbx/client/v1.0/login")]
  public class LoginService : ILoginService
  {
    private static STraceInfo ClassTrace = new STraceInfo(TraceModules.ConfigDataStoreWCF, typeof(LoginService));
    /// <summary>
    /// Holds the product version read by GetBuildVersion; it stays null until the first successful
    /// read.
    /// </summary>
    private static string _buildVersion = null;

    /// <summary>
    /// Both values are filled lazily by GetTenantInfo from the first global config row. That method
    /// refills them only while they are null or empty, so once set they are reused by every later
    /// request.
    /// </summary>
    internal static string TenantDomain { get; set; }
    internal static string DefaultSipRealm { get; set; }

    /// <summary>
    /// Copies the X-RequestId header into STrace.RequestId so trace lines of this request can be
    /// correlated. Without a WebOperationContext, or with a missing or empty header, the method
    /// returns without touching the value.
    /// </summary>
    private void SetTraceRequestId()
    {
      var webOperationContext = WebOperationContext.Current;
      if (webOperationContext == null)
        return;

      var requestId = webOperationContext.IncomingRequest.Headers.Get("X-RequestId");
      if (!string.IsNullOrEmpty(requestId))
        STrace.RequestId.Value = requestId;
    }

    /// <summary>
    /// Direct user name and password login that returns an access token, a refresh token and the
    /// user id. Any exception from building the principal or issuing tokens is traced and turned
    /// into a WebApiFault by the catch.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public AuthenticationResult AcquireToken(Credentials credentials)
    {
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(AcquireToken));

        // A null body raises SArgumentException, which goes through the generic catch.
        // HandleException therefore picks the status here, unlike AcquireFirstFactorToken, which
        // builds a BadRequest fault itself.
        if (credentials == null)
        {
          ClassTrace.TraceWarning(nameof(AcquireToken), "Missing credentials");
          throw new SArgumentException("Missing credentials");
        }

        ClassTrace.TraceVerbose(nameof(AcquireToken), "UserName:'{0}'", credentials.UserName);
        AuthenticationResult result = new AuthenticationResult();
        SIpPbxPrincipal principal = new SIpPbxPrincipal(credentials.UserName, credentials.Password, true);
        // A flagged once-password blocks token issue. This endpoint has no user-agent exception,
        // unlike AcquireFirstFactorToken.
        if (principal.PasswordExpired)
        {
          throw new SSecurityAccessException(principal.GetIpPbxUserID(), principal.IsPasswordPolicyEnabled(), SSecurityAccessException.AccessErr.ONCE_PASSWORD_EXPIRED, SMessageResources.UserLoginOncePasswordExpired);
        }

        // Both tokens come from the same principal; the Default type is the full access token, in
        // contrast to the first-factor types issued by AcquireFirstFactorToken.
        result.AccessToken = SWSSecurityManager.GetSecurityToken(principal, AccessTokenType.Default);
        result.UserId = principal.GetIpPbxUserID();
        result.RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(principal);
        return result;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(AcquireToken), "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// First step of two-factor login: it checks the password and returns a FirstFactor token. If
    /// the user has no two-factor key yet, it creates one, returns it in SharedKey and switches the
    /// token type to FirstTimeFirstFactor so the client can enrol. The second step is
    /// AcquireTokenByTwoFactors.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public FirstFactorAuthenticationResult AcquireFirstFactorToken(Credentials credentials)
    {
      try
      {
        SetTraceRequestId();
        // The trace comes before the null check, so the user name is read null-safely here.
        ClassTrace.TraceVerbose(nameof(AcquireFirstFactorToken), "Username:'{0}'", credentials != null ? credentials.UserName : string.Empty);

        if (credentials == null)
        {
          var webApiFault1 = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.BadRequest, "missing credentials");
          throw new WebFaultException<WebApiFault>(webApiFault1, webApiFault1.HttpStatusCode);
        }

        var firstFactorAuthenticationResult = new FirstFactorAuthenticationResult();
        var principal = new SIpPbxPrincipal(credentials.UserName, credentials.Password, true);

        // An expired once-password is tolerated only when the request's user agent contains the
        // client marker string checked below. When there is no WebOperationContext, the check is
        // skipped and the login goes on.
        if (principal.PasswordExpired)
        {
          var context = WebOperationContext.Current;
          if (context != null)
          {
            if (string.IsNullOrEmpty(context.IncomingRequest.UserAgent) || !context.IncomingRequest.UserAgent.Contains("VelvodexIt!"))
            {
              throw new SSecurityAccessException(principal.GetIpPbxUserID(), principal.IsPasswordPolicyEnabled(), SSecurityAccessException.AccessErr.ONCE_PASSWORD_EXPIRED, SMessageResources.UserLoginOncePasswordExpired);
            }
            //else User is trying to login with a desktop client, we DO NOT throw an exception!                 
          }
        }
        firstFactorAuthenticationResult.UserId = principal.GetIpPbxUserID();
        // If the user already has a key, SharedKey is left unset and the token type stays
        // FirstFactor, so a stored key is never sent back to the client.
        var twoFactorAuthKey = new UserDataAdapter().HasTwoFactorAuthKey(firstFactorAuthenticationResult.UserId);
        var tokenType = AccessTokenType.FirstFactor;

        if (!twoFactorAuthKey)
        {
          // This runs on every first-factor login of a user who still has no key, so repeated
          // calls before enrolment create a fresh key each time.
          var userTwoFactorAuthKey = TwoFactorAuthenticationProvider.CreateNewTwoFactorPresharedKey(firstFactorAuthenticationResult.UserId);
          firstFactorAuthenticationResult.SharedKey = userTwoFactorAuthKey.PresharedKey;
          tokenType = AccessTokenType.FirstTimeFirstFactor;
        }

        // The token type chosen above decides what the returned token can be used for, so it must
        // be settled before this call.
        firstFactorAuthenticationResult.AccessToken = SWSSecurityManager.GetSecurityToken(principal, tokenType);
        ClassTrace.TraceVerbose(nameof(AcquireFirstFactorToken), "Upn:'{0}' done", credentials.UserName);

        return firstFactorAuthenticationResult;
      }
      catch (WebFaultException<WebApiFault>)
      {
        // Faults built in the try, such as the BadRequest for missing credentials, are rethrown
        // unchanged so HandleException does not rewrap them and change their status.
        throw;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceWarning(nameof(AcquireFirstFactorToken), "Failed with {0}", ex.Message);
        // The full stack trace is written only when the class trace switch is at Verbose;
        // otherwise just the message is logged as a warning.
        if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
          ClassTrace.TraceExceptionStackTraceOnVerbose(ex);

        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// Second login step. Everything except the null check is left to
    /// TwoFactorAuthenticationProvider, and its result is returned as it stands.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public AuthenticationResult AcquireTokenByTwoFactors(TwoFactorCredentials credentials)
    {
      try
      {
        SetTraceRequestId();
        ClassTrace.TraceVerbose(nameof(AcquireTokenByTwoFactors), "()");

        if (credentials == null)
        {
          var webApiFault1 = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.BadRequest, "missing credentials");
          throw new WebFaultException<WebApiFault>(webApiFault1, webApiFault1.HttpStatusCode);
        }

        return TwoFactorAuthenticationProvider.AcquireTokenByTwoFactors(credentials);
      }
      catch (WebFaultException<WebApiFault>)
      {
        throw;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceWarning(nameof(AcquireTokenByTwoFactors), "Failed with {0}", ex.Message);
        if (ClassTrace.TraceSwitch.Level == TraceLevel.Verbose)
          ClassTrace.TraceExceptionStackTraceOnVerbose(ex);

        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// Exchanges a refresh token for a new access token and a new refresh token. The token must be
    /// readable as a JWT. CheckClaimsPrincipalByRefreshToken supplies the user id, user name, admin
    /// user id and the admin flag used below.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public AuthenticationResult RefreshToken(string token)
    {
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(RefreshToken));

        AuthenticationResult result = new AuthenticationResult();
        var tokenHandler = new JwtSecurityTokenHandler();
        // CanReadToken only checks the JWT form and returns false for null or empty input.
        // Signature and claim checks happen in CheckClaimsPrincipalByRefreshToken.
        if (!tokenHandler.CanReadToken(token))
          throw new ArgumentException("token is not a valid refresh token");

        // Validate Token
        int userId;
        string username;
        // The adminUserId will be set, even if the token has expired.
        int adminUserId;
        bool isRefreshTokenFromAdmin;
        SWSSecurityManager.CheckClaimsPrincipalByRefreshToken(token, out userId, out username, out adminUserId, out isRefreshTokenFromAdmin);
        ClassTrace.TraceVerbose(nameof(RefreshToken), $"username:'{username}', userId: {userId}, adminUserId: {adminUserId}");

        // A principal cached from an earlier login is reused so its state carries over. Only when
        // none is cached is a lightweight SRefreshTokenPrincipal built from the token's name and
        // user id.
        SPrincipal principal = SLoginManager.GetCachedPrincipal(username);
        if (principal == null)
        {
          principal = new SRefreshTokenPrincipal(username, username, 0, userId);
        }
        // This overwrites the flag on the cached principal too, so the refresh token's admin flag
        // wins over whatever the cached instance held.
        principal.CanSetOwnPassword = isRefreshTokenFromAdmin;

        // The admin id and user id comparisons only write warnings: a mismatch does not stop token
        // issue. A zero id in the token skips its check.
        if (adminUserId != 0)
        {
          if (principal is SWindowsPrincipal principalForSWindowsSecurity && principalForSWindowsSecurity.AdminUserId != adminUserId)
            ClassTrace.TraceWarning(nameof(RefreshToken),
              $"Principal used for Refresh has wrong adminUserId. Expected {adminUserId}, Actually {principalForSWindowsSecurity.AdminUserId}");
        }
        if (adminUserId != 0)
        {
          if (principal is SFederatedPrincipal principalForFederatedSecurity && principalForFederatedSecurity.TokenAdminUserId != adminUserId)
            ClassTrace.TraceWarning(nameof(RefreshToken),
              $"Principal used for Refresh has wrong adminUserId. Expected {adminUserId}, Actually {principalForFederatedSecurity.TokenAdminUserId}");
        }
        if (userId != 0 && principal.GetIpPbxUserID() != userId)
        {
          ClassTrace.TraceWarning(nameof(RefreshToken),
            $"Principal used for Refresh has wrong userId. Expected {userId}, Actually {principal.GetIpPbxUserID()}");
        }

        // The principal type decides which of the two admin id checks above applied; plain
        // principals pass only through the user id check.
        result.AccessToken = SWSSecurityManager.GetSecurityToken(principal, AccessTokenType.Default);
        result.UserId = principal.GetIpPbxUserID();
        // A new refresh token is issued on every call, so the client must replace the one it sent
        // with this one.
        result.RefreshToken = SWSSecurityManager.GetSecurityRefreshToken(principal);
        return result;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(RefreshToken), "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// Publishes the keys other parties need to verify tokens issued here. With certificate STS
    /// credentials configured, one key comes from the certificate. Otherwise monthly signing keys
    /// for the previous, current and next month are returned, so tokens signed near a month
    /// boundary can still be checked.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public FederationMetadata GetFederationMetadata()
    {
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(GetFederationMetadata));

        // Local time drives both the InfoDateTime stamp and which monthly keys are picked.
        DateTime now = DateTime.Now;

        // configure to use a x509certificate
        // - load and refresh certificate
        // - current signing certificate
        if (StsCertCredentials.IsConfigured())
        {
          return new FederationMetadata()
          {
            InfoDateTime = now,
            ValidationKey = StsCertCredentials.GetValidationJsonWebKey()
          };
        }
        else
        {
          // Both dates start from the first day of the current month. For any day in January,
          // lastMonth is the first of December of the previous year and nextMonth is the first of
          // February; AddMonths handles the year rollover.
          DateTime lastMonth = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
          DateTime nextMonth = new DateTime(now.Year, now.Month, 1).AddMonths(1);
          return new FederationMetadata()
          {
            InfoDateTime = now,
            ValidationKey = JsonWebKeyConverter.ConvertFromSecurityKey(STSCredentials.GetSigningKeyForValidation(now)),
            LastMonthValidationKey = JsonWebKeyConverter.ConvertFromSecurityKey(STSCredentials.GetSigningKeyForValidation(lastMonth)),
            NextMonthValidationKey = JsonWebKeyConverter.ConvertFromSecurityKey(STSCredentials.GetSigningKeyForValidation(nextMonth))
          };
        }
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(RefreshToken), "Failed with {0}", ex.Message);
        ClassTrace.TraceExceptionVerbose(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// Lets other services check an access token and ask which of the given roles its user holds.
    /// Unreadable, invalid and expired tokens, plus four known account states, come back as a
    /// TokenValidationResultType value instead of an exception.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public FederatedAccessTokenValidationResult ValidateToken(TokenValidationParametersWeb parameters)
    {
      // Declared outside the try so the SSecurityAccessException handler can log the UPN if GetOid
      // already set it.
      string upn = string.Empty;
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(ValidateToken));

        var tokenHandler = new JwtSecurityTokenHandler();
        // A string that is not in JWT form returns Invalid at once, without building any
        // principal.
        if (!tokenHandler.CanReadToken(parameters.AccessToken))
        {
          return new FederatedAccessTokenValidationResult()
          {
            TokenValidationResult = TokenValidationResultType.Invalid
          };
        }

        // PowerCloud Patch
        JwtSecurityToken token = tokenHandler.ReadToken(parameters.AccessToken) as JwtSecurityToken;
        // ReadToken parses without validating, and the as-cast may leave token null. GetOid also
        // yields the UPN used to log and to look up federated principals.
        var oid = RenviLix.Security.OpenIdConnect.OpenIdValidation.GetOid(token, out upn);
        SPrincipal principal;
        // The issuer decides the principal source. A token from the specific issuer string checked
        // here is resolved by UPN alone. A missing token or issuer falls back to the OpenID
        // principal built from the raw token. Any other issuer is resolved by UPN and oid.
        if (token != null && token.Issuer != null && token.Issuer.Equals("PowerCloud.STS"))
        {
          // PowerCloud AAD validation with UPN
          principal = SPrincipal.GetFederatedPowerCloudPrincipal(upn, parameters.AccessToken);
        }
        else 
        {
          if (token == null || token.Issuer == null)
            principal = SPrincipal.GetOpenIdPrincipal(parameters.AccessToken);
          else
            principal = SPrincipal.GetFederatedPrincipal(upn, oid, parameters.AccessToken);
        }

        var inroles = new List<string>();
        // Only the requested roles the principal holds are returned. A null Roles list throws, and
        // the generic catch turns that into a FaultException.
        foreach (string role in parameters.Roles)
        {
          if (principal.IsInRole(role))
            inroles.Add(role);
        }

        UserDataAdapter dataBaseAdapter = new ();

        // Reaching this point means the principal was built without exceptions, so the result is
        // Okay, with user info looked up by the principal's IpPbx user id.
        return new FederatedAccessTokenValidationResult()
        {
          TokenValidationResult = TokenValidationResultType.Okay,
          UserInfo = dataBaseAdapter.GetUserInfoByUserId(principal.GetIpPbxUserID()),
          Roles = inroles
        };
      }
      catch (SSecurityAccessException sex)
      {
        // When GetOid already found a UPN, the user is named in the warning; otherwise only the
        // message is logged.
        if (!string.IsNullOrEmpty(upn))
          ClassTrace.TraceWarning(nameof(ValidateToken), "Authentication of user {0} failed with: {1}", upn, sex.Message);
        else
          ClassTrace.TraceWarning(nameof(ValidateToken), "Failed: {0}", sex.Message);

        // The exception's MessageResource is compared with resource names as strings. A
        // once-expired password, an expired password, a disabled user (reported as Expired) and a
        // locked user each return a status. Any other security message is rethrown as a fault.
        if (sex.MessageResource == SMessageResources.UserLoginOncePasswordExpired.ToString())
        {
          return new FederatedAccessTokenValidationResult()
          {
            TokenValidationResult = TokenValidationResultType.OncePasswordExpired,
          };
        }
        else if (sex.MessageResource == SMessageResources.UserLoginPasswordExpired.ToString())
        {
          return new FederatedAccessTokenValidationResult()
          {
            TokenValidationResult = TokenValidationResultType.PasswordExpired,
          };
        }
        else if (sex.MessageResource == SMessageResources.UserLoginUserDisabled.ToString())
        {
          return new FederatedAccessTokenValidationResult()
          {
            TokenValidationResult = TokenValidationResultType.Expired,
          };
        }
        else if (sex.MessageResource == SMessageResources.UserLocked.ToString())
        {
          return new FederatedAccessTokenValidationResult()
          {
            TokenValidationResult = TokenValidationResultType.UserLocked,
          };
        }

        throw new FaultException<TException>(SSoapException.CreateTException(sex));
      }
      catch (SecurityTokenExpiredException)
      {
        // SecurityTokenExpiredException derives from SecurityTokenException, so this clause picks
        // out expired tokens before the general clause below reports Invalid.
        return new FederatedAccessTokenValidationResult()
        {
          TokenValidationResult = TokenValidationResultType.Expired
        };
      }
      catch (SecurityTokenException)
      {
        return new FederatedAccessTokenValidationResult()
        {
          TokenValidationResult = TokenValidationResultType.Invalid
        };
      }
      catch (Exception ex)
      {
        // Unlike the other operations, this one raises a FaultException<TException> built by
        // SSoapException rather than a WebFaultException.
        throw new FaultException<TException>(SSoapException.CreateTException(ex));
      }
    }

    /// <summary>
    /// Discovery call for login clients. It returns the remote connector and authentication
    /// endpoints, the tenant domain and SIP realm, the OEM id, the password reset URL and whether
    /// the given account needs two-factor login. An empty account skips the user lookup and reports
    /// no two-factor requirement.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public TenantInfo GetTenantInfo(string organizationalAccount)
    {
      TenantInfo returnValue = null;
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(GetTenantInfo));

        DMGlobalConfig dMGlobalConfig = new DMGlobalConfig();
        string oemId = SResourceManager.Localize(SStringResources.OemId);

        // The global config table is read on every call, even when both static values are already
        // cached.
        var globalConfig = GetGlobalConfigTable(dMGlobalConfig);
        if (string.IsNullOrEmpty(TenantDomain))
        {
          TenantDomain = GetTenantDomain(globalConfig);
        }

        if (string.IsNullOrEmpty(DefaultSipRealm))
        {
          DefaultSipRealm = GetDefaultSipRealm(globalConfig);
        }

        UserInfo userInfo = null;
        if (!string.IsNullOrEmpty(organizationalAccount))
        {
          var puser = new UserDataAdapter();
          if (organizationalAccount.EndsWith("@" + TenantDomain, StringComparison.InvariantCultureIgnoreCase))
          {
            // NOTE: This is a work around for clients which require a Username and not the Login which is the default in IpPbx.
            userInfo = puser.GetUserInfoByLogin(organizationalAccount.Substring(0, organizationalAccount.Length - (TenantDomain.Length + 1)));
          }
          else
          {
            // Without the tenant suffix, the account is tried as a login first and only then as a
            // user name.
            userInfo = puser.GetUserInfoByLogin(organizationalAccount);
            if (userInfo == null)
            {
              userInfo = puser.GetUserInfoByName(organizationalAccount);
            }
          }
        }

        bool isTwoFactorRequired = false;
        if (userInfo != null)
        {
          // Whether two-factor login is required depends on the user's admin profile, not on the
          // user itself.
          isTwoFactorRequired = TwoFactorAuthenticationProvider.IsTwoFactorAuthenticationRequiredForAdminProfile(userInfo.AdminProfileId);
        }
        else if (!string.IsNullOrEmpty(organizationalAccount) && !organizationalAccount.StartsWith("*")) 
        {
          // An unknown account raises an error unless it starts with "*". Such accounts, like an
          // empty one, get tenant info without a user match.
          throw new UserDbException(UserDbException.Err.RecordNotFound, "User not found");
        }

        // All endpoint fields below depend on this config's Enabled flag.
        var RemoteConnectorConfig = new RemoteConnectorDataAdapter().GetRemoteConnectorConfig();
        // Endpoints are filled only when the remote connector is enabled. Fallback endpoints also
        // need a non-null fallback entry; otherwise the hosts are empty strings. Each port list is
        // a one-element array or empty. TenantDomain and TenantName carry the default SIP realm,
        // while TenantAuthenticationDomain carries the tenant domain.
        returnValue = new TenantInfo
        {
          AppUriId = string.Empty,
          ClientID = string.Empty,
          ConnectorEndpoint = RemoteConnectorConfig.Enabled ? RemoteConnectorConfig.ConnectorEndpoint.Host : string.Empty,
          ConnectorPorts = RemoteConnectorConfig.Enabled ? new int[] { RemoteConnectorConfig.ConnectorEndpoint.Port} : new int[] {  },
          FallbackConnectorEndpoint = (RemoteConnectorConfig.Enabled && RemoteConnectorConfig.ConnectorFallbackEndpoint != null) ? RemoteConnectorConfig.ConnectorFallbackEndpoint.Host : string.Empty,
          FallbackConnectorPorts = (RemoteConnectorConfig.Enabled && RemoteConnectorConfig.ConnectorFallbackEndpoint != null) ? new int[] { RemoteConnectorConfig.ConnectorFallbackEndpoint.Port } : new int[] { },
          AuthenticationEndpoint = RemoteConnectorConfig.Enabled ? RemoteConnectorConfig.AuthenticationEndpoint.Host : string.Empty,
          AuthenticationPorts = RemoteConnectorConfig.Enabled ? new int[] { RemoteConnectorConfig.AuthenticationEndpoint.Port } : new int[] { },
          FallbackAuthenticationEndpoint = (RemoteConnectorConfig.Enabled && RemoteConnectorConfig.AuthenticationFallbackEndpoint != null) ? RemoteConnectorConfig.AuthenticationFallbackEndpoint.Host : string.Empty,
          FallbackAuthenticationPorts = (RemoteConnectorConfig.Enabled && RemoteConnectorConfig.AuthenticationFallbackEndpoint != null) ? new int[] { RemoteConnectorConfig.AuthenticationFallbackEndpoint.Port } : new int[] { },
          OnlineHelpUri = string.Empty,
          TenantDomain = DefaultSipRealm,
          TenantAuthenticationDomain = TenantDomain,
          TenantId = 0,
          UserId = 0,
          OemId = oemId,
          TwoFactorAuthEnabledRequired = isTwoFactorRequired,
          TenantName = DefaultSipRealm,
          UserPasswordResetUrl = SLoginManager.GetVelvodexControlCenterUrlForCreatingPasswordReset(),
        };
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(GetTenantInfo), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }

      return returnValue;
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public TenantFederationInfo GetTenantFederationInfo()
    {
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(GetTenantFederationInfo));

        var tenantFederationInfo = OpenIdConnectConfigurationProvider.GetTenantFederationInfo();
        tenantFederationInfo.UserPasswordResetUrl = SLoginManager.GetVelvodexControlCenterUrlForCreatingPasswordReset();

        return tenantFederationInfo;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(GetTenantFederationInfo), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    /// <summary>
    /// Self-service password change authenticated by the old password. The checks run in order:
    /// Self role, a real IpPbx user, stored credentials, new differs from old, then policy. Only
    /// after that are the cache, credentials, tokens and legacy SIP credentials updated, and the
    /// change log written last.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public void ChangePassword(CredentialChange credentialChange)
    {
      try
      {
        SetTraceRequestId();
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(ChangePassword));
        ClassTrace.TraceInfo(nameof(ChangePassword), "(UserName: {0})", credentialChange.UserName);

        SIpPbxPrincipal principal = new SIpPbxPrincipal(credentialChange.UserName, credentialChange.OldPassword, true);
        // Only principals holding the Self role may change their own password; other contexts get
        // 403 Forbidden.
        if (!principal.IsInRole(BuildInRoles.Self.ToString()))
        {
          var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Invalid user context");
          throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
        }

        int userId = principal.GetIpPbxUserID();
        // User id 0 marks a principal with no IpPbx user and is rejected with the same Forbidden
        // fault.
        if (userId == 0)
        { // Ip Phone has no IpPbx user
          var webApiFault = WCFUtils.SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Invalid user context");
          throw new WebFaultException<WebApiFault>(webApiFault, webApiFault.HttpStatusCode);
        }

        LoginDataAdapter credentialsAdapter = new LoginDataAdapter();
        // Without stored credentials there is no login to update, so the change is refused with an
        // access exception.
        UserCredentials userCredentials = credentialsAdapter.GetUserCredentials(userId);
        if (userCredentials == null)
        {
          ClassTrace.TraceError(nameof(ChangePassword), $"Cannot change password of user without existing credentials.");
          throw new SSecurityAccessException(SSecurityAccessException.AccessErr.NO_LOGIN_ACCESS, SMessageResources.AccessDeniedChangePassword, SWSSecurityManager.GetCurrentIpPbxUserName());
        }

        // RULE 1: New password must not equal old password
        if (credentialChange.OldPassword.Equals(credentialChange.NewPassword))
        {
          // String.Equals here is ordinal and case-sensitive, so a new password differing only in
          // letter case passes this rule.
          throw new SArgumentException(SMessageResources.PasswordOldEqualsNew);
        }

        // RULE 2: New password must comply to existing password policies if enabled
        if (credentialsAdapter.IsPasswordPolicyEnabled(userId))
        {
          // When the policy is enabled, the new password is checked against the policy using the
          // user's login, then against the password history through IsPasswordNew.
          PasswordPolicy.CheckPasswordPolicy(userCredentials.Login, credentialChange.NewPassword);

          if (!credentialsAdapter.IsPasswordNew(userId, credentialChange.NewPassword))
          {
            throw new SSecurityException(SMessageResources.PasswordDoesNotMatchPolicy_NotNew);
          }
        }

        // delete principal from cache
        SPrincipal cachedPrincipal = SLoginManager.GetCachedPrincipal(userCredentials.Login);
        // Only a cached SIpPbxPrincipal is reset, so a session built with the old password is not
        // reused after the change.
        if (cachedPrincipal is SIpPbxPrincipal)
        {
          cachedPrincipal.Reset();
        }

        // Entries are collected through the callback passed to SetUserCredentials and written only
        // at the end. If any later step throws, the log is not written.
        var changeLog = new ChangeLog(userCredentials.Login);
        credentialsAdapter.SetUserCredentials(
          userId,
          userCredentials.Login,
          credentialChange.NewPassword,
          false,
          info => changeLog.Add(info));

        var provisioningAdapter = new SecurityDataAdapter();
        // The user's stored token reference is removed once the new password is saved.
        provisioningAdapter.DeleteUserTokenReference(userId);

        var userAdapter = new UserDataAdapter();
        // The legacy desktop SIP credentials are removed too; the trace line is written only if
        // something was deleted.
        var deleted = userAdapter.DeleteSipCredentials(userId, DeviceConfigType.Desktop);
        if (deleted)
          ClassTrace.Trace(nameof(ChangePassword), $"Legacy SipCredentials of user {userId} removed after changing password.");

        changeLog.WriteChangeLog();
      }
      catch (WebFaultException<WebApiFault>)
      {
        // Forbidden faults built in the try keep their status instead of being rewrapped by
        // HandleException.
        throw;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(ChangePassword), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public IpPbx.Web.Model.Version GetServiceVersion()
    {
      try
      {
        // The version is taken from the assembly that contains CUserEnumImpl.
        var assemblyVersion = typeof(CUserEnumImpl).Assembly.GetName().Version;
        return new IpPbx.Web.Model.Version() { Major = assemblyVersion.Major, Minor = assemblyVersion.Minor, Build = assemblyVersion.Build, Revision = assemblyVersion.Revision };
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(GetServiceVersion), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }
    /// <summary>
    /// Reads the product version of the executing assembly's file once and caches it. An empty
    /// product version is not treated as cached, so it is read again on the next call.
    /// </summary>
    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public string GetBuildVersion()
    {
      try
      {
        if (!string.IsNullOrEmpty(_buildVersion))
          return _buildVersion;

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
        _buildVersion = fileVersion.ProductVersion;

        return _buildVersion;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(GetBuildVersion), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public IpPbx.Web.Model.Version GetApiVersion()
    {
      // A fixed value that does not depend on any assembly or file version.
      return new IpPbx.Web.Model.Version() { Major = 1, Minor = 0, Build = 0, Revision = 6 };
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public UserPasswordResetRequestCreateResultMobile CreateUserPasswordResetRequest(UserPasswordResetRequestCreateMobile userPasswordResetRequestCreate)
    {
      try
      {
        SetTraceRequestId();
        // Both conversions pass through null-conditional calls, so a null result from
        // SLoginManager is returned as null. The trace line below logs the requested email address
        // with the outcome.
        var result = SLoginManager.CreatePasswordResetRequestInternal(userPasswordResetRequestCreate.ToModel())?.ToMobileModel();
        ClassTrace.Trace(nameof(CreateUserPasswordResetRequest), $"({userPasswordResetRequestCreate.UserEmailAddress}) => {result?.Result} / '{result?.Detail}'");
        return result;
      }
      catch (WebFaultException<WebApiFault>)
      {
        throw;
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError("ResetPassword", "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public UserPasswordResetTokenValidationResultMobile ValidateUserPasswordResetToken(
      UserPasswordResetRequestValidateMobile userPasswordResetRequestValidate)
    {
      try
      {
        SetTraceRequestId();
        LoginDataAdapter loginDataAdapter = new LoginDataAdapter();

        // The reset token is checked through CLoginImpl with a LoginDataAdapter, and only the
        // user-safe result is converted for the client; a null result is returned as null.
        UserPasswordResetTokenValidationResult userSafeResult =
          CLoginImpl.GetUserPasswordResetTokenValidationResult(userPasswordResetRequestValidate.ResetToken,
            loginDataAdapter, out UserPasswordResetRequest dbReturnResult);

        return userSafeResult?.ToMobileModel();
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(ValidateUserPasswordResetToken), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public UserPasswordResetWithTokenResultMobile UserPasswordResetWithToken(UserPasswordResetRequestPerformMobile userPasswordResetRequestPerform)
    {
      try
      {
        SetTraceRequestId();
        var loginDataAdapter = new LoginDataAdapter();

        // The token check and the password change both happen inside CLoginImpl; this method only
        // converts the result, returning null for a null result.
        UserPasswordResetWithTokenResult result = CLoginImpl.UserPasswordResetWithTokenResultInternal(
            userPasswordResetRequestPerform.ResetToken, userPasswordResetRequestPerform.Password, loginDataAdapter);

        return result?.ToMobileModel();
      }
      catch (Exception ex)
      {
        ClassTrace.TraceError(nameof(UserPasswordResetWithToken), "Failed with {0}", ex.Message);
        ClassTrace.TraceException(ex);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public SystemHealthInfo GetSystemHealth()
    {
      try
      {
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(GetSystemHealth));
        // Returns whatever SystemHealth reports. A failure is also written to the event log as an
        // Information entry before being turned into a fault.
        return SystemHealth.GetInfo();
      }
      catch (Exception ex)
      {
        SEventLog.Log(SEventLog.IpPbxService.None, EventLogEntryType.Information, EventCategoryConfigDataStore.MessageIDs.DT_ProcessServer, ex.Message);
        ClassTrace.TraceError(nameof(GetSystemHealth), "Failed with {0}", ex.Message);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("Login", requiresAuthentication: false)]
    public List<FeatureLicenseInfo> GetTenantFeatureLicenseInfo()
    {
      try
      {
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(GetTenantFeatureLicenseInfo));
        // License info comes from the CloudLicenseBroker instance returned by Get(); failures are
        // logged to the event log as in GetSystemHealth.
        return CloudLicenseBroker.Get().GetTenantFeatureLicenseInfo();
      }
      catch (Exception ex)
      {
        SEventLog.Log(SEventLog.IpPbxService.None, EventLogEntryType.Information, EventCategoryConfigDataStore.MessageIDs.DT_ProcessSCE, ex.Message);
        ClassTrace.TraceError(nameof(GetTenantFeatureLicenseInfo), "Failed with {0}", ex.Message);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    [SwaggerWcfTagAttribute("CloudServices", requiresAuthentication: false)]
    public void UpdateFederationConfig()
    {
      try
      {
        WCFUtils.SDiagnostics.OnWebMethodInvoked(ClassTrace, nameof(UpdateFederationConfig));

        // All work is done by RemoteStatus.UpdateFederationConfig; this method only adds
        // invocation tracing and fault conversion.
        RemoteStatus.UpdateFederationConfig();
      }
      catch (Exception ex)
      {
        SEventLog.Log(SEventLog.IpPbxService.None, EventLogEntryType.Information, EventCategoryConfigDataStore.MessageIDs.DT_ProcessSCE, ex.Message);
        ClassTrace.TraceError(nameof(GetTenantFeatureLicenseInfo), "Failed with {0}", ex.Message);
        WebApiFault apiError = WCFUtils.SDiagnostics.HandleException(ex);
        throw new WebFaultException<WebApiFault>(apiError, apiError.HttpStatusCode);
      }
    }

    private string GetTenantDomain(DataSetGlobalConfig.GlobalConfigDataTable globalConfig)
    {
      // An empty global config table yields an empty string, which GetTenantInfo treats as not yet
      // cached.
      if (globalConfig.Count <= 0)
        return string.Empty;

      return globalConfig[0].TenantDomain;
    }

    private string GetDefaultSipRealm(DataSetGlobalConfig.GlobalConfigDataTable globalConfig)
    {
      if (globalConfig.Count <= 0)
        return string.Empty;

      return globalConfig[0].DefaultSIPRealm;
    }

    /// <summary>
    /// Builds a new DataSetGlobalConfig and lets DMGlobalConfig fill it, so each call reads fresh
    /// data.
    /// </summary>
    private DataSetGlobalConfig.GlobalConfigDataTable GetGlobalConfigTable(DMGlobalConfig dm)
    {
      DataSetGlobalConfig globalConfig = new DataSetGlobalConfig();
      dm.fillDataSet(ref globalConfig);
      return globalConfig.GlobalConfig;
    }

    /// <summary>
    /// Loads the user's row by id, derives the static user config from it and passes it to
    /// ChangeManager.NotifyUserStaticChanged with all three flags false.
    /// </summary>
    private void NotifyChanges(int userId)
    {
      DMUser dMUser = new DMUser();
      DataSetUser userds = new DataSetUser();
      dMUser.fillDataSet(ref userds, new SWConfigDataLib.Factories.OrderBy[] { }, true, false, DMUser.SubtableNames.None, userId, "", "", "", SWConfigDataLib.Factories.SBoolean.NullBoolean, SWConfigDataLib.Factories.SBoolean.NullBoolean, "", "");
      // Users[0] requires the fill to return at least one row; an unknown user id throws here.
      TUserStatic newConfig = UserStaticConfigChangeDetection.getConfig(userds.Users[0]);
      ChangeManager.NotifyUserStaticChanged(userId, newConfig, false, false, false);
    }
  }
}
