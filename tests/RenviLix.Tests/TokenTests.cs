/*
 * Checks the access tokens issued for a signed-in principal. A token validates back to the claims
 * of its user, a token whose middle part has been swapped is refused, and a first-factor token is
 * refused as lacking the second factor.
 */
using System.Linq;
using RenviLix.Security;
using SWConfigDataSharedLib.Exceptions;
using Xunit;

namespace RenviLix.Tests
{
    [Collection("database")]
    public class TokenTests
    {
        [Fact]
        public void IssuedAccessTokenValidatesToItsUser()
        {
            SPrincipal principal = Database.SignIn("admin", "admin");

            string token = SWSSecurityManager.GetSecurityToken(principal);

            var claims = SWSSecurityManager.GetClaimsPrincipal("admin", token);
            Assert.Equal("1", claims.Claims.Single(c => c.Type == "UserId").Value);
        }

        [Fact]
        public void ChangedTokenIsRefused()
        {
            string token = SWSSecurityManager.GetSecurityToken(Database.SignIn("admin", "admin"));
            // The token splits on dots into header, payload and signature; pasting another token's
            // payload between this header and signature leaves a signature that no longer matches.
            string[] parts = token.Split('.');
            string otherPayload = SWSSecurityManager.GetSecurityToken(Database.SignIn("admin", "admin"), AccessTokenType.FirstFactor).Split('.')[1];

            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.GetClaimsPrincipal("admin", parts[0] + "." + otherPayload + "." + parts[2]));
            Assert.Equal(SSecurityAccessException.AccessErr.SecurityTokenValidationFailed, refused.ErrorCode);
        }

        [Fact]
        public void FirstFactorTokenIsNoAccessToken()
        {
            // This token is intact, so the refusal comes from its type and not from its signature.
            string token = SWSSecurityManager.GetSecurityToken(Database.SignIn("admin", "admin"), AccessTokenType.FirstFactor);

            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.GetClaimsPrincipal("admin", token));
            Assert.Equal(SSecurityAccessException.AccessErr.Not2FA, refused.ErrorCode);
        }
    }
}
