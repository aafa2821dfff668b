using IpPbx.Configuration.Model.Info;

namespace IpPbx.Web.Model
{
    // The results of the password reset steps as the login service returns them to clients.

    public class UserPasswordResetRequestCreateResultMobile
    {
        public PasswordResetRequestResultType Result { get; set; }
        public string Detail { get; set; }
    }

    public class UserPasswordResetTokenValidationResultMobile
    {
        public PasswordResetRequestTokenValidationResultType ResultType { get; set; }
        public bool PasswordPolicyEnabled { get; set; }
    }

    public class UserPasswordResetWithTokenResultMobile
    {
        public UserPasswordResetWithTokenResultType Result { get; set; }
        public PasswordResetRequestTokenValidationResultType TokenValidationResult { get; set; }
    }
}
