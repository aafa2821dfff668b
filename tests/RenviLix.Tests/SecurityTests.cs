/*
 * Tests how the web service security manager judges the calling principal. A signed-in user passes
 * when it holds any of the roles asked for and is refused with NotAuthorized otherwise. A
 * principal of another type is refused as unauthenticated even when it carries the role name. A
 * cloud principal built from token claims reports the admin profile named in its claims.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using RenviLix.Security;
using RenviLix.WebServices;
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

            // The call passes because one listed role is enough: the new user's profile holds the
            // read role but not the secure values role, as the next call shows.
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR, BuildInRoles.ConfigRead);
            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR));
            Assert.Equal(SSecurityAccessException.AccessErr.NotAuthorized, refused.ErrorCode);
        }

        [Fact]
        public void CallerWithoutPrincipalOfTheServiceIsRefused()
        {
            // A plain GenericPrincipal carries the role name only as text and is not a principal
            // of the service's own type.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone"), new[] { "ConfigRead" });

            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigRead));
            Assert.Equal(SSecurityAccessException.AccessErr.AuthenticationFailed, refused.ErrorCode);
        }

        [Fact]
        public void CloudCallerIsToldTheAdminProfileOfItsToken()
        {
            // The value is discarded; the property is read only for its side effect on the
            // Database helper.
            _ = Database.ConnectionString;
            // The exp claim holds Unix seconds one hour ahead, so the token has not expired when
            // the facade reads it.
            long expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var token = new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, "cloud.admin@example.com"),
                new Claim("InstanceId", string.Empty),
                new Claim("AdminProfile", "IpPbxAdministrator"),
                new Claim("exp", expires.ToString()),
            }, "jwt"));
            Thread.CurrentPrincipal = new SPowerCloudPrincipal(token, "encoded-token");

            new CAdminFacadeImpl().GetCurrentUserRoles(out string administrativeProfile, out _, out _, out _, out _);

            Assert.Equal("IpPbxAdministrator", administrativeProfile);
        }
    }
}
