/*
 * Extends the shared password policy with a default-policy setting read from the platform, and
 * with a check that turns a rejected password into an SSecurityException naming the user.
 */
using IpPbx.Configuration.Controller.Adapter;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security;

namespace RenviLix.Security
{
    public class PasswordPolicy : SWConfigDataSharedLib.Security.PasswordPolicy
    {
        public static DefaultPasswordPolicyEnabled DefaultPasswordPolicyEnabled
        {
            get
            {
                // A new adapter queries the platform on every read, so no value is cached.
                return (DefaultPasswordPolicyEnabled)new PlatformDataAdatper().GetDefaultPasswordPolicyEnabled();
            }
        }
        
        public static new void CheckPasswordPolicy(string userName, string newPassword)
        {
            if (!SWConfigDataSharedLib.Security.PasswordPolicy.IsValid(newPassword))
            {
                // Length is tested only after IsValid fails, so a too-short password gets its own
                // message and every other rejection gets the general one.
                if (!HasMinimumLength(newPassword))
                {
                    throw new SSecurityException(SWConfigDataSharedLib.Exceptions.SMessageResources.SubscriberPasswordTooShort,
                        new object[] { userName });
                }
                throw new SSecurityException(SWConfigDataSharedLib.Exceptions.SMessageResources.SubscriberPasswordPolicyViolation,
                    new object[] { userName });
            }
        }
    }
}
