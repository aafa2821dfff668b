/*
 * Authenticates a provisioning device by its MAC address. The digest constructor goes through
 * Refresh(header), which normalizes the MAC, loads the device and checks the digest against its
 * PIN. The string constructor builds an unauthenticated principal that only loads the device data.
 * The parameterless Refresh looks up the device, grants no roles and no lock, and takes the PIN
 * from the DECT system for TDect devices and from the device otherwise, then loads the owning
 * user. Validate reuses the cached PIN; unlike the internal-number principal, no failure counters
 * are kept.
 */
using System;
using System.Security.Principal;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.LORVENIA.Provisioning.Model.DataAnnotations;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Security.HTTPDigest;

namespace RenviLix.Security
{
    public class SLorveniaPrincipalMacAddress : SLorveniaPrincipal
    {
        public string MacAddress { get; private set; }        

        public SLorveniaPrincipalMacAddress(DigestHeaderMacAddress header)
            : base(new GenericIdentity(header.MacAddress))
        {
            SPrincipal.ClassTrace.TraceInfo("SLorveniaPrincipal", "Digest ({0})", header.MacAddress);
            Refresh(header);
        }

        /// <summary>
        /// Creates unauthenticated provisioning client principal
        /// </summary>
        public SLorveniaPrincipalMacAddress(string normalizedMacAddress) : base(new GenericIdentity(normalizedMacAddress))
        {
            SPrincipal.ClassTrace.TraceInfo("SLorveniaPrincipal", "No authentication ({0})", normalizedMacAddress);
            // Set before Refresh so the device lookup runs; this path does no parsing, so the
            // caller must already pass the normalized form.
            MacAddress = normalizedMacAddress;
            Refresh();            
        }

        public sealed override void Refresh()
        {
            // An empty MAC skips the lookup and leaves all fields as they were.
            if (string.IsNullOrEmpty(MacAddress)) { return; }

            var lorveniaDataAdapter = new LorveniaDataAdapter();
            UserLorveniaDevice userLorveniaDevice = lorveniaDataAdapter.GetUserLorveniaDevice(MacAddress);

            if (userLorveniaDevice == null)
            {
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_LDAP_UNKNOWN_USER,
                    MacAddress);
            }

            m_RoleNames = new System.Collections.Specialized.StringCollection();
            m_bPasswordExpired = false;
            // Device principals are never marked locked here.
            m_bLocked = false;

            // Set before the PIN is chosen, so a DECT failure below still leaves roles and init
            // time updated.
            m_InitTime = DateTime.Now;

            // TDect devices authenticate with the PIN of their DECT system, so a missing
            // DectSystemId makes authentication fail with the marker "DectSystemNull".
            if (userLorveniaDevice.DeviceType == LorveniaDeviceType.TDect)
            {
                if(!userLorveniaDevice.DectSystemId.HasValue)
                {
                    throw new SSecurityAccessException(
                        SSecurityAccessException.AccessErr.AuthenticationFailed,
                        SMessageResources.ERR_LDAP_UNKNOWN_USER,
                        "DectSystemNull");
                }

                Pin = lorveniaDataAdapter.GetDecSystemPin(userLorveniaDevice.DectSystemId.Value);
            }
            else
            {
                Pin = userLorveniaDevice.Pin;
            }

            var userDataAdapter = new UserDataAdapter();
            // UserInfo is loaded last; if no user matches, it stays null and the later log
            // shows no user name.
            UserInfo = userDataAdapter.GetUserInfoByUserId(userLorveniaDevice.UserID);            
        }

        public void Refresh(DigestHeaderMacAddress header)
        {
            SPrincipal.ClassTrace.TraceVerbose("Refresh", "Digest ({0}))", header.MacAddress);

            string normalizedMacAddress;
            // On success the normalized form is used for the lookup; otherwise the raw header
            // value is kept and the lookup is still attempted.
            if (IpPbx.LORVENIA.Provisioning.Model.DataAnnotations.MacAddress.TryParseFromHexString(header.MacAddress, out normalizedMacAddress))
            {
                MacAddress = normalizedMacAddress;
                SPrincipal.ClassTrace.TraceVerbose("Refresh", "(normalized: {0}))", header.MacAddress);
            }
            else
            {
                MacAddress = header.MacAddress;
                SPrincipal.ClassTrace.TraceWarning("Refresh", "Digest: Invalid mac address: '{0}'", header.MacAddress);
            }
            
            Refresh();

            // Compares against the PIN chosen by Refresh(); no failure count is recorded for
            // devices.
            if (!DigestValidator.Validate(header, Pin))
            {
                SPrincipal.ClassTrace.TraceWarning("Refresh", "Digest: ({0}) Pin does not match.", MacAddress);
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_INTERFACE_LANPHONE_AUTHENTICATION_FAILED,
                    MacAddress);
            }

            // UserInfo may be null when no user matches the device, hence the null check for the
            // log.
            SPrincipal.ClassTrace.TraceVerbose("Refresh", "Digest: macAddress: {0}/ user: {1} is authenticated successfully", MacAddress, UserInfo != null ? UserInfo.Name : null);            
            m_InitTime = DateTime.Now;
        }

        public void Validate(DigestHeaderMacAddress header)
        {
            // With no cached PIN or MAC the full Refresh(header) path reloads the device before
            // the digest check.
            if (string.IsNullOrEmpty(Pin) || string.IsNullOrEmpty(MacAddress))
            {
                Refresh(header);
                return;
            }

            // Uses the cached Pin without reloading the device, so a changed PIN takes effect only
            // after a Refresh.
            if (!(DigestValidator.Validate((header), Pin)))
            {
                SPrincipal.ClassTrace.TraceWarning("Refresh", "Digest: ({0}) Pin does not match.", MacAddress);
                throw new SSecurityAccessException(
                    SSecurityAccessException.AccessErr.AuthenticationFailed,
                    SMessageResources.ERR_INTERFACE_LANPHONE_AUTHENTICATION_FAILED,
                    MacAddress);
            }
        }
    }
}
