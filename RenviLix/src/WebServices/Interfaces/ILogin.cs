/*
 * Declares a WCF service contract for authentication: credential login, token acquisition with one
 * or two factors, token refresh and validation, tenant federation info and a password-reset flow.
 * Every operation except Ping declares TException as a typed fault, which gives clients a
 * FaultException<TException> to catch. The model types are written with global:: so that they
 * resolve from the root namespace.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using SWConfigDataSharedLib.Exceptions;
using IpPbx.Web.Model;

namespace RenviLix.WebServices.Interfaces
{
    /// <summary>
    /// With ProtectionLevel.None the contract requires no signing or encryption, so any protection
    /// for credentials and tokens in transit comes from the binding, not the contract.
    /// </summary>
    [ServiceContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.None)]
    public interface ILogin
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(TException))]
        string[] GetSupportedClientVersions();

        [OperationContract]
        [FaultContract(typeof(TException))]
        void CheckVersion();

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.UserCredentialsAuthenticationResult Login(global::IpPbx.Web.Model.Credentials credentials);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Web.Model.AuthenticationResult AcquireToken(global::IpPbx.Web.Model.Credentials credentials);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Web.Model.FirstFactorAuthenticationResult AcquireFirstFactorToken(global::IpPbx.Web.Model.Credentials credentials);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Web.Model.AuthenticationResult AcquireTokenByTwoFactors(global::IpPbx.Web.Model.TwoFactorCredentials credentials);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Web.Model.AuthenticationResult RefreshToken(string token);

        /// <summary>
        /// The bool carries the validity result, and details comes back through the out parameter
        /// as a second reply element.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(TException))]
        bool ValidateAccessToken(string accessToken, out string details);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.FederatedAccessTokenValidationResult GetFederatedAccessTokenValidationResult(string accessToken);

        /// <summary>
        /// This operation repeats ProtectionLevel.None at operation level, which matches the
        /// contract-wide setting.
        /// </summary>
        [OperationContract(ProtectionLevel=System.Net.Security.ProtectionLevel.None)]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.TenantFederationInfo GetTenantInfo();

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.UserPasswordResetRequestResult CreateUserPasswordResetRequest(global::IpPbx.Configuration.Model.Parameters.UserPasswordResetRequestCreate userPasswordResetRequestCreate);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.UserPasswordResetTokenValidationResult ValidateUserPasswordResetToken(string token);

        [OperationContract]
        [FaultContract(typeof(TException))]
        global::IpPbx.Configuration.Model.Info.UserPasswordResetWithTokenResult UserPasswordResetWithToken(string token, string password);
    }
}
