/*
 * Defines what the login, token validation, password reset and password set operations return.
 * Each outcome enum is paired with a result class that carries that enum plus the data for the
 * outcome. The classes are data contracts, so only their DataMember properties are serialized, and
 * enums marked with EnumMember travel by member name. UserPasswordPolicyMode is the exception: a
 * plain byte-backed enum with fixed numbers and no contract attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IpPbx.Configuration.Model.Entities;

namespace IpPbx.Configuration.Model.Info
{
    // Results of the login, token and password operations of the login and user services.

    [DataContract]
    public enum UserCredentialsAuthenticationResultType
    {
        /// <summary>
        /// No member has an explicit value, so each takes its position from zero. Serialization
        /// uses the names, but code that casts or stores the number sees values shift if a member
        /// is inserted above another.
        /// </summary>
        [EnumMember] Success,
        [EnumMember] AccessDenied,
        [EnumMember] AccountLocked,
        [EnumMember] PasswordExpired,
        [EnumMember] TenantNotRestorable,
        [EnumMember] TenantNotAccessible,
        [EnumMember] TenantBlocked,
    }

    [DataContract]
    public class UserCredentialsAuthenticationResult
    {
        /// <summary>
        /// A new instance has ResultType equal to Success, the enum's zero value, so a result that
        /// never sets it reads as a success.
        /// </summary>
        [DataMember] public UserCredentialsAuthenticationResultType ResultType { get; set; }
        [DataMember] public int UserId { get; set; }
        [DataMember] public string AccessToken { get; set; }
        [DataMember] public string RefreshToken { get; set; }
        [DataMember] public bool PasswordPolicyEnabled { get; set; }
    }

    [DataContract]
    public enum WindowsAuthenticationResultType
    {
        [EnumMember] Succeeded,
        [EnumMember] Failed,
        [EnumMember] UserIsLocked,
        [EnumMember] WindowsUserIdentityMappedMoreThanOnce,
    }

    [DataContract]
    public class WindowsAuthenticationResult
    {
        /// <summary>
        /// Defaults to Succeeded, the zero member, when the producer leaves it unset.
        /// </summary>
        [DataMember] public WindowsAuthenticationResultType ResultType { get; set; }
        [DataMember] public int UserId { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string AccessToken { get; set; }
        [DataMember] public string RefreshToken { get; set; }
        /// <summary>
        /// A reference-type array, so it stays null unless assigned; readers must handle null as
        /// well as an empty array.
        /// </summary>
        [DataMember] public string[] PossibleIpPbxUsernames { get; set; }
    }

    [DataContract]
    public enum TokenValidationResultType
    {
        [EnumMember] Okay,
        [EnumMember] Success,
        [EnumMember] Invalid,
        [EnumMember] InvalidToken,
        [EnumMember] InvalidJwtToken,
        [EnumMember] Expired,
        [EnumMember] OncePasswordExpired,
        [EnumMember] PasswordExpired,
        [EnumMember] UserLocked,
        [EnumMember] UserNotFound,
        [EnumMember] OIDNotFound,
    }

    /// <summary>Whether an access token is valid, whose it is and which of the asked roles its user has.</summary>
    [DataContract]
    public class FederatedAccessTokenValidationResult
    {
        /// <summary>
        /// Defaults to Okay, the first member, when never assigned; Okay and Success are distinct
        /// values with different numbers (0 and 1).
        /// </summary>
        [DataMember] public TokenValidationResultType TokenValidationResult { get; set; }
        [DataMember] public UserInfo UserInfo { get; set; }
        /// <summary>
        /// Null unless the producer assigns a list, so an unset list and an empty one are not the
        /// same.
        /// </summary>
        [DataMember] public List<string> Roles { get; set; }
    }

    [DataContract]
    public enum PasswordResetRequestResultType
    {
        [EnumMember] Ok,
        [EnumMember] Success,
        [EnumMember] UserNotFound,
        [EnumMember] UserNoValidEmailAddress,
        [EnumMember] MissingEmailAddress,
        [EnumMember] MissingVelvodexControlCenterConfiguration,
        [EnumMember] TooManyRequest,
        [EnumMember] MailError,
        [EnumMember] MailSendFailed,
        [EnumMember] TechnicalError,
    }

    [DataContract]
    public class UserPasswordResetRequestResult
    {
        /// <summary>
        /// An unassigned Result reads as Ok, the zero member, rather than as any failure.
        /// </summary>
        [DataMember] public PasswordResetRequestResultType Result { get; set; }
        [DataMember] public string Detail { get; set; }
        [DataMember] public string PasswordRecoveryLink { get; set; }
    }

    [DataContract]
    public enum PasswordResetRequestTokenValidationResultType
    {
        [EnumMember] Valid,
        [EnumMember] Expired,
        [EnumMember] ErrorUnknownToken,
    }

    [DataContract]
    public class UserPasswordResetTokenValidationResult
    {
        [DataMember] public PasswordResetRequestTokenValidationResultType ResultType { get; set; }
        [DataMember] public bool PasswordPolicyEnabled { get; set; }
    }

    [DataContract]
    public enum UserPasswordResetWithTokenResultType
    {
        [EnumMember] Success,
        [EnumMember] Error,
        [EnumMember] WeakPassword,
        [EnumMember] InvalidPassword,
        [EnumMember] PasswordReused,
    }

    [DataContract]
    public class UserPasswordResetWithTokenResult
    {
        [DataMember] public UserPasswordResetWithTokenResultType Result { get; set; }
        /// <summary>
        /// Carries two statuses: Result is the outcome of the reset, and TokenValidationResult is
        /// the token check. Unset, they read as Success and Valid, the zero members of their enums.
        /// </summary>
        [DataMember] public PasswordResetRequestTokenValidationResultType TokenValidationResult { get; set; }
    }

    [DataContract]
    public enum UserPasswordSetResultType
    {
        [EnumMember] Success,
        [EnumMember] PasswordLengthViolation,
        [EnumMember] PasswordComplexityViolation,
    }

    [DataContract]
    public class UserPasswordSetResult
    {
        /// <summary>
        /// Defaults to Success when unset; Details is a free-text string that is null unless
        /// filled.
        /// </summary>
        [DataMember] public UserPasswordSetResultType Result { get; set; }
        [DataMember] public string Details { get; set; }
    }

    /// <summary>Whether a user's password policy follows the global one (stored as a byte).</summary>
    public enum UserPasswordPolicyMode : byte
    {
        /// <summary>
        /// Explicit values pin each member's byte, so reordering does not change the stored number.
        /// A new member must take an unused value from 0 to 255.
        /// </summary>
        Disabled = 0,
        Enabled = 1,
        AccordingToGlobalPolicy = 2,
    }

    /// <summary>The login of a user; Empty when the user has none.</summary>
    [DataContract]
    public class UserCredentialsInfo
    {
        [DataMember] public int UserId { get; set; }
        [DataMember] public bool Empty { get; set; }
        [DataMember] public string Login { get; set; }
        [DataMember] public bool Expired { get; set; }
        /// <summary>
        /// Nullable, so an entry can carry no end of validity; DateTimeOffset keeps the offset with
        /// the moment.
        /// </summary>
        [DataMember] public DateTimeOffset? NotValidAfter { get; set; }
    }

    /// <summary>The identity provider users sign in with, as the login page needs it.</summary>
    [DataContract]
    public class TenantFederationInfo
    {
        /// <summary>
        /// Both enum types come from the imported Entities namespace, and their members are what
        /// can appear here on the wire.
        /// </summary>
        [DataMember] public FederationEndpointType FederationEndpointType { get; set; }
        [DataMember] public string AuthenticationProviderDisplayName { get; set; }
        [DataMember] public string ApplicationId { get; set; }
        [DataMember] public string AuthorizationEndPoint { get; set; }
        [DataMember] public string DomainId { get; set; }
        [DataMember] public AuthorizationTokenType TokenType { get; set; }
        [DataMember] public string UserPasswordResetUrl { get; set; }
    }
}
