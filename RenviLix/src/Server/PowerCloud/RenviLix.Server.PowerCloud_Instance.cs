/*
 * Turns an incoming InstanceEvent into a typed event and dispatches it, by kind and name, to one
 * handler: licence reloads and reregistration, cache and status resets, certificate renewal
 * checks, welcome mails, a conference room limit update, file data location configuration, or a
 * firmware information refresh. PushInstanceEvent is the entry point, and its firmware branch runs
 * UpdateLorveniaFirmwareInfos on a new thread. That worker fetches firmware data from the Firmware
 * Information Service and stores it through the Lorvenia data adapter. Lasting state lives in the
 * global config store, the change log and the database adapters. Events that cannot be typed or
 * matched are only logged as warnings.
 */
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.LORVENIA.Provisioning.Model;
using IpPbx.Web.Model.Events;
using Newtonsoft.Json;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Resources;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.Properties;
using RenviLix.Security.Certificates;
using RenviLix.Server.FileDataLocations;
using RenviLix.Server.FisRestClient;
using RenviLix.Server.Licensing;
using RenviLix.Server.SystemPhones;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using User = IpPbx.Web.Model.User;

namespace RenviLix.Server.PowerCloud
{
    /// <summary>
    /// Has only static members, so calls share nothing here except the static trace logger.
    /// </summary>
    public class Instance
    {
        /// <summary>
        /// Traces go under the IpPbxServicesManager module.
        /// </summary>
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.IpPbxServicesManager, typeof(Instance));

