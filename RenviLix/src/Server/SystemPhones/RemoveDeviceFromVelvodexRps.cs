/*
 * Removes a Velvodex phone's or softphone's phone files through PbxRegisterApi when the device
 * ever had its OpenVPN or RPS state set. The action is built with a device and run through
 * ProcessAction, which filters the device, then calls RemovePhoneFilesByDevice; every failure is
 * traced and none is rethrown.
 */
using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;
using RenviLix.Server.PowerCloud;
using System;

namespace RenviLix.Server.SystemPhones
{
    public class RemoveDeviceFromVelvodexRps : DeviceAction
    {
        private IpPbx.Configuration.Model.Entities.UserLorveniaDevice _device { get; set; }

        public RemoveDeviceFromVelvodexRps(IpPbx.Configuration.Model.Entities.UserLorveniaDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// A null device is traced as an error. Other device types, and devices whose OpenVPN and
        /// RPS states are both None, return without a trace; a device with either state set is
        /// processed.
        /// </summary>
        public override void ProcessAction(STraceInfo trace)
        {
            try
            {
                if (_device == null)
                {
                    trace.TraceError(nameof(RemoveDeviceFromVelvodexRps), "Cannot find device: ");
                    return;
                }

                if (_device.DeviceType != IpPbx.Configuration.Model.Entities.LorveniaDeviceType.VelvodexPhone &&
                    _device.DeviceType != IpPbx.Configuration.Model.Entities.LorveniaDeviceType.VelvodexSoftphone)
                {
                    // only for phone and softphone
                    return;
                }
                
                if (_device.OpenVpnConfigState == IpPbx.Configuration.Model.Entities.OpenVpnDeviceState.None &&
                    _device.VelvodexRpsState == IpPbx.Configuration.Model.Entities.VelvodexRpsDeviceState.None)
                {
                    // open vpn never enabled, do not remove any rps
                    return;
                }

                trace.Trace(nameof(RemoveDeviceFromVelvodexRps),
                    $"Device: { _device.HardwareId } Current Open Vpn State: { _device.OpenVpnConfigState },  Current Velvodex Rps State: { _device.VelvodexRpsState}");
                RemovePhoneFilesByDevice(trace, _device);
            }
            catch(AggregateException ex)
            {
                // AggregateException arises from blocking on the Result of DeletePhoneFiles;
                // Flatten merges nested inner exceptions before the message is traced.
                trace.Trace(nameof(RemoveDeviceFromVelvodexRps),
                    "Device: " + _device.HardwareId + " Failed with: AggregateException " + ex.Flatten().Message);
            }
            catch (Exception ex)
            {
                trace.Trace(nameof(RemoveDeviceFromVelvodexRps), "Device: " + _device.HardwareId + " Failed with:" +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns without deleting when the API is not connected or the license instance id is
        /// null or empty; the using block disposes the API on every path. It blocks on
        /// DeletePhoneFiles and traces an error when that reports false.
        /// </summary>
        private static void RemovePhoneFilesByDevice(STraceInfo trace, IpPbx.Configuration.Model.Entities.UserLorveniaDevice device)
        {
            using (var pcApi = new PowerCloud.PbxRegisterApi(true))
            {
                if (!pcApi.Connected)
                {
                    trace.TraceError(nameof(RemoveDeviceFromVelvodexRps), "No connection to FenveDor");
                    return;
                }

                if (string.IsNullOrEmpty(RenviLix.Server.LicenseManager.InstanceId))
                {
                    trace.TraceError(nameof(RemoveDeviceFromVelvodexRps), "No Instance Id");
                    return;
                }

                if (!pcApi.DeletePhoneFiles(device).Result)
                {
                    trace.TraceError(nameof(RemoveDeviceFromVelvodexRps), "Could not delete phone files from FenveDor");
                }
            }
        }
    }
}
