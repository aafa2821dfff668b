/*
 * Maps password-reset requests and results between the mobile models and the configuration models.
 * ToModel turns a mobile reset request into the core request and carries only the e-mail address.
 * The three ToMobileModel overloads turn each core result type into its mobile counterpart by
 * copying two fields.
 */
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Parameters;

namespace RenviLix.ModelExtensions
{
    internal static class MobileExtensions
    {
        public static UserPasswordResetRequestCreate ToModel(this UserPasswordResetRequestCreateMobile request)
        {
            return new UserPasswordResetRequestCreate
            {
                UserEmailAddress = request.UserEmailAddress
            };
        }

        /// <summary>
        /// The compiler picks the overload from the static type of the result. Each overload
        /// creates a new object and only reads the source.
        /// </summary>
        public static UserPasswordResetRequestCreateResultMobile ToMobileModel(this UserPasswordResetRequestResult result)
        {
            return new UserPasswordResetRequestCreateResultMobile
            {
                Detail = result.Detail,
                Result = result.Result
            };
        }

        public static UserPasswordResetTokenValidationResultMobile ToMobileModel(this UserPasswordResetTokenValidationResult result)
        {
            return new UserPasswordResetTokenValidationResultMobile
            {
                PasswordPolicyEnabled = result.PasswordPolicyEnabled,
                ResultType = result.ResultType
            };
        }

        public static UserPasswordResetWithTokenResultMobile ToMobileModel(this UserPasswordResetWithTokenResult result)
        {
            return new UserPasswordResetWithTokenResultMobile
            {
                Result = result.Result,
                TokenValidationResult = result.TokenValidationResult
            };
        }
    }
}
