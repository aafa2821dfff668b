namespace IpPbx.Web.Model
{
    // Requests and results of the login service.

    public class Credentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// The first factor token and the one-time code of the second factor.
    /// </summary>
    public class TwoFactorCredentials
    {
        public string AccessToken { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// The IpPbx user to log on as with the caller's Windows identity; empty when the identity
    /// maps to one user only.
    /// </summary>
    public class WindowsLoginCredentials
    {
        public string UserName { get; set; }

        /// <summary>
        /// Whether only accounts of phone system users are matched; unset means yes.
        /// </summary>
        public bool? OnlyIpPbxUsers { get; set; }
    }

    public class CredentialChange
    {
        public string UserName { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class AuthenticationResult
    {
        public string AccessToken { get; set; }
        public int UserId { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// SharedKey is set only on the first sign-in, when the user's two-factor key was created.
    /// </summary>
    public class FirstFactorAuthenticationResult
    {
        public string AccessToken { get; set; }
        public int UserId { get; set; }
        public string SharedKey { get; set; }
    }

    /// <summary>
    /// An access token to validate and the roles the caller asks about.
    /// </summary>
    public class TokenValidationParametersWeb
    {
        public string AccessToken { get; set; }
        public string[] Roles { get; set; }
    }

    public class Version
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }
    }
}
