/*
 * Handles a logoff request that hands a device, identified by a MAC address in hex form, from its
 * owner back to the shared pool user. Logoff validates the address and reads a MAC-address
 * principal through GetLorveniaPrincipal. It then loads the device and requires that the caller
 * owns it, that the pool user exists and that the owner has a LAN phone PIN. Only then does
 * Provisioning.MoveDevice transfer the device. Each failed check raises a WebFaultException with a
 * WebApiFault, and any other exception is mapped to one in the general catch.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Web.Model;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Security;
using RenviLix.Server.SystemPhones;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.RestServices.Interfaces;
using SWConfigDataSharedLib.Helpers;
using SwaggerWcf.Attributes;

namespace RenviLix.RestServices
{
    /// <summary>
    /// One shared instance handles concurrent calls, so all request state lives in locals of
    /// Logoff.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcfAttribute("/ippbx/client/v1.0/device/logoff")]
    public class DeviceLogoffService : IDeviceLogoffService
    {
        static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SWS_WS_SERVICES, typeof(DeviceLogoffService));

        #region SWS_DLg

        /// <summary>
        /// Logoff the current user daved on the specified device.
        /// </summary>
        [SwaggerWcfTag("LORVENIA Logoff")]
        public void Logoff(string deviceId)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "Logoff device with id: " + deviceId);

                // Check device id
                string macAddress;
                // An unparsable deviceId raises an ArgumentException, which HandleException in the
                // general catch turns into a fault.
                if (!MacAddress.TryParseFromHexString(deviceId, out macAddress))
                {
                    throw new ArgumentException("Invalid mac address: " + deviceId);
                }

                // Get principal (ids)
                SLorveniaPrincipalMacAddress principal = GetLorveniaPrincipal();

                LorveniaDataAdapter lorveniaAdapter = new LorveniaDataAdapter();

                UserLorveniaDevice device = lorveniaAdapter.GetUserLorveniaDevice(macAddress);
                if (device == null)
                {
                    throw new UserDbException(UserDbException.Err.DeviceByMacAddressInvalid, "Device not found: " + macAddress);
                }
                // Ownership is compared by IpPbx user id. For example, a device owned by user 12
                // and a caller with id 15 give 403 Forbidden, and the device stays where it is.
                if (device.UserID != principal.GetIpPbxUserID())
                {
                    ClassTrace.TraceWarning("Logoff", "Authenticated user '{0}' is not owning addresses device '{1}", principal.GetIpPbxUserName(), device.MacAddress);
                    var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Logoff: Authenticated user is not owning addresses device.");
                    throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
                }

                //Get poolUser
                UserDataAdapter dataAdapter = new UserDataAdapter();
                // The shared pool is the user with short name "lorveniaPool"; an id of 0 means no such
                // user exists and the call answers 404.
                int poolUserId = dataAdapter.GetUserIdByShortname("lorveniaPool");
                if (poolUserId == 0)
                {
                    ClassTrace.TraceWarning("No lorveniaPool user found!");
                    var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.NotFound, "Logoff: No lorveniaPool user found!");
                    throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
                }

                // The PIN is checked for the device's owner, which at this point equals the
                // caller. Without a PIN the call answers 403 and MoveDevice is not reached.
                if (!dataAdapter.UserHasLanPhonePin(device.UserID))
                {
                    ClassTrace.TraceWarning("Ignoring logoff as the user has no PIN defined");
                    var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Logoff: No PIN defined for the user!");
                    throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
                }

                // MoveDevice runs only after every check above has passed, and it moves the device
                // from its owner to the pool user's id.
                Provisioning.MoveDevice(lorveniaAdapter, macAddress, device.UserID, poolUserId);
            }
            catch (WebFaultException<WebApiFault>)
            {
                // Faults built above with their own status (401, 403, 404) are rethrown as they
                // are; otherwise the general catch would remap them through HandleException.
                throw;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("Logoff", "Failed with {0}", exc.Message);
                // HandleException chooses the status code and fault body for every other exception
                // type.
                var error = SDiagnostics.HandleException(exc);
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
        }

        #endregion
#region Private methods

        /// <summary>
        /// Get the PrincipalMacAddress that is set for the executing thread
        /// </summary>
        /// <returns>SLorveniaPrincipalMacAddress</returns>
        static SLorveniaPrincipalMacAddress GetLorveniaPrincipal()
        {
            ClassTrace.TraceVerbose("GetLorveniaPrincipal", "()");
            // Reads the principal that the security layer set for the executing thread. Logoff
            // calls this inside its try block, so the 401 raised here passes the rethrow clause
            // unchanged.
            var cfgPrincipal = SWSSecurityManager.GetCurrentPrincipal();
            // Only a principal of type SLorveniaPrincipalMacAddress is accepted here; any other
            // principal, or none, is answered with 401.
            var lorveniaPrincipal = cfgPrincipal as SLorveniaPrincipalMacAddress;
            if (lorveniaPrincipal == null)
            {
                var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.Unauthorized, "Not authorized");
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
            ClassTrace.Trace("GetLorveniaPrincipal", "Principal: {0}, Type: {1}", lorveniaPrincipal.Identity.Name, lorveniaPrincipal.GetType().Name);
            return lorveniaPrincipal;
        }

        #endregion

    }
}