        /// <summary>
        /// Exactly one branch handles each event, and every branch returns; slow work runs on a new
        /// thread so the caller returns at once, while the other branches run on the caller's
        /// thread.
        /// </summary>
        public static void PushInstanceEvent(InstanceEvent instanceEvent, string userName)
        {
            // A null result means the raw Type and Event could not be typed. Each branch below
            // tests both EventType and Name, so the same name under another event type falls
            // through to the final warning.
            var typedEvent = TypedInstanceEvent.GetEvent(instanceEvent);            
            if (typedEvent == null)
            {
                ClassTrace.TraceWarning("PushInstanceEvent", "Event invalid and unknonw: (Type: '{0}', Event: '{1}'", instanceEvent.Type, instanceEvent.Event);
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.ReRegisterInstance)
            {
                ClassTrace.Trace("PushInstanceEvent", "Reregistration of instance started");
                // Runs on the caller's thread, like the other branches that create no Thread.
                LicenseManager.StartReregistration();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.FeatureProfilesChanged)
            {
                ClassTrace.Trace("PushInstanceEvent", "Reloading Feature Profiles");

                // A Thread is a foreground thread by default, so a reload that is still running
                // keeps the process alive until it finishes.
                var thread = new Thread(LicenseManager.ReloadLicenseDocumentThreadMain);
                thread.Start();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.NotifyServerCacheReload)
            {
                ClassTrace.Trace("PushInstanceEvent", "Notify Server Cache Reload");

                // Runs synchronously; the caller waits until the cache reload notification
                // returns.
                ChangeManager.NotifyServerCacheReload();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.ResetRemoteStatus)
            {
                ClassTrace.Trace("PushInstanceEvent", "ResetRemoteStatus");
                RemoteStatus.Reset();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.UpdateFederationConfig)
            {
                ClassTrace.Trace("PushInstanceEvent", "UpdateFederationConfig");
                RemoteStatus.UpdateFederationConfig();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.NotifyUpdateFirmwareInformation)
            {
                ClassTrace.Trace("PushInstanceEvent", "Notify Update Firmware Information");
                // UpdateLorveniaFirmwareInfos catches its own exceptions and reports failure as
                // false, so this thread only has to log that result.
                var thread = new Thread(() =>
                {
                    if (!UpdateLorveniaFirmwareInfos())
                        ClassTrace.TraceWarning("PushInstanceEvent",
                            "Could not update firmware information in database!");
                });
                thread.Start();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.SendWelcomeMails)
            {
                ClassTrace.Trace("PushInstanceEvent", "SendWelcomeMails");
                // The lambda takes the ParameterizedThreadStart form; Start() passes null, and x
                // is never read.
                var thread = new Thread(x =>
                {
                    WelcomeMails.SendWelcomeMailAllUsers();
                });
                thread.Start();
                return;
            }

            if (typedEvent.EventType == EventType.Property && typedEvent.Name == EventName.MaxConferenceRoomsChanged)
            {
                ClassTrace.Trace("PushInstanceEvent", "MaxConferenceRoomsChanged: {0}", instanceEvent.Data);

                // The licence reload starts before the data is checked, so it runs even when the
                // data is empty or not a number.
                var thread = new Thread(LicenseManager.ReloadLicenseDocumentThreadMain);
                thread.Start();

                if (string.IsNullOrEmpty(instanceEvent.Data))
                {
                    ClassTrace.TraceWarning("PushInstanceEvent", "MaxConferenceRoomsChanged but data is empty");
                    return;
                }

                // Stays empty unless Data parses as an int, but it is only used inside the parse
                // branch.
                var newMaxLimit = string.Empty;
                // A value that is not a number is silently ignored; int.MaxValue stands for
                // unlimited on both sides of the change log.
                if (int.TryParse(instanceEvent.Data, out var newLimit))
                {
                    if (newLimit == int.MaxValue)
                        newMaxLimit = "unlimited";
                    else
                        newMaxLimit = newLimit.ToString();

                    // Example: Data "25" while the stored value is int.MaxValue gives newMaxLimit
                    // "25" and oldMaxLimit "unlimited"; 25 differs from int.MaxValue, so 25 is
                    // written and logged as a change from "unlimited" to "25".
                    var datamanager = new DMGlobalConfig();
                    var value = datamanager.ReadGlobalConfigItem("Global", "ConferenceRooms", "MaximumNumber", int.MaxValue);
                    string oldMaxLimit;
                    // A null value is labelled unlimited, but the comparison below still converts
                    // it: Convert.ToInt32(null) is 0, so any new limit other than 0 is written.
                    if (value == null || Convert.ToInt32(value) == int.MaxValue)
                        oldMaxLimit = "unlimited";
                    else
                        oldMaxLimit = value.ToString();

                    // Writing only on a real change keeps repeated events out of the change log.
                    if (Convert.ToInt32(value) != newLimit)
                    {
                        datamanager.WriteGlobalConfigItem("Global", "ConferenceRooms", "MaximumNumber", newLimit);
                        // Entries are recorded under the userName passed to PushInstanceEvent, and
                        // WriteLogEntries persists the entry added just before it.
                        var changeLog = new SWConfigDataLib.Datamanager.ChangeLog.DMChangeLog(userName);
                        changeLog.AddLogEntry(IpPbx.Configuration.Model.Info.KindOfChange.Modified, string.Empty, "Conference Room Limit", "Maximum Number",
                            oldMaxLimit, newMaxLimit);
                        changeLog.WriteLogEntries();
                    }
                }
                // This branch returns whether or not Data parsed, so a bad value never reaches the
                // final warning.
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.ReloadResellerInfo)
            {
                ClassTrace.Trace("PushInstanceEvent", "DownloadResellerInfo started");
                // Runs on the caller's thread; any threading is left to LicenseManager.
                LicenseManager.StartDownloadResellerInfo();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.EnqueueCertRenewals)
            {
                ClassTrace.Trace("PushInstanceEvent", "EnqueueCertRenewals started");

                // The two renewal checks run one after the other on the caller's thread, so "done"
                // is logged only after both have returned; an exception from the first skips the
                // second.
                OpnVpnProvisioning.EnqueueRenewals();
                RemoteConnectorCertificates.CheckForRenewals();

                ClassTrace.Trace("PushInstanceEvent", "EnqueueCertRenewals done");
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.CheckForAbandonedRpsRegistrations)
            {
                ClassTrace.Trace("PushInstanceEvent", "CheckForAbandonedRpsRegistrations started");
                // Runs on its own thread so that the caller is not held up while registrations are
                // checked.
                var thread = new Thread(x =>
                {
                    OpnVpnProvisioning.CheckForAbandonedRpsRegistrations();
                });
                thread.Start();
                return;
            }

            if (typedEvent.EventType == EventType.Action && typedEvent.Name == EventName.PutFileDataLocationConfiguration)
            {
                ClassTrace.Trace("PushInstanceEvent", "PutFileDataLocationConfiguration");
                // Null or malformed Data throws here, and the exception goes back to the caller.
                var fdConfig = JsonConvert.DeserializeObject<FileDataLocationConfiguration>(instanceEvent.Data);
                // The two resets follow the write; swapping the order would reset before the new
                // configuration is stored.
                new FileDataAdapter().WriteFileDataLocationConfiguration(fdConfig);
                FileDataLocationFactory.Reset();
                FileUploadManager.ResetMovementInterval();
                return;
            }


            // Reached when GetEvent typed the event but no branch matched, for example a Property
            // event other than MaxConferenceRoomsChanged.
            ClassTrace.TraceWarning("PushInstanceEvent", "Event valid but unknown: (Type: '{0}', Event: '{1}')", instanceEvent.Type, instanceEvent.Event);
        }

