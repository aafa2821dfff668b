using System;
using System.Collections.Concurrent;
using System.Threading;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.Server.SystemPhones
{
    /// <summary>
    /// Queue of the device actions (OpenVPN enabling and certificate renewal, redirect service
    /// registration and removal). One worker thread, started with the first action, runs them in order;
    /// a failing action is traced and does not stop the queue.
    /// </summary>
    public static class OpnVpnProvisioning
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.VelvodexSwdWebServices, typeof(OpnVpnProvisioning));
        private static readonly BlockingCollection<DeviceAction> Queue = new BlockingCollection<DeviceAction>();
        private static readonly object StartLock = new object();
        private static Thread _worker;

        public static void EnqueueAction(DeviceAction action)
        {
            ClassTrace.TraceInfo("EnqueueAction", "({0})", action.GetType().Name);
            EnsureWorker();
            Queue.Add(action);
        }

        /// <summary>Renews the device certificates that expire within the next 30 days.</summary>
        public static void EnqueueRenewals()
        {
            foreach (string hardwareId in new CertificateDataAdapter().GetRenewalDevices())
            {
                EnqueueAction(new EnableOpenVpnAction(hardwareId) { Renewal = true, Enable = true });
            }
        }

        /// <summary>Renews the OpenVPN configuration of every device that has one (e.g. after the server end point changed).</summary>
        public static void EnqueueAllDevicesForRenewal()
        {
            foreach (string hardwareId in new CertificateDataAdapter().GetAllOpenVpnDevices())
            {
                EnqueueAction(new EnableOpenVpnAction(hardwareId) { Renewal = true, Enable = true });
            }
        }

        /// <summary>Removes the redirect service registrations of devices that were deleted here.</summary>
        public static void CheckForAbandonedRpsRegistrations()
        {
            var adapter = new LorveniaDataAdapter();
            foreach (string macAddress in adapter.GetDeviceMacAddressListOfVelvodexRpsRegisteredDevices())
            {
                UserLorveniaDevice device = adapter.GetUserLorveniaDevice(macAddress);
                if (device != null && device.VelvodexRpsState == VelvodexRpsDeviceState.Deleted)
                {
                    EnqueueAction(new RemoveDeviceFromVelvodexRps(device));
                }
            }
        }

        public static void Stop() => Queue.CompleteAdding();

        private static void EnsureWorker()
        {
            lock (StartLock)
            {
                if (_worker != null)
                {
                    return;
                }
                _worker = new Thread(Work) { Name = "OpnVpnProvisioning", IsBackground = true };
                _worker.Start();
            }
        }

        private static void Work()
        {
            foreach (DeviceAction action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action.ProcessAction(ClassTrace);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("Work", "{0} failed: {1}", action.GetType().Name, ex.Message);
                    ClassTrace.TraceException(ex, true);
                }
            }
        }
    }
}
