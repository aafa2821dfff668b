using IpPbx.Configuration.Controller;

namespace IpPbx.Configuration.Model
{
    /// <summary>The SIP digest hash of a password (HA1), as the login data adapter stores it.</summary>
    public static class PasswordHasher
    {
        public static string Md5HashPassword(string sipUserName, string sipRealm, string sipPassword)
        {
            return LoginDataAdapter.Md5HashPassword(sipUserName, sipRealm, sipPassword);
        }
    }
}
