/*
 * Declares the WCF REST contract for authentication and public service information. It covers
 * token acquisition, refresh and validation, two-factor login, federation metadata, tenant lookup,
 * password change and reset, versions, system health and licensed tenant features. Two-factor
 * login takes two calls: AcquireFirstFactorToken returns a FirstFactorAuthenticationResult, and
 * AcquireTokenByTwoFactors then takes a TwoFactorCredentials body. Password reset is split into
 * create, validate and perform routes under userpasswordresetrequest. Template variables bind to
 * parameters by name, any other complex parameter is read from the request body, and the interface
 * holds no state.
 */
namespace RenviLix.RestServices.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.Web;

    using IpPbx.Cloud.RegistrationApi.Model.Licensing;
    using IpPbx.Configuration.Model.Entities;
    using IpPbx.Configuration.Model.Info;
    using IpPbx.Web.Model;

    using SwaggerWcf.Attributes;

    /// <summary>
    /// Named explicitly, so the published contract name stays fixed if the C# interface is renamed.
    /// </summary>
    [ServiceContract(Name = "ILoginService")]    
    public interface ILoginService
    {
        /// <summary>
        /// Credentials are deserialized from the POST body, so they never appear in the request
        /// URI.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "acquiretoken")]
        [Description("Returns authentication token")]
        AuthenticationResult AcquireToken(Credentials credentials);

        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "acquirefirstfactortoken")]
        [Description("Returns first factor authentication token. This token can be with second factor to get final authentication token")]
        FirstFactorAuthenticationResult AcquireFirstFactorToken(Credentials credentials);

        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "acquiretokenbytwofactors")]
        [Description("Returns first factor authentication token. This token can be with second factor to get final authentication token")]
        AuthenticationResult AcquireTokenByTwoFactors(TwoFactorCredentials credentials);

        /// <summary>
        /// No Method is set, so this is a POST. The refresh token is still bound from the token
        /// query variable, so it is carried in the URI rather than the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "refreshtoken?token={refreshToken}", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns a refreshed authentication token")]
        AuthenticationResult RefreshToken(string refreshToken);

        /// <summary>
        /// A GET declared through WebInvoke, which behaves the same as WebGet; it takes no input.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method="GET", UriTemplate = "federationmetadata", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns federation meta data to validate access tokens")]
        FederationMetadata GetFederationMetadata();

        /// <summary>
        /// A POST because the validation parameters object travels in the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "validatetoken", ResponseFormat = WebMessageFormat.Json)]
        [Description("Validates an authentication token")]
        FederatedAccessTokenValidationResult ValidateToken(TokenValidationParametersWeb parameters);

        /// <summary>
        /// organizationalAccount is bound from the query string and is null when omitted.
        /// SwaggerWcfPath supplies the summary and description for the generated Swagger document,
        /// separately from the Description text.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "tenantinfo?organizationalAccount={organizationalAccount}", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns TenantInfo from the PBX for authentication by organizational account (UniquePrincipalName).")]
        [SwaggerWcfPathAttribute("Get Tenant Info", "Gets Tenant Info")]
        TenantInfo GetTenantInfo(string organizationalAccount);

        /// <summary>
        /// Unlike GetTenantInfo above, this route takes no query variable.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "tenantfederationinfo", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns TenantFederationInfo from the PBX for authentication via external identity providers.")]
        [SwaggerWcfPathAttribute("Get Tenant Federation Info", "Gets Tenant Federation Info")]
        TenantFederationInfo GetTenantFederationInfo();

        /// <summary>
        /// Changes the Password of the user identified by the given credentials.
        /// </summary>
        /// The given credentials are used to authenticate the user and then change the password for this user.
        /// <param name="credentialChange">The given credentials are used to authenticate the user and then change the password for this user.</param>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "credentials")]
        [Description("Changes the password of an user. (Password must have a minimal length of 8 chars. They have to contain character from at least three different classes.")]
        void ChangePassword(CredentialChange credentialChange);

        /// <summary>
        /// The return type is namespace-qualified because both System and IpPbx.Web.Model are
        /// imported and both declare Version, so an unqualified name would be ambiguous.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "apiversion", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the version of the API.")]
        IpPbx.Web.Model.Version GetApiVersion();

        [OperationContract]
        [WebGet(UriTemplate = "serviceversion", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the version of the service.")]
        IpPbx.Web.Model.Version GetServiceVersion();
        
        /// <summary>
        /// Returns a plain string rather than the Version object returned by the two routes above.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "buildversion", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns the version of the service.")]
        string GetBuildVersion();
        
        /// <summary>
        /// Each of the three reset routes is a POST taking one parameter object in the body. Their
        /// parameter and result types are written fully qualified.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "userpasswordresetrequest/create")]
        [Description("Creates Password Reset  Requests for an user.")]
        IpPbx.Web.Model.UserPasswordResetRequestCreateResultMobile CreateUserPasswordResetRequest(IpPbx.Web.Model.Parameters.UserPasswordResetRequestCreateMobile userPasswordResetRequestCreate);

        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "userpasswordresetrequest/validate")]
        [Description("Validates existing Password Reset Request.")]
        IpPbx.Web.Model.UserPasswordResetTokenValidationResultMobile ValidateUserPasswordResetToken(IpPbx.Web.Model.Parameters.UserPasswordResetRequestValidateMobile userPasswordResetRequestValidate);

        [OperationContract]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, UriTemplate = "userpasswordresetrequest/perform")]
        [Description("Validates existing Password Reset Request.")]
        IpPbx.Web.Model.UserPasswordResetWithTokenResultMobile UserPasswordResetWithToken(IpPbx.Web.Model.Parameters.UserPasswordResetRequestPerformMobile userPasswordResetRequestPerform);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "systemhealth", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns system health info")]
        SystemHealthInfo GetSystemHealth();

        /// <summary>
        /// Declares GET through WebInvoke and returns a concrete List, which serializes as a JSON
        /// array.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "tenantfeatures", ResponseFormat = WebMessageFormat.Json)]
        [Description("Returns list of licensed tenant features")]
        List<FeatureLicenseInfo> GetTenantFeatureLicenseInfo();

        /// <summary>
        /// No Method is set, so this is a POST with no parameters and an empty response.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "updatefederationconfig", ResponseFormat = WebMessageFormat.Json)]
        [Description("Updates Federation Config")]
        void UpdateFederationConfig();
    }
}