        /// <summary>
        /// Returns true on success and also when FIS has no matching entries; returns false on a
        /// FIS failure result or on any exception, including one from the blocking call.
        /// </summary>
        internal static bool UpdateLorveniaFirmwareInfos()
        {
            try
            {
                ClassTrace.Trace("UpdateLorveniaFirmwareInfos", "()");

                // get meta data from server (FIS)
                var instanceIdString = Settings.Default.InstanceId;
                // The instance id from settings is the only key sent to FIS.
                var fisClient = new FisRestClient.FisRestClient();

                ClassTrace.Trace("UpdateLorveniaFirmwareInfos",
                    "Get meta information for version " + instanceIdString +
                    " from Firmware Information Service");
                // Blocks on the async call with .Result; this method is only started on its own
                // thread, and any failure ends up in the catch and returns false.
                var result = fisClient.GetFirmwareAsync(instanceIdString).Result;
                ClassTrace.Trace("UpdateLorveniaFirmwareInfos",
                    "Getting meta information from Firmware Information Service done");

                // A non-success result is logged with its message and returns before anything is
                // written to the database.
                if (result.Result != Result.Succeeded)
                {
                    ClassTrace.TraceWarning("UpdateLorveniaFirmwareInfos",
                        "Could not get version information from Firmware Information Service: " + result.Message);
                    return false;
                }

                // The Velvodex and TCom vendors are left out whatever their case, so only other
                // vendors' firmware is stored.
                var fisFirmwares = result.FisData.Where(x => !(x.VendorId.Equals("Velvodex",StringComparison.InvariantCultureIgnoreCase)) && !(x.VendorId.Equals("TCom", StringComparison.InvariantCultureIgnoreCase))).ToList();

                // do nothing if there is no entry for this instance id in FIS
                if (!fisFirmwares.Any())
                {
                    ClassTrace.TraceWarning("UpdateLorveniaFirmwareInfos",
                        $"There are no lorvenia entries for instance id {instanceIdString} -> nothing to update");
                    // An empty list counts as success, so the caller logs no warning.
                    return true;
                }

                // convert to firmwareLorveniaList
                var firmwareDcfs = new List<FirmwareLorvenia>();
                // Vendor, device type, version and URL are copied from each FIS entry; every
                // record gets UpdateEnabled true and AutoSyncEnabled false.
                foreach (var fisFirmware in fisFirmwares)
                    firmwareDcfs.Add(new FirmwareLorvenia
                    {
                        VendorId = fisFirmware.VendorId,
                        DeviceTypeId = fisFirmware.DeviceTypeId,
                        FwVersion = fisFirmware.FirmwareVersion,
                        FwUrl = fisFirmware.FirmwareUrl,
                        UpdateEnabled = true,
                        AutoSyncEnabled = false
                    });

                // insert meta data into db
                ClassTrace.Trace("UpdateLorveniaFirmwareInfos", "Saving lorvenia meta information to database");
                var lorveniaDataAdapter = new LorveniaDataAdapter();
                // Notifications go out for the records this call returns, not for the list that
                // was passed in.
                var lorveniaFirmwares = lorveniaDataAdapter.AddFirmwareLorvenia(firmwareDcfs);
                // Each stored record is announced so that change listeners pick up the new
                // firmware.
                foreach (var lorveniaFirmware in lorveniaFirmwares) ChangeManager.NotifyLorveniaFirmwareChanged(lorveniaFirmware);
                ClassTrace.Trace("UpdateLorveniaFirmwareInfos", "done");
                return true;
            }
            catch (Exception e)
            {
                // Only the message is traced, not the stack, and false makes the caller log its
                // own warning as well.
                ClassTrace.TraceError("UpdateLorveniaFirmwareInfos", "Failed with {0}", e.Message);
                return false;
            }
        }
    }
}
