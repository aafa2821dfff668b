using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Model.DataAnnotations
{
    /// <summary>
    /// A login name: it must serve as the local part of an e-mail address (the login with the
    /// tenant domain forms the user principal name). Where allowDomain is set, a full
    /// "login@domain" form is accepted too. Null and empty are left to [Required].
    /// </summary>
    public class LoginAttribute : ValidationAttribute
    {
        private readonly bool allowDomain;

        public LoginAttribute(bool allowDomain)
        {
            this.allowDomain = allowDomain;
        }

        public override bool IsValid(object value)
        {
            var login = value as string;
            if (string.IsNullOrEmpty(login))
            {
                return true;
            }

            if (login.Contains("@") && !allowDomain)
            {
                return false;
            }

            return new EmailAddressAttribute().IsValid(login.Contains("@") ? login : login + "@domain.com");
        }
    }
}
