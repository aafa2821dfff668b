/*
 * Checks the rules for signing in and setting passwords. Failed logins lock an account at the
 * configured maximum, an administrator can set only passwords the policy accepts, and the policy
 * rejects passwords that are too short or too simple. Failures surface as exceptions whose error
 * code or message id tells the cause.
 */
using System.Threading;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Model.Info;
using RenviLix.Security;
using RenviLix.WebServices;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class LoginTests
    {
        [Fact]
        public void WrongPasswordsLockTheUserAtTheConfiguredMaximum()
        {
            // The lock limit of 2 set here is the one the assertions below expect.
            Database.Execute("UPDATE GlobalConfig SET MaxFailedLoginAttempts = 2");
            FailedAttempts.MaxAttempts = -1;
            int userId = Database.CreateUser("guesser", "Right-2024!");
            Database.SignIn("admin", "admin");

            // The first wrong password is reported as invalid credentials, not as a lock.
            var first = Assert.Throws<SSecurityAccessException>(() => SPrincipal.GetIpPbxPrincipal("guesser", "wrong"));
            Thread.Sleep(1100); // failures within a second of the last one count once
            // The second failure comes after the one-second window, so it counts on its own and
            // reaches the limit of 2. After that even the right password is refused.
            var second = Assert.Throws<SSecurityAccessException>(() => SPrincipal.GetIpPbxPrincipal("guesser", "wrong"));
            var afterLock = Assert.Throws<SSecurityAccessException>(() => SPrincipal.GetIpPbxPrincipal("guesser", "Right-2024!"));

            Assert.Equal(SSecurityAccessException.AccessErr.InvalidCredentials, first.ErrorCode);
            Assert.Equal(SMessageResources.SecurityAccountIsLocked, second.MessageID);
            Assert.Equal(SMessageResources.SecurityAccountIsLocked, afterLock.MessageID);
            // The lock is stored on the user's record, not just reported by the exception.
            Assert.True(new UserDataAdapter().GetUser(userId).Locked);
        }

        [Fact]
        public void AdministratorSetsOnlyPasswordsThePolicyAllows()
        {
            int userId = Database.CreateUser("newcomer", "Start-2024!");
            // Turns the password policy on for this user only.
            Database.Execute("UPDATE Users SET PasswordPolicyEnabled = 1 WHERE UserID = @p0", userId);
            Database.SignIn("admin", "admin");
            var facade = new CUserEnumImpl();

            // A weak password comes back as a result value rather than an exception, and the
            // stored password stays unchanged.
            UserPasswordSetResult weak = facade.SetUserCredentials(userId, "newcomer", "password", false);
            UserPasswordSetResult strong = facade.SetUserCredentials(userId, "newcomer", "Changed-2024!", false);

            Assert.Equal(UserPasswordSetResultType.PasswordComplexityViolation, weak.Result);
            Assert.Equal(UserPasswordSetResultType.Success, strong.Result);
            // The accepted password is what the user signs in with afterwards.
            Assert.Equal(userId, SPrincipal.GetIpPbxPrincipal("newcomer", "Changed-2024!").GetIpPbxUserID());
        }

        [Fact]
        public void UserPasswordsAreCheckedForLengthAndComplexity()
        {
            // "Ab1!" has only four characters and fails on length. "abcdefghijkl" is long enough
            // but only lowercase letters and fails on complexity. "Abcdefgh-123" mixes cases,
            // digits and a symbol and passes without throwing.
            var tooShort = Assert.Throws<SSecurityException>(() => PasswordPolicy.CheckPasswordPolicy("someone", "Ab1!"));
            var tooSimple = Assert.Throws<SSecurityException>(() => PasswordPolicy.CheckPasswordPolicy("someone", "abcdefghijkl"));
            PasswordPolicy.CheckPasswordPolicy("someone", "Abcdefgh-123");

            Assert.Equal(SMessageResources.SubscriberPasswordTooShort, tooShort.MessageID);
            Assert.Equal(SMessageResources.SubscriberPasswordPolicyViolation, tooSimple.MessageID);
        }
    }
}
