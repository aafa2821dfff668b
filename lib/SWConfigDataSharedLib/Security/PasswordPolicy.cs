using System.Linq;

namespace SWConfigDataSharedLib.Security
{
    /// <summary>
    /// The password policy of user passwords: at least <see cref="MinimumLength"/> characters and
    /// characters of three of the four kinds upper case, lower case, digit, other.
    /// </summary>
    public class PasswordPolicy
    {
        public const int MinimumLength = 8;

        public static bool HasMinimumLength(string password) => password != null && password.Length >= MinimumLength;

        /// <summary>Whether the password meets the whole policy (length and complexity).</summary>
        public static bool IsValid(string password)
        {
            if (!HasMinimumLength(password))
                return false;
            int kinds = (password.Any(char.IsUpper) ? 1 : 0) + (password.Any(char.IsLower) ? 1 : 0)
                        + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            return kinds >= 3;
        }
    }
}
