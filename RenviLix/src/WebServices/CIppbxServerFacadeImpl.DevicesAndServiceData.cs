using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using IpPbx.Configuration.Model.Parameters.Search;
using IpPbx.LORVENIA.Provisioning.Model;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Search;
using SWConfigDataSharedLib.ServerManager;
using RenviLix.CallRoutingAdmin;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server;
using RenviLix.Server.Devices;
using RenviLix.Server.Monitoring;
using RenviLix.WebServices;
using RenviLix.Server.ProvisioningTasks;
using RenviLix.WebServices.Interfaces;
using RenviLix.Server.TrunkRecordings;
using RenviLix.Server.UserSync;
using RenviLix.Server.SystemPhones;
using SWConfigDataSharedLib.Helpers;
using IpPbx.Configuration.Model.DataAnnotations;
using SWConfigDataSharedLib.CallDetailModeling;
using SystemMonitoring.Publisher;
using IpPbx.Cloud.Configuration.Controller;
using System.IO;
using SWConfigDataLib.Utils.FileTransfer;
using SWConfigDataLib.Helper;
using SWConfigDataLib.Server;
using IpPbx.Configuration.Model.Directory;
using SWConfigDataLib;
using CDSSharedLib.Server;
using System.DirectoryServices.Protocols;
using System.DirectoryServices;
using CDSSharedLib.Config;
using SWConfigDataSharedLib;
using RenviLix.Server.Backups;

namespace RenviLix.WebServices
{
    public partial class CIppbxServerFacadeImpl : IIppbxServerFacade
    {
        #region Public devices methods
       /// <summary>
       /// Updates the LORVENIA device from sip user agent string.
       /// </summary>
       /// <param name="hardwareId">The hardware id.</param>
       /// <param name="sipUserAgentString">The sip user agent string.</param>
       /// <returns>the device info</returns>
        public LorveniaDeviceInfo UpdateLorveniaDeviceFromSipUserAgentString(string hardwareId, string sipUserAgentString)
        {
            string method = "UpdateLorveniaDeviceFromSipUserAgentInfo";
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method, SPerformanceCounterManager.CounterName.WCFRequests, false);

            // A SIP user id that carries a MAC address is reduced to that MAC, so the lookups and
            // updates below always key on the MAC form; any other id is used unchanged.
            string macAddress;
            if (MacAddressAttribute.TryGetMacAddressFromSipUserId(hardwareId, out macAddress))
            {
                hardwareId = macAddress;
            }

