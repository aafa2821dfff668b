/*
 * Handles a logon request that attaches a device, identified by a MAC address in hex form, to the
 * calling user. Logon validates the address and reads the caller's principal through
 * GetLorveniaPrincipal. It then loads the device record and checks the device type, whether the
 * user is locked and whether provisioning allows the move. Only then does Provisioning.MoveDevice
 * transfer the device from its current owner to the caller. Every failure leaves as a
 * WebFaultException carrying a WebApiFault, so the client gets an HTTP status with a fault body.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Controller.Model;
using RenviLix.WebServices.WCFUtils;
using RenviLix.Security;
using RenviLix.Server.SystemPhones;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Exceptions;
using RenviLix.RestServices.Interfaces;
using IpPbx.Web.Model;
using IpPbx.Configuration.Controller;
using SwaggerWcf.Attributes;

namespace RenviLix.RestServices
{
    /// <summary>
    /// One shared instance serves concurrent calls, so the service keeps no per-call state in
    /// fields; each call creates its own adapters in locals.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcfAttribute("/ippbx/client/v1.0/device/logon")]
    public class DeviceLoginService : IDeviceLogonService
    {
        static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.SWS_WS_SERVICES, typeof(DeviceLoginService));

        #region SWS_DLg

        /// <summary>
        /// Login the current user davec on the specified device
        /// </summary>
        [SwaggerWcfTag("LORVENIA Login")]
        public void Logon(string deviceId)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "Logon device with id: " + deviceId);

                // Check device id
                string macAddress;
                // A deviceId that does not parse raises an ArgumentException, which the general
                // catch below turns into a fault through SDiagnostics.HandleException.
                if (!MacAddress.TryParseFromHexString(deviceId, out macAddress))
                {
                    throw new ArgumentException("Invalid mac address: " + deviceId);
                }

                // Get principal (ids)
                SLorveniaPrincipalInternal principal = GetLorveniaPrincipal();

                //Get Device
                LorveniaDataAdapter lorveniaAdapter = new LorveniaDataAdapter();

                UserLorveniaDevice device = lorveniaAdapter.GetUserLorveniaDevice(macAddress);
                if (device == null)
                {
                    // An unknown MAC address is reported as a UserDbException, which the general
                    // catch also maps to a fault.
                    throw new UserDbException(UserDbException.Err.DeviceByMacAddressInvalid, "Device not found: " + macAddress);
                }

                // Only devices of type DC are moved; for any other type the call returns normally
                // with no error and no change.
                if (device.DeviceType != LorveniaDeviceType.DC) { return; }
                //attach to the user

                int userId = principal.GetIpPbxUserID();


                //Check if the user is active
                if ((new UserDataAdapter().GetUserInfoByUserId(userId).Locked))
                {
                    ClassTrace.TraceWarning("Ignoring logon as the user is deactivated(locked)");
                    var err = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Logon: target user is deactivated(locked)");
                    throw new WebFaultException<WebApiFault>(err, err.HttpStatusCode);
                }

                // The license check comes after the lock check, so a locked user gets the
                // deactivation fault even when a license is also missing.
                if (!Provisioning.CanMoveDeviceToUser(device, userId))
                {
                    ClassTrace.TraceWarning("Ignoring logon as the user has no required license");
                    var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.Forbidden, "Logoff: No license!");
                    throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
                }

                // The source owner is taken from device.UserID, so the device moves from whoever
                // currently holds it to the caller.
                Provisioning.MoveDevice(lorveniaAdapter, macAddress, device.UserID, userId);
            }
            catch (WebFaultException<WebApiFault>)
            {
                // Faults already built with their own status, such as the 401 and 403 above, pass
                // through unchanged; without this clause the general catch would remap them
                // through HandleException.
                throw;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("Logon", "Failed with {0}", exc.Message);
                // HandleException picks the status code and fault body for every other exception
                // type.
                var error = SDiagnostics.HandleException(exc);
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
        }

        #endregion
#region Private methods

        /// <summary>
        /// Get the internal LORVENIA principal that is set for the executing thread
        /// </summary>
        /// <returns>SLorveniaPrincipalInternal</returns>
        static SLorveniaPrincipalInternal GetLorveniaPrincipal()
        {
            ClassTrace.TraceVerbose("GetLorveniaPrincipal", "()");
            // Reads the principal that the security layer set for the executing thread. Logon
            // calls this inside its try block, so the 401 fault raised here passes the rethrow
            // clause unchanged.
            var cfgPrincipal = SWSSecurityManager.GetCurrentPrincipal();
            // Only a principal of type SLorveniaPrincipalInternal is accepted; any other principal, or
            // none, is answered with 401.
            var lorveniaPrincipal = cfgPrincipal as SLorveniaPrincipalInternal;
            if (lorveniaPrincipal == null)
            {
                var error = SDiagnostics.CreateWebApiFault(HttpStatusCode.Unauthorized, "Not authorized");
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
            // Traces the identity name and the concrete principal type once the type check has
            // passed.
            ClassTrace.Trace("GetLorveniaPrincipal", "Principal: {0}, Type: {1}", lorveniaPrincipal.Identity.Name, lorveniaPrincipal.GetType().Name);
            return lorveniaPrincipal;
        }

        #endregion

    }
}
