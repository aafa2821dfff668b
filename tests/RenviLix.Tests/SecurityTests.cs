/*
 * Tests how the service's role checks treat callers, set up through the shared Database helper and
 * Thread.CurrentPrincipal. A signed-in user passes a check that names one role it holds and is
 * refused one that names only a role it lacks. A plain GenericPrincipal is refused as
 * unauthenticated. A cloud principal built from token claims reports its AdminProfile claim.
 * Facade calls from a user with admin profile 2 fault. The "database" collection keeps these tests
 * from running in parallel with the rest of that collection.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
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

            // This call passes while the next, naming SecureValuesR alone, fails with
            // NotAuthorized, so one held role among those listed is enough.
            SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR, BuildInRoles.ConfigRead);
            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SecureValuesR));
            Assert.Equal(SSecurityAccessException.AccessErr.NotAuthorized, refused.ErrorCode);
        }

        [Fact]
        public void CallerWithoutPrincipalOfTheServiceIsRefused()
        {
            // A GenericPrincipal carries the role name only as a string, and the check reports
            // AuthenticationFailed for it, not NotAuthorized.
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("someone"), new[] { "ConfigRead" });

            var refused = Assert.Throws<SSecurityAccessException>(() => SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigRead));
            Assert.Equal(SSecurityAccessException.AccessErr.AuthenticationFailed, refused.ErrorCode);
        }

        [Fact]
        public void CloudCallerIsToldTheAdminProfileOfItsToken()
        {
            _ = Database.ConnectionString;
            // The "exp" claim is in Unix seconds, one hour ahead, so the token is still unexpired
            // when the facade reads it.
            long expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var token = new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, "cloud.admin@example.com"),
                new Claim("InstanceId", string.Empty),
                new Claim("AdminProfile", "IpPbxAdministrator"),
                new Claim("exp", expires.ToString()),
            }, "jwt"));
            Thread.CurrentPrincipal = new SPowerCloudPrincipal(token, "encoded-token");

            // Only the first out value, the administrative profile, is checked; the other four are
            // discarded.
            new CAdminFacadeImpl().GetCurrentUserRoles(out string administrativeProfile, out _, out _, out _, out _);

            Assert.Equal("IpPbxAdministrator", administrativeProfile);
        }

        [Fact]
        public void UserWithoutAdminRoleIsRefusedAnotherUsersBusyForwardingNumberBeforeItsPermissionIsRead()
        {
            int blocked = Database.CreateUser("nofwd", "NoFwd-2024!x");
            // The blocked user's EnableForwardings entry is stored as 0, and the change callback
            // does nothing.
            new UserProfileDataAdapter().PutKeyValuePairs(blocked, UserProfileDataAdapter.KeyValuePairListName.Main, new[] { new ProfileEntry { Key = "EnableForwardings", ValueInt = 0 } }, change => { });
            Database.CreateUser("fwdcaller", "FwdCaller-2024!", adminProfileId: 2);
            Database.SignIn("fwdcaller", "FwdCaller-2024!");

            // The fault's MessageID names the resource entry, so it is compared with nameof.
            var refused = Assert.Throws<FaultException<TException>>(() => new CIppbxServerFacadeImpl().SetForwardOnBusyNumber(blocked, "200"));
            Assert.Equal(nameof(SMessageResources.NoPrivilege), refused.Detail.MessageID);
        }

        [Fact]
        public void PhonesLocalWebAccessPasswordIsResetAndReadByTheAdministratorOnly()
        {
            Database.CreateUser("phoneuser", "PhoneUser-2024!", adminProfileId: 2);
            var facade = new CLorveniaFacadeImpl();
            Database.SignIn("admin", "admin");
            // The administrator first resets the password, then reads it, so a value is known
            // before the other user tries.
            facade.ResetLORVENIALocalWebAccessPassword();
            string password = facade.GetLORVENIALocalWebAccessPassword();
            Assert.NotEmpty(password);

            Database.SignIn("phoneuser", "PhoneUser-2024!");
            // The user with admin profile 2 gets a fault both on reading and on resetting.
            Assert.Throws<FaultException<TException>>(() => facade.GetLORVENIALocalWebAccessPassword());
            Assert.Throws<FaultException<TException>>(() => facade.ResetLORVENIALocalWebAccessPassword());

            Database.SignIn("admin", "admin");
            // Reading the same value again shows that the refused reset left the password
            // unchanged.
            Assert.Equal(password, facade.GetLORVENIALocalWebAccessPassword());
        }
    }
}