            ClassTrace.TraceVerbose(method, "(hardwareId: " + hardwareId + ")");

            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                var adapter = new LorveniaDataAdapter();
                SipUserAgentRegExpression regExp;
                string deviceTypeName;
                VendorDeviceInfo vendorDeviceInfo;
                // Only a user agent string that parses into a known expression, device type and
                // vendor info updates the stored device; an unrecognised string falls through to a
                // plain read, so the call never fails merely because the agent string is unknown.
                if (Provisioning.TryParseSipUipUserAgentString(sipUserAgentString, out regExp, out deviceTypeName, out vendorDeviceInfo))
                {
                    return adapter.UpdateLorveniaDeviceFromSipUserAgent(hardwareId, regExp.ToInfo(), deviceTypeName, vendorDeviceInfo.ProvisioningEvent, vendorDeviceInfo.MaxKeyModuleCount, vendorDeviceInfo.SupportedKeyModules, vendorDeviceInfo.CheckFirmwareOnRegister);
                }
                // Returns the stored device unchanged when the agent string does not parse; this
                // may be null if no device with this id exists, as nothing here checks it.
                return adapter.GetLorveniaDeviceInfo(hardwareId);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError(method, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Promotes a base station to master of its DECT system when it is not master yet and its
        /// request came in with the check-sync provisioning event. Every step below returns early,
        /// without any change, when its condition does not hold; a null device is ignored.
        /// </summary>
        private void CheckPromoteMasterBase(LorveniaDeviceInfo deviceInfo)
        {
            if (deviceInfo == null)
            {
                return;
            }

            string method = "CheckPromoteMasterBase";
            ClassTrace.TraceVerbose(method, string.Format("DECT system {0}", deviceInfo.DectSystemId));
            //If it's not a base, there's nothing to do
            if (deviceInfo.LorveniaDeviceType != IpPbx.Configuration.Model.Entities.LorveniaDeviceType.Base)
            {
                return;
            }
            ClassTrace.TraceVerbose(method, "device is a base");
            //if it's already a Master Base, there's nothing to do
            if (deviceInfo.MasterBase == true)
            {
                return;
            }
            ClassTrace.TraceVerbose(method, "device is not a master base");
            //Receiving a request from a phone using checksync means the base station is able to next requests for the whole DECT system configuration
            if (deviceInfo.ProvisioningEvent != ProvisioningEventType.IpPbxCheckSync)
            {
                return;
            }
            ClassTrace.TraceVerbose(method, "device is using check-sync");
            if (!deviceInfo.DectSystemId.HasValue)
            {
                ClassTrace.TraceError(method, "DECT system id not available -> base station won't be promoted master", string.Empty);
                return;
            }
            var lorveniaAdapter = new LorveniaDataAdapter();
            // The -1 fallback is never reached here because the id was checked for a value just
            // above.
            var dectSystem = lorveniaAdapter.GetDectSystem(deviceInfo.DectSystemId.GetValueOrDefault(-1));
            if (dectSystem == null)
            {
                ClassTrace.TraceError(method, "DECT system not found -> master cannot be changed along with implicit master selection for ZenranixDECT", string.Empty);
                return;
            }
            // Kept only so the log line at the end can show the old and new master.
            var originalMasterBaseMacAddress = dectSystem.MasterBaseMacAddress;
            // All other DECT system properties are passed through unchanged so that only the
            // master MAC address is replaced; missing base station and handset limits are passed
            // as 0.
            lorveniaAdapter.SetDectSystemMasterMacAddress(dectSystem.DectSystemId, deviceInfo.MacAddress, dectSystem.Type, dectSystem.IsSariRequired, dectSystem.MaxBaseStations.GetValueOrDefault(), dectSystem.MaxHandsets.GetValueOrDefault(), dectSystem.CanBeMixedWith);
            //Indicate that the phone has to be notified because the DECT system has changed
            DeviceListManager.SetLorveniaDectSystemNotifyInfo(dectSystem.DectSystemId, deviceInfo);
            //Notify phones because of a possible address change
            Provisioning.NotifyDevice(deviceInfo);
            // The new address is read from the dectSystem object fetched before the update, so
            // this log shows the new master only if the setter also changes that object.
            ClassTrace.TraceInfo("CheckPromoteMasterBase", "DECT system " + dectSystem.Name + " has changed the master base from " + originalMasterBaseMacAddress + " to " + dectSystem.MasterBaseMacAddress);
        }
        #endregion Public devices methods

        #region Public users methods
        /// <summary>
        /// Gets all user soft device infos.
        /// </summary>
        /// <param name="userId">The user id.</param>
        public ICollection<UserSoftwareDevice> GetUserSoftwareDevices(int? userId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUserSoftwareDevices", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().GetUserSoftwareDevices(userId);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetUserSoftwareDevices", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Puts the user soft device.
        /// </summary>
        /// <param name="device">The device.</param>
        public bool PutUserSoftwareDevice(UserSoftwareDevice device)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "PutUserSoftwareDevice", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                return new UserDataAdapter().PutUserSoftwareDevice(device);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("PutUserSoftwareDevice", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Gets all user infos with UaCsta.
        /// </summary>
        public ICollection<UserEntryUaCsta> GetUserEntriesUaCsta()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUserEntriesUaCsta", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // InvokeTestAction runs after the role check and before the data is read, so
                // anything it throws is reported to the caller as a fault like any other error.
                InvokeTestAction();
                return new UserDataAdapter().GetUaCstaInfos();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetUserEntriesUaCsta", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public UserEntryUaCsta GetUserEntryUaCstaByUserId(int userId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUserEntryUaCstaByUserId", SPerformanceCounterManager.CounterName.WCFRequests, false);
                ClassTrace.TraceInfo("GetUserEntryUaCstaByUserId", "(UserId: {0})", userId);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // The lookup can return more than one entry; only the first is returned, or null
                // if there is none.
                return new UserDataAdapter().GetUaCstaInfos(userId).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetUserEntryUaCstaByUserId", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion Public users methods

        #region misc methods
        public ServerType GetCurrentServerType()
        {
            WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCurrentServerType", SPerformanceCounterManager.CounterName.WCFRequests, false);
            // Falls back to 0 cast to ServerType when the licensing entry is missing. Unlike the
            // other operations, this one checks no caller role and has no fault wrapping.
            return (ServerType) new DMGlobalConfig().ReadGlobalConfigItem("Server", "Licensing", "ServerType", (object)0, false);
        }
        #endregion misc methods
        #region CallDetailRecord Methods
        /// <summary>
        /// Writes (persists) the CDR records.
        /// </summary>
        /// <param name="records">The records.</param>
        public void WriteCallDetailRecords(ICollection<CallDetailRecord> records)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "WriteCDRs", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                // A null collection throws here and is reported to the caller as a fault. Records
                // are added one at a time, so if one fails, those before it stay added.
                foreach (var entry in records)
                {
                    CallDetailRecords.AddCallDetailRecord(entry);
                }
                // The log reports the records as enqueued, so returning from this call only means
                // they were handed over, not that they are already stored.
                ClassTrace.TraceInfo("WriteCDRs", "records enqueued: {0}", records.Count);

            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("WriteCDRs", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion
        #region CDR File Meta Data
        /// <summary>
        /// gets the cdr file meta data.
        /// </summary>
        /// <remarks>This method was introduced with the implementation of the timezone handling of CDRs</remarks>
        public CallDetailRecordFileMetaData GetCallDetailRecordFileMetaData()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetCdrFileMetaData", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var adapter = new CdrDataAdapter();
                var result = adapter.GetCallDetailRecordFileMetaData();
                if (result != null)
                {
                    return result;
                }

                // No metadata record exists yet, so one is seeded from the global configuration
                // and persisted, which means only the first call on an empty store writes; later
                // calls return the stored record above.
                result = new CallDetailRecordFileMetaData();

                var dmGlobalConfig = new DMGlobalConfig();
                var dataSetGlobalConfig = new DataSetGlobalConfig();
                // fillDataSet fills the typed dataset by reference; only the first GlobalConfig
                // row is read below, and an empty table leaves all three metadata fields at their
                // defaults.
                dmGlobalConfig.fillDataSet(ref dataSetGlobalConfig);
                if (dataSetGlobalConfig.GlobalConfig.Count > 0)
                {
                    if (!dataSetGlobalConfig.GlobalConfig[0].IsCDRFileRotationLastWriteNull())
                    {
                        // The stored value is read back through its file time and taken as UTC, so
                        // the returned instant carries a UTC kind whatever kind the stored
                        // DateTime had.
                        result.CdrFileRotationLastWrite = DateTime.FromFileTimeUtc(dataSetGlobalConfig.GlobalConfig[0].CDRFileRotationLastWrite.ToFileTime());
                    }

                    if (!dataSetGlobalConfig.GlobalConfig[0].IsCDRFileRotationPostfixNull())
                    {
                        result.CdrFileRotationPostfix = DateTime.FromFileTimeUtc(dataSetGlobalConfig.GlobalConfig[0].CDRFileRotationPostfix.ToFileTime());
                    }

                    if (!dataSetGlobalConfig.GlobalConfig[0].IsLastCDRFileIdNull())
                    {
                        result.LastCdrFileId = dataSetGlobalConfig.GlobalConfig[0].LastCDRFileId;
                    }
                }

                // The value returned is whatever AddCallDetailRecordFileMetaData hands back, not
                // the locally built object, so any values the adapter assigns on insert reach the
                // caller.
                return adapter.AddCallDetailRecordFileMetaData(result);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetCdrFileMetaData", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// restores the cdr file meta data.
        /// </summary>
        /// <remarks>This method was introduced with the implementation of the timezone handling of CDRs</remarks>
        public void SetCallDetailRecordFileMetaData(CallDetailRecordFileMetaData data)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "PutCdrFileMetaData", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                new CdrDataAdapter().SetCallDetailRecordFileMetaData(data);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetCdrFileMetaData", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion
        #region ServiceSettings methods

        /// <summary>
        /// Gets the service settings.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="hostname">The hostname.</param>
        public List<ServiceSetting> GetServiceSettings(string service, string hostname)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServiceSettings", SPerformanceCounterManager.CounterName.WCFRequests, false);
                
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var adapter = new ServiceConfigDataAdapter();
                // The hostname is normalised before the lookup so that it matches the form used
                // when settings are stored, as in SetServiceSettings and DeleteServiceSetting
                // below.
                hostname = hostname.NormalizeHostName();
                return adapter.GetServiceConfiguration(service, hostname, null, EncryptionCertificateProvider.GetDefault());
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetServiceSettings", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        /// <summary>
        /// Sets the service settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public void SetServiceSettings(List<ServiceSetting> settings)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServiceSettings", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var adapter = new ServiceConfigDataAdapter();
                // Each setting's host name is normalised in place, so the caller's objects are
                // changed too; a null list fails here as a fault.
                settings.ForEach(x => x.HostName = x.HostName.NormalizeHostName());
                var changeLog = new ChangeLog();

                // The adapter reports each change through the callback, and the collected entries
                // are written as one change log only after the whole update returns. If the update
                // throws, no change log is written.
                adapter.PutServiceConfiguration(settings, EncryptionCertificateProvider.GetDefault(), (info) => changeLog.Add(info));
                changeLog.WriteChangeLog();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("SetServiceSettings", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        /// <summary>
        /// Deletes the service setting.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="key">The setting key.</param>
        public void DeleteServiceSetting(string serviceName, string hostName, string key)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetServiceSettings", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var adapter = new ServiceConfigDataAdapter();
                hostName = hostName.NormalizeHostName();
                var changeLog = new ChangeLog();
                // As with SetServiceSettings, the change log is written only when the delete
                // completes without an exception.
                adapter.DeleteConfiguration(serviceName, hostName, key, (info) => changeLog.Add(info));
                changeLog.WriteChangeLog();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("DeleteServiceSetting", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion ServiceSettings methods

        #region Trunk Recording methods
        public bool AddTrunkRecording(NewTrunkRecordingParam param)
        {
            var method = "AddTrunkRecording";

            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method, SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                // When integrated trunk recording file handling is off, the call returns false
                // without storing anything, and no fault is raised.
                if (!TrunkRecordings.Get().RecFileHandling.HasFlag(RecFileHandling.TrunkRecording))
                {
                    ClassTrace.Trace(method, "Integrated recording file handling is not enabled");
                    return false;
                }

                // Only a positive result from the adapter counts as stored, and only then is the
                // recording component told that a recording was added.
                if (new TrunkRecordingDataAdapter().AddTrunkRecording(param) > 0)
                {
                    TrunkRecordings.Get().OnTrunkRecordingAdded();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError(method, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion Trunk Recording methods

        #region User Services
        /// <summary>
        /// Gets the file quotas of all users.
        /// </summary>
        public List<UserFileQuotaInfo> GetAllUserFileQuotas()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetAllUserFileQuotas", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dataAdapter = new PlatformDataAdatper();

                // The quota list comes from the in-memory UserFileQuotas instance as copies, so
                // callers cannot change the shared quota state through it.
                return UserFileQuotas.Get().GetAllUserFileQuotaInfoCopies();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetAllMessageCounts", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public UserFileQuotaInfo GetUserFileQuotas(int userId)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetUserFileQuotas", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);

                var dataAdapter = new PlatformDataAdatper();

                return UserFileQuotas.Get().GetUserFileQuotaInfo(userId);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetAllMessageCounts", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion User Services
        #region Velvodex Access 
        /// <summary>
        /// Returns the access token of the calling principal, or null if there is none.
        /// </summary>
        public string GetVelvodexAccessToken()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetVelvodexAccessToken", SPerformanceCounterManager.CounterName.WCFRequests, false);
                // No role is checked here: any caller that has a principal gets its own token, and
                // a call with no principal returns null instead of a fault.
                var principal = SWSSecurityManager.GetCurrentPrincipal();
                if (principal == null)
                {
                    return null;
                }
                return SWSSecurityManager.GetSecurityToken(principal, AccessTokenType.Default);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetVelvodexAccessToken", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion
        #region CDM Access
        /// <summary>
        /// Returns the mail sender address
        /// </summary>
        public string GetMailSenderAddress()
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetMailSenderAddress", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(accessRoles);
                var adapter = new PlatformDataAdatper();
                return adapter.GetMailSenderAddress();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetMailSenderAddress", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        #endregion
        #region Calendar based Routing API
        /// <summary>
        /// Gets the calendar based routing state that is required to connect with MTB.
        /// </summary>
        public CalendarBasedRoutingInfo GetCalendarBasedRoutingInfo()
        {
            var method = "GetCalendarBasedRoutingInfo";
            ClassTrace.TraceInfo(method, "invoked");

            try
            {
                // The default counter name is passed here, while the other operations pass
                // WCFRequests.
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, method, default(SPerformanceCounterManager.CounterName), false);

                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);

                var federationAdapter = new FederationDataAdapter();
                // The flags below are true only if a configuration is present and its value is
                // exactly true; a null nullable value counts as false.
                var fedecrationConfig = federationAdapter.GetFederationConfiguration(FederationEndpointType.IdentityProvider, FederatedIdentityImporter.GetCombinedCredentialsStatus(), SystemHealth.GetServiceTelemetry("MsTeamsPresenceSync"));
                var platformAdapter = new PlatformDataAdatper();
                var mailCfg = platformAdapter.GetMailServer();
                return new CalendarBasedRoutingInfo
                {
                    HasEntraIdIdentityProvider = fedecrationConfig != null && fedecrationConfig.Enabled == true,
                    IsCalendarSyncActivated = fedecrationConfig != null && fedecrationConfig.CalendarSyncEnabled == true,
                    MailServer = mailCfg.SmtpServer
                };
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError(method, "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion
        #region Persistent Script Variables API

        public PersistentScriptVariable PutPersistentScriptVariable(PersistentScriptVariable persistentVariable)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "PutPersistentScriptVariable", SPerformanceCounterManager.CounterName.WCFRequests, false);
                // The persistent script variable operations and the direct routing list accept
                // only the ServerApp role, unlike the accessRoles set used by the user and
                // settings operations.
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                ScriptingDataAdapter adapter = new ScriptingDataAdapter();
                return adapter.PutPersistentScriptVariable(persistentVariable);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("PutPersistentScriptVariable", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public PersistentScriptVariable GetPersistentScriptVariable(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPersistentScriptVariable", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                ScriptingDataAdapter adapter = new ScriptingDataAdapter();
                return adapter.GetPersistentScriptVariable(parameters);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetPersistentScriptVariable", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public string GetPersistentScriptVariableValue(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetPersistentScriptVariableValue", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                ScriptingDataAdapter adapter = new ScriptingDataAdapter();
                return adapter.GetPersistentScriptVariableValue(parameters);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetPersistentScriptVariableValue", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }

        public bool DeletePersistentScriptVariable(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "DeletePersistentScriptVariable", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                ScriptingDataAdapter adapter = new ScriptingDataAdapter();
                return adapter.DeletePersistentScriptVariable(parameters);
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("DeletePersistentScriptVariable", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion Persistent Script Variables API

        #region Direct Routing API
        public List<TeamsDirectRoutingUserInfo> GetTeamsDirectUserList() 
        {
            try
            {
                WCFUtils.SDiagnostics.OnCallReceived(ClassTrace, "GetTeamsDirectUserList", SPerformanceCounterManager.CounterName.WCFRequests, false);
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ServerApp);
                return PublicNumberProvisioningTasks.GetTeamsDirectRoutingUserList();
            }
            catch (Exception ex)
            {
                // Cause:
                // (1) A server exception has occurred which indicates that WCF is not responsive.
                // (2) An internal error has occured.
                ClassTrace.TraceError("GetTeamsDirectUserList", "Failed with {0}", ex.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(ex));
            }
        }
        #endregion Direct Routing API

    } // end CIppbxServerFacadeImpl
} // end namespace RenviLix.WebServices
