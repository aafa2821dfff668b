namespace IpPbx.Web.Model.Parameters
{
    // The requests of the password reset steps: ask for a reset mail, check its token, set the
    // new password with the token.

    public class UserPasswordResetRequestCreateMobile
    {
        public string UserEmailAddress { get; set; }
    }

    public class UserPasswordResetRequestValidateMobile
    {
        public string ResetToken { get; set; }
    }

    public class UserPasswordResetRequestPerformMobile
    {
        public string ResetToken { get; set; }
        public string Password { get; set; }
    }
}
