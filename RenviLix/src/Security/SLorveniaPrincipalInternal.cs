/*
 * Authenticates a phone by its internal number with HTTP digest against the user's LAN phone PIN.
 * The constructor names the identity after the number and calls Refresh(header). That method
 * stores the number, lets the parameterless Refresh load the user, PIN and lock state, then checks
 * the digest, raising the PIN failure counter on mismatch and resetting it on success. Validate
 * handles later requests with the cached PIN and only goes through the full reload when the PIN or
 * number is still empty.
 */
using System;
using System.Security.Principal;

using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;

using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.HTTPDigest;

namespace RenviLix.Security
{
    public class SLorveniaPrincipalInternal : SLorveniaPrincipal
    {
        public string InternalNumber { get; private set; }

        public SLorveniaPrincipalInternal(DigestHeaderInternal header)
            : base(new GenericIdentity(header.InternalNumber))
        {
            SPrincipal.ClassTrace.TraceInfo("SLorveniaPrincipal", "Digest ({0})", header.InternalNumber);
            Refresh(header);
        }

        public sealed override void Refresh()
        {
            // Without a number there is nothing to look up, so Pin, UserInfo and m_InitTime keep
            // their previous values.
            if (string.IsNullOrEmpty(InternalNumber)) { return; }

            var userDataAdapter = new UserDataAdapter();
            UserPhoneConfig userPhoneConfig;
            // The out parameter supplies the phone configuration from which the lock state and the
            // PIN are taken below.
            UserInfo = userDataAdapter.GetUserInfoByInternalNumber(InternalNumber, out userPhoneConfig);

            if (UserInfo == null)
            {
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed, SMessageResources.ERR_LDAP_UNKNOWN_USER, InternalNumber);
            }

            // Phone principals get an empty role list.
            m_RoleNames = new System.Collections.Specialized.StringCollection();
            m_bPasswordExpired = false;
            m_bLocked = userPhoneConfig.Locked;

            Pin = userPhoneConfig.LanPhonePin;

            m_InitTime = DateTime.Now;
        }

        public void Refresh(DigestHeaderInternal header)
        {
            SPrincipal.ClassTrace.TraceVerbose("Refresh", "Digest ({0}))", header.InternalNumber);
            // Must be set before Refresh(), which reads InternalNumber for the lookup and would
            // otherwise return early without loading Pin.
            InternalNumber = header.InternalNumber;
            SPrincipal.ClassTrace.TraceVerbose("Refresh", "({0})", header.InternalNumber);
            Refresh();

            var userDataAdapter = new UserDataAdapter();

            // The digest is checked against the PIN just loaded; a mismatch raises the failure
            // count for the user and throws, so the counter reset below runs only on success.
            if (!DigestValidator.Validate(header, Pin))
            {
                userDataAdapter.IncreasePhonePinAuthFailedCount(UserInfo.UserId);

                SPrincipal.ClassTrace.TraceWarning("Refresh", "Digest: ({0}) Pin does not match.", InternalNumber);
                throw new SSecurityAccessException(SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_INTERFACE_LANPHONE_AUTHENTICATION_FAILED,
                    InternalNumber);
            }

            userDataAdapter.ResetPhonePinAuthFailedCount(UserInfo.UserId);

            SPrincipal.ClassTrace.TraceVerbose("Refresh", "Digest: macAddress: {0}/ user: {1} is authenticated successfully", InternalNumber, UserInfo.Name);
            // Restarts the expiry clock from the moment of successful digest authentication.
            m_InitTime = DateTime.Now;
        }

        public void Validate(DigestHeaderInternal header)
        {
            // With no cached PIN or number the full Refresh(header) path reloads the user before
            // checking the digest.
            if (string.IsNullOrEmpty(Pin) || string.IsNullOrEmpty(InternalNumber))
            {
                Refresh(header);
                return;
            }

            var userDataAdapter = new UserDataAdapter();

            // Checks against the cached Pin without reloading the user, so a PIN changed in the
            // configuration is seen only after the next Refresh.
            if (!(DigestValidator.Validate(header, Pin)))
            {
                SPrincipal.ClassTrace.TraceWarning("Refresh", "Digest: ({0}) Pin does not match.", InternalNumber);
                userDataAdapter.IncreasePhonePinAuthFailedCount(UserInfo.UserId);
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_INTERFACE_LANPHONE_AUTHENTICATION_FAILED,
                    InternalNumber);
            }

            userDataAdapter.ResetPhonePinAuthFailedCount(UserInfo.UserId);
        }
    }
}
