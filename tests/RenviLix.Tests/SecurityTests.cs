using System.Security.Principal;
using System.Threading;
using RenviLix.Security;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class SecurityTests
    {
        [Fact]
        public void CallerPassesWithARoleOfItsProfileAndIsRefusedOthers()
        {
            Database.CreateUser("operator", "Op-2024!x");
            Database.SignIn("operator", "Op-2024!x");

            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR, BuildInRoles.ConfigRead);
            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR));
            Assert.Equal(SSecurityAccessException.AccessErr.NotAuthorized, refused.ErrorCode);
        }

        [Fact]
        public void CallerWithoutPrincipalOfTheServiceIsRefused()
        {
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone"), new[] { "ConfigRead" });

            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigRead));
            Assert.Equal(SSecurityAccessException.AccessErr.AuthenticationFailed, refused.ErrorCode);
        }
    }
}
