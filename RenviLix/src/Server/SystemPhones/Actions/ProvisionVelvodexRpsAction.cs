/*
 * Pushes redirect provisioning files for one phone, identified by hardware id, to a remote
 * registration API. It stores Success or Failed in the device's VelvodexRpsState. The device is
 * looked up, non-provisionable cases are filtered out, and a vendor file builder is picked by
 * phone id or MAC. The builder produces the redirect files, which are uploaded under the licence
 * instance id. Some early exits leave the stored state untouched, while vendor, connection,
 * instance-id, upload and exception failures write Failed back through the data adapter.
 */
using System;
using System.Linq;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.LORVENIA.Provisioning;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Web.Model.Settings;
using Newtonsoft.Json;
using SWConfigDataServicesRef;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.PowerCloud.Model;
using RenviLix.Server.SystemPhones;

namespace RenviLix.Server.SystemPhones.Actions
{
    /// <summary>
    /// Uploads a device's redirect provisioning files and records the outcome in the device's
    /// VelvodexRpsState.
    /// </summary>
    public class ProvisionVelvodexRpsAction : DeviceAction
    {
        private string _hardwareId { get; }

        public ProvisionVelvodexRpsAction(string hardwareId)
        {
            _hardwareId = hardwareId;
        }

        public override void ProcessAction(STraceInfo trace)
        {
            var certificateHandler = new CertificateDataAdapter();
            var lorveniaDataAdapter = new LorveniaDataAdapter();
            // This lookup runs outside the try, so any exception it throws goes to the caller
            // instead of the catch blocks below.
            UserLorveniaDevice device = lorveniaDataAdapter.GetUserLorveniaDevice(_hardwareId);
            
            try
            {
                if (device == null)
                {
                    trace.TraceError("ProvisionVelvodexRpsAction",  "Cannot find device: " + _hardwareId);
                    // Together with the DECT, no-vendor and null-provisioning exits, this return
                    // leaves VelvodexRpsState unchanged.
                    return;
                }

                if (device.DeviceType == LorveniaDeviceType.DECTHandsetGap)
                {
                    trace.TraceVerbose("ProvisionVelvodexRpsAction", "no OpenVpn support for DECT handsets");
                    return;
                }

                if (!Provisioning.AnyVendors())
                {
                    trace.TraceError("ProvisionVelvodexRpsAction", "No Vendors available");
                    return;
                }

                trace.Trace("ProvisionVelvodexRpsAction", "Device: " + _hardwareId);
                IProvisioningFileBuilder vendorImpl;

                bool vendorSpecified;
                // Without a phone id, the vendor is resolved from the MAC address. Otherwise the
                // phone id picks it, and the firmware and model outputs are ignored.
                if (String.IsNullOrEmpty(device.PhoneID))
                {
                    vendorImpl = Provisioning.GetVendorImpl(device.MacAddress, out vendorSpecified);
                }
                else
                {
                    vendorImpl = Provisioning.GetVendorImpl(device.PhoneID, out FirmwareFileType fileType, out VendorDeviceInfo vendorModel);
                }

                if (vendorImpl == null)
                {
                    // This failure and the exception handlers set VelvodexRpsState to
                    // Failed.
                    device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                    lorveniaDataAdapter.PutPhoneDevice(device);
                    trace.TraceError("ProvisionVelvodexRpsAction", "No vendor package found for deviceTypeId=" + device.PhoneID + " or macAddress=" + device.MacAddress);
                    return;
                }

                var requestContext = new RedirectDeviceConfig
                {
                    MacAddress = device.MacAddress,
                    PhoneId = device.PhoneID,
                    ProvisioningUrl = Provisioning.GetProvisioningUrl(null)
                };
                var deviceProvisioning = vendorImpl.GetRedirectDeviceProvisioning(requestContext);

                if (deviceProvisioning == null)
                {
                    // Returning here writes no state and traces nothing.
                    return;
                }

                using (var apiWrapper = new PbxRegisterApi(true))
                {
                    //Establish the wrapper connection
                    if (!apiWrapper.Connected)
                    {
                        device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                        lorveniaDataAdapter.PutPhoneDevice(device);
                        trace.TraceError("ProvisionVelvodexRpsAction", "No connection to FenveDor");
                        return;
                    }

                    //Ensure we have the required registration information
                    string instanceId = LicenseManager.InstanceId;
                    if (string.IsNullOrEmpty(instanceId))
                    {
                        device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                        lorveniaDataAdapter.PutPhoneDevice(device);
                        trace.TraceError("ProvisionVelvodexRpsAction", "No Instance Id");
                        return;
                    }

                    // The builder's runtime class name is sent as the vendor identifier. Blocking
                    // on .Result wraps any failure in an AggregateException, which is handled by
                    // the first catch.
                    var result = apiWrapper.UploadPhoneFiles(instanceId, vendorImpl.GetType().Name, device, deviceProvisioning).Result;

                    // Success needs every file to have succeeded in both CDS and S3. An empty
                    // FileResults also counts as Success, because All returns true for an empty
                    // set.
                    if (result != null && result.FileResults.All(x => (x.Value.CdsSucceeded && x.Value.S3Succeeded)))
                    {
                        device.VelvodexRpsState = VelvodexRpsDeviceState.Success;
                        lorveniaDataAdapter.PutPhoneDevice(device);
                    }
                    else
                    {
                        device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                        lorveniaDataAdapter.PutPhoneDevice(device);
                    }

                    trace.Trace("ProvisionVelvodexRpsAction",  $"{device.HardwareId} New VelvodexRpsState {device.VelvodexRpsState}");
                    if(result == null)
                        return;

                    // The full result is dumped as indented JSON. On failure this is a warning,
                    // and on success it happens only when the switch is at Verbose.
                    if (device.VelvodexRpsState == VelvodexRpsDeviceState.Failed)
                    {
                        STrace.WriteBlock(trace, System.Diagnostics.TraceLevel.Warning, JsonConvert.SerializeObject(result, Formatting.Indented));
                    }
                    else if (trace.TraceSwitch.Level == System.Diagnostics.TraceLevel.Verbose)
                    {
                        STrace.WriteBlock(trace, System.Diagnostics.TraceLevel.Verbose, JsonConvert.SerializeObject(result, Formatting.Indented));
                    }
                }
            }
            catch (AggregateException ex)
            {
                // Only the top-level message of the flattened exception is traced. Inner messages
                // are not included.
                trace.Trace("ProvisionVelvodexRpsAction",  "Failed with: AggregateException " + ex.Flatten().Message);
                if (device != null)
                {
                    device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                    lorveniaDataAdapter.PutPhoneDevice(device);
                }
            }
            catch (Exception ex)
            {
                trace.Trace("ProvisionVelvodexRpsAction", "Failed with:" + ex.GetType().Name + ": " + ex.Message);
                if (device != null)
                {
                    device.VelvodexRpsState = VelvodexRpsDeviceState.Failed;
                    lorveniaDataAdapter.PutPhoneDevice(device);
                }
            }
        }
    }
}
