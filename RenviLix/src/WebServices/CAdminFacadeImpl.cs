/*
 * Admin web-service operations for cloud licensing, activation requests, the federation config
 * exchanged with the registration service, per-service settings, the technical contact and
 * identity-federation endpoints. Most operations follow one pattern: record the call with
 * SDiagnostics, assert the caller's role through SWSSecurityManager, then hand the work to a
 * broker, adapter or static helper. Any exception is traced and rethrown as a
 * FaultException<TException> built by SSoapException.CreateTException. PutFederationConfig may
 * send a trusted-relation activation request before it contacts the registration service.
 * PutServiceSetting reads the stored setting before its role check, because the required role
 * depends on the stored level. GetFisConnectionInfo caches its result in the shared
 * _fisConnectionInfo field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using IpPbx.Cloud.RegistrationApi.Domain;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security.OpenIdConnect;
using RenviLix.Server;
using RenviLix.Server.Licensing;
using RenviLix.Server.UserSync;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.Monitoring;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WebSockets;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataLib.Datamanager;
using RenviLix.Security;
using RenviLix.WebServices.Adapters;
using TechnicalContact = IpPbx.Configuration.Model.Entities.TechnicalContact;
using TechnicalContactConfiguration = IpPbx.Configuration.Model.Entities.TechnicalContactConfiguration;

namespace RenviLix.WebServices
{
    public partial class CAdminFacadeImpl : IAdminFacade
    {
        #region Cloud

        /// <summary>
        /// Returns the cloud license broker's alert list unchanged once the role assertion for
        /// NetPhone or ConferenceManager has passed.
        /// </summary>
        public List<LicenseAlertInfo> GetLicenseAlerts()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,"GetLicenseUsageList");

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.NetPhone,BuildInRoles.ConferenceManager);

                //Execute functional operation
                return CloudLicenseBroker.Get().GetLicenseAlerts();
            }
            catch (Exception e)
            {
                //Log
                ClassTrace.TraceError("GetLicenseAlerts", "Failed with {0}", e.Message);

                // Every failure here, including a rejected role assertion, is traced by message
                // and rethrown as a typed SOAP fault, so callers never receive the raw exception.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Builds the activation request document for the given kind. Evaluation and
        /// trusted-relation requests carry no activation key. Every other ActivationType value
        /// falls to the default branch and becomes a standard request built from
        /// GetActivationKey(). All kinds share the instance id, the activation password and the
        /// product version.
        /// </summary>
        private ActivationRequest CreateActivationRequest(ActivationType type)
        {
            ClassTrace.Trace("CreateActivationRequest",string.Format("type: {0}", type));

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "CreateActivationRequest");

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConferenceManager);

                // The provider traces through a TraceAdapter around ClassTrace, so its output
                // shows up in this class's trace.
                RequestDocumentProvider requestDocumentProvider = new RequestDocumentProvider(new TraceAdapter(ClassTrace));

                // One password is fetched before the switch and passed to whichever request kind
                // is chosen.
                string password = RemoteStatus.GetActivationPassword(ClassTrace, true);
                
                ActivationRequest request;
                switch (type)
                {
                    case ActivationType.Evaluation:
                        request = requestDocumentProvider.CreateEvaluationActivationRequest(
                            GetInstanceId(), 
                            password, 
                            LicenseManager.GetProductVersion());
                        break;
                    case ActivationType.TrustedRelation:
                        // The trusted-relation request also carries the server serial number,
                        // while the MAC argument is passed as null.
                        request = requestDocumentProvider.CreateTrustedRelationActivationRequest(
                            GetInstanceId(), 
                            password, 
                            LicenseManager.ServerSerialNumber, 
                            null/*mac*/, 
                            LicenseManager.GetProductVersion());
                        break;
                    default:
                        // Reached for any type other than Evaluation or TrustedRelation, so an
                        // unexpected enum value still produces a standard request rather than an
                        // error.
                        request= requestDocumentProvider.CreateStandardActivationRequest(
                            GetActivationKey(),
                            GetInstanceId(),
                            password,
                            LicenseManager.GetProductVersion());
                        break;
                }
                return request;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateActivationRequest", "Failed with {0}", e.Message);

                // Failures from the provider, the password lookup or the role check all surface to
                // the caller as the same fault type.
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Only the diagnostics call and the role check sit inside the try. The license check below
        /// runs outside it, so its SArgumentException leaves this method without being converted
        /// into a FaultException.
        /// </summary>
        public void VerifyCanCreateConferenceRoom(int userId, string internalNumber)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "VerifyCanCreateConferenceRoom");

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin, BuildInRoles.SystemAdmin);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("VerifyCanCreateConferenceRoom", "Failed with {0}", e.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

            // The fragment counter starts at zero and goes to the broker by ref. Its updated value
            // is not read after the call.
            int fragmentCnt = 0;
            SMessageResources? error;

            if (!CloudLicenseBroker.Get().CanCreateInternalNumber(userId, internalNumber, ref fragmentCnt, out error))
            {
                // When the broker refuses but reports no specific message,
                // CanNotSaveLicenseDependentEntity is used, with the rejected internal number as
                // its argument.
                throw new SArgumentException(error ?? SMessageResources.CanNotSaveLicenseDependentEntity, new object[] { internalNumber });
            }
        }
        
        /// <summary>
        /// List form of the room check. The broker judges all numbers in one call, and on refusal
        /// the whole list object becomes the message argument.
        /// </summary>
        public void VerifyCanCreateConferenceRooms(int userId, List<string> internalNumbers)
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace, "VerifyCanCreateConferenceRooms");

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin, BuildInRoles.SystemAdmin);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("VerifyCanCreateConferenceRoom", "Failed with {0}", e.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

            int fragmentCount = 0;
            SMessageResources? error;

            if (!CloudLicenseBroker.Get().CanCreateInternalNumber(userId, internalNumbers, ref fragmentCount, out error))
            {
                throw new SArgumentException(error ?? SMessageResources.CanNotSaveLicenseDependentEntity, new object[] { internalNumbers });
            }
        }
        
        #endregion

        #region identity federation and voice data config

        /// <summary>
        /// Pushes the federation config to the registration service and returns the version the
        /// service sends back. SDiagnostics runs before the try, so a failure there is not wrapped.
        /// An unactivated PBX is handled first, then the connection is opened, local remote status
        /// is refreshed, and the returned config is applied to LicenseManager.
        /// </summary>
        public FederationConfig PutFederationConfig(FederationConfig config)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutFederationConfig");

            ServerType serverType;

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);

                // The activation status is read before the server type. Traced cases: activated
                // means no request is sent; not activated on Ucc means no request; not activated
                // on Cc returns null without contacting the service; not activated on any other
                // type sends a trusted-relation request first.
                LicenseActivationStatus activationStatus = RemoteStatus.ActivationStatus();

                //determine the activation status on the PBX first <=> activation password was set before
                serverType = LicenseManager.ServerType;

                //if the PBX is not activated, send an activation request
                if (!activationStatus.IsActivated && serverType != ServerType.Ucc)
                {
                    if (serverType == ServerType.Cc)
                    {
                        return null;
                    }

                    // The out value of the activation call is discarded. Only an exception from it
                    // stops the method, via the catch below.
                    SendActivationRequestInternal(ActivationType.TrustedRelation, out var _);
                }

                // The using block disposes the API connection on every path, including the throw
                // for an unavailable service.
                using (PbxRegisterApi api = new PbxRegisterApi(true))
                {
                    if (!api.Connected)
                    {
                        // This exception is caught by the surrounding catch and reaches the caller
                        // as a SOAP fault like any other failure.
                        throw new SSystemException("License Service is not available");
                    }

                    // Remote status is reset before connected sites are appended to the outgoing
                    // config. Reversing the two calls would append from state the reset then
                    // clears.
                    RemoteStatus.Reset();
                    RemoteStatus.AppendConnectedSites(config);

                    // The out string from the service is discarded. Only the returned config is
                    // used.
                    FederationConfig cloudConfig = api.PutFederationConfig(config, out string _);
                    // The tenant domain from the service's answer, not from the caller's input, is
                    // applied locally before the answer is returned.
                    LicenseManager.ApplyTenantDomain(cloudConfig);
                    return cloudConfig;
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutFederationConfig", "Failure on sending federation config");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Answers from RemoteStatus only. No registration-service connection is opened here.
        /// </summary>
        public FederationConfig GetFederationConfig()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetFederationConfig");

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);

                return RemoteStatus.FederationConfig();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFederationConfig", "Failure on getting federation config");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Reports the connection flag held by RemoteStatus rather than probing the service. Only
        /// SystemAdmin may ask.
        /// </summary>
        public bool IsConnectionEstablished()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "IsConnectionEstablished");

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);

                return RemoteStatus.Connected;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("IsConnectionEstablished", "Failure on getting federation config");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region GetFisConnectionInfo
        /// <summary>
        /// Builds the firmware-info-service connection data from application settings on first use
        /// and keeps it in _fisConnectionInfo. Later calls return that same object, so settings
        /// changed after the first call are not picked up. No role is asserted here.
        /// </summary>
        public FisConnectionInfo GetFisConnectionInfo()
        {
            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,"GetFisConnectionInfo");

                if (_fisConnectionInfo != null)
                {
                    return _fisConnectionInfo;
                }

                // FisVersionId is filled from the InstanceId setting, beside the SSL-check flag
                // and URL of the firmware info service.
                _fisConnectionInfo = new FisConnectionInfo
                {
                    SslCheck = Properties.Settings.Default.Common_FirmwareInfoService_SslCheck,
                    FisVersionId = Properties.Settings.Default.InstanceId,
                    Url = Properties.Settings.Default.Common_FirmwareInfoService_Url
                };
                return _fisConnectionInfo;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("GetFisConnectionInfo", "Failed with {0}", exc.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(exc));
            }
        }
        #endregion

        #region global config settings
        
        /// <summary>
        /// Returns every service setting except those at the System access level, read through a
        /// new ServiceConfigDataAdapter with the default encryption certificate provider.
        /// </summary>
        public List<ServiceSetting> GetServiceSettings()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetServiceSettings");

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigRead,BuildInRoles.DockerGatewayServiceHost);
                var adapter = new ServiceConfigDataAdapter();
                var list = adapter.GetServiceConfigurations(EncryptionCertificateProvider.GetDefault());
                // Traced filter: settings at Critical, Standard and Advanced levels are kept,
                // while System-level entries are dropped from the reply.
                return list.Where(x => x.Level != SettingAccessLevel.System).ToList();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetServiceSettings", "Failure on getting service settings");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Saves one service setting, or resets it to its default when resetToDefault is true. The
        /// stored entry is looked up first and an unchanged value ends the call early. The role
        /// check follows the stored level, after which the adapter writes and collects every
        /// setting it changed. Those changes are then logged and broadcast.
        /// </summary>
        public ServiceSetting PutServiceSetting(ServiceSetting setting, bool resetToDefault = false)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutServiceSetting");

            try
            {
                // AesString values are masked as "(***)" in the trace lines. Other types are
                // traced with their string value next to the DWORD value.
                string showValue = setting.ValueType == ServiceSettingValueType.AesString ? "(***)" : setting.ValueString;
                if (resetToDefault)
                {
                    ClassTrace.TraceInfo("PutServiceSetting", $"{setting.Service}, {setting.Key}, (host: {setting.HostName}) resetToDefault");
                }
                else
                {
                    ClassTrace.TraceInfo("PutServiceSetting", $"{setting.Service}, {setting.Key}, (host: {setting.HostName}) Value: {setting.ValueDword}/{showValue}");
                }

                var adapter = new ServiceConfigDataAdapter();
                // Uses the first non-default entry for this service, host and key. When none
                // exists, a ResourceNotFound UserDbException is raised, which reaches the caller
                // as a fault.
                var currentSetting = adapter.GetServiceConfiguration(setting.Service, setting.HostName, setting.Key, EncryptionCertificateProvider.GetDefault()).FirstOrDefault(x => !x.Default) ?? throw new UserDbException(UserDbException.Err.ResourceNotFound, "Setting not found");

                if (currentSetting.ValueType == ServiceSettingValueType.Dword)
                {
                    // Example: stored DWORD 5 and requested 5 with resetToDefault false returns
                    // the stored setting untouched. With resetToDefault true, the same values go
                    // on to be written.
                    if (currentSetting.ValueDword == setting.ValueDword && !resetToDefault)
                    {
                        ClassTrace.TraceWarning("PutServiceSetting", $"No changes {setting.Service}, {setting.Key}, (host: {setting.HostName}), {setting.ValueDword}. Skip request.");
                        return currentSetting;
                    }
                }
                // String and AesString settings are compared with String.Compare on ValueString.
                // Equal text without a reset ends the call with the stored setting.
                if (currentSetting.ValueType == ServiceSettingValueType.String && String.Compare(currentSetting.ValueString, setting.ValueString) == 0 && !resetToDefault)
                {
                    ClassTrace.TraceWarning("PutServiceSetting", $"No changes {setting.Service}, {setting.Key}, (host: {setting.HostName}), {showValue}. Skip request.");
                    return currentSetting;
                }
                if (currentSetting.ValueType == ServiceSettingValueType.AesString && String.Compare(currentSetting.ValueString, setting.ValueString) == 0 && !resetToDefault)
                {
                    // Unlike the other no-change traces, this one omits the value, because the
                    // setting is encrypted.
                    ClassTrace.TraceWarning("PutServiceSetting", $"No changes {setting.Service}, {setting.Key}, (host: {setting.HostName}). Skip request.");
                    return currentSetting;
                }

                ClassTrace.TraceInfo("PutServiceSetting", $"{setting.Service}, {setting.Key}, (host: {setting.HostName}) Level: {currentSetting.Level}");

                // The role needed depends on the level stored for the setting, so it is checked
                // only after the lookup. A level not listed here needs the same role as the
                // critical level.
                switch (currentSetting.Level)
                {
                    case SettingAccessLevel.Critical:
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigCritical, BuildInRoles.DockerGatewayServiceHost);
                        break;
                    case SettingAccessLevel.Standard:
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigStandard, BuildInRoles.DockerGatewayServiceHost);
                        break;
                    case SettingAccessLevel.Advanced:
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigAdvanced, BuildInRoles.DockerGatewayServiceHost);
                        break;
                    default:
                        SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.ConfigCritical, BuildInRoles.DockerGatewayServiceHost);
                        break;
                }

                var changedSettings = new List<ServiceSetting>();
                var changeLog = new ChangeLog();

                // For each change it reports, the adapter hands back change info and the affected
                // setting. The callback collects both so that logging and notification happen
                // once, after the write.
                var result = adapter.PutServiceSetting(setting, resetToDefault, EncryptionCertificateProvider.GetDefault(), (info, config) =>
                {
                    changeLog.Add(info);
                    changedSettings.Add(config);
                });

                // These steps run only after PutServiceSetting has returned. If the adapter
                // throws, nothing is logged or notified.
                changeLog.WriteChangeLog();
                // Every changed setting goes to ChangeManager. The push endpoint below receives
                // only those whose Service is "MsTeamsPresenceSync".
                changedSettings.ForEach(ChangeManager.NotifyServerSettingsChanged);
                PushNotificationEndpoint.NotifySpecialServiceSettings(changedSettings.Where(x => x.Service == "MsTeamsPresenceSync").ToList());

                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutServiceSetting", "Failure on saving service settings");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
        
        #endregion
        
        #region updates and technical contact

        /// <summary>
        /// Stores the technical contact configuration through CurrentTechnicalContact. Only
        /// SuperAdmin may write it, while reading it needs SystemAdmin.
        /// </summary>
        public void PutTechnicalContactConfiguration(TechnicalContactConfiguration configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutTechnicalContactConfiguration");

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin);

                CurrentTechnicalContact.SetConfiguration(configuration);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutTechnicalContactConfiguration", "Failure on saving configuration");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Returns the stored technical contact configuration for SystemAdmin callers.
        /// </summary>
        public TechnicalContactConfiguration GetTechnicalContactConfiguration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTechnicalContactConfiguration");

            try
            {
                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SystemAdmin);

                return CurrentTechnicalContact.GetConfiguration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTechnicalContactConfiguration", "Failure on reading configuration");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

        }

        /// <summary>
        /// Unlike the configuration getter, this asserts no role before returning the current
        /// contact.
        /// </summary>
        public TechnicalContact GetTechnicalContact()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetTechnicalContact");

            try
            {
                return CurrentTechnicalContact.GetTechnicalContact();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetTechnicalContact", "Failure on getting contact info");
                ClassTrace.TraceException(e, true);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }

        }

        #endregion

        /// <summary>
        /// Saves an identity-federation endpoint configuration. It normalizes the input, compares
        /// it with the stored one to work out change flags, writes config and credentials, and
        /// resets OpenID caches on relevant changes. It then restarts the identity import, pushes
        /// the resulting presence-sync configuration, and signals the mail server when calendar
        /// sync state changed.
        /// </summary>
        public void PutIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config)
        {
            string operationName = nameof(PutIdentityFederationEndpointConfiguration);

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,operationName);

                // config.EndpointType is read before the role assertion, so a null config fails
                // here and reaches the caller as a fault.
                ClassTrace.TraceInfo("PutIdentityFederationEndpointConfiguration",$"{config.EndpointType}");

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin, BuildInRoles.ConfigAdmin);

                if (config.EndpointType == FederationEndpointType.PresenceSyncApi)
                {
                    // A PresenceSyncApi endpoint is always stored with manual user
                    // synchronization, whatever the caller sent.
                    config.UserSynchronization = UserSyncType.Manual;
                }

                // The null-conditional means this runs only when credentials are supplied. A
                // credential type of None is then stored as Certificate.
                if (config.ServiceCredentials?.CredentialType == CredentialType.None)
                {
                    config.ServiceCredentials.CredentialType = CredentialType.Certificate;
                }

                var adapter = new FederationDataAdapter();

                // check if no update
                var oldConfig = adapter.GetFederationConfiguration(config.EndpointType, FederatedIdentityImporter.GetCombinedCredentialsStatus(), SystemHealth.GetServiceTelemetry("MsTeamsPresenceSync"));

                // True only when a stored configuration exists and at least one of the six listed
                // fields differs. A first-time configuration never counts as changed here.
                var hasChangedProperties = oldConfig != null && (oldConfig.AuthenticationEnabled != config.AuthenticationEnabled
                                                                 || oldConfig.EndpointType != config.EndpointType
                                                                 || oldConfig.MetadataDocument != config.MetadataDocument
                                                                 || oldConfig.ApplicationId != config.ApplicationId
                                                                 || oldConfig.DomainId != config.DomainId
                                                                 || oldConfig.Enabled != config.Enabled
                    );

                // Three cases set this flag. A new config that is enabled with calendar sync sets
                // it. So does a flip of Enabled, for example stored true and new false. So does an
                // enabled config whose CalendarSyncEnabled differs, for example stored false and
                // new true.
                var hasChangedCalendarSyncState = oldConfig == null && config.Enabled && config.CalendarSyncEnabled;

                hasChangedCalendarSyncState |= oldConfig != null && oldConfig.Enabled != config.Enabled;
                hasChangedCalendarSyncState |= oldConfig != null && (config.Enabled && oldConfig.CalendarSyncEnabled != config.CalendarSyncEnabled);


                // add/update config
                adapter.PutFederationConfiguration(config);

                // Stays null when the caller supplies credentials. It is filled only so the pushed
                // result can carry the stored credentials.
                Credentials savedServiceCredentials = null;

                // add/update credentials
                if (config.ServiceCredentials != null)
                {
                    // Supplied credentials are stored encrypted through the default encryption
                    // certificate provider.
                    adapter.SetServiceCredentials(EncryptionCertificateProvider.GetDefault(), config.EndpointType, config.ServiceCredentials);
                }
                else
                {
                    // With no credentials in the request, the stored ones are read back for the
                    // push payload; the second out value is discarded.
                    adapter.GetFederationEndpoint(config.EndpointType, out savedServiceCredentials, out _);
                }

                if (hasChangedProperties)
                {
                    // The OpenID validation and configuration-provider caches are reset only when
                    // one of the compared properties changed.
                    OpenIdValidation.Reset();
                    OpenIdConnectConfigurationProvider.Reset();
                }

                // The third argument is true when the application id differs by ordinal
                // comparison. With no stored config it is true unless the new ApplicationId is
                // also null. The import is started right after the reset, in this order.
                FederatedIdentityImporter.Reset(SWSSecurityManager.GetCurrentPrincipalName(), false, string.CompareOrdinal(oldConfig?.ApplicationId, config.ApplicationId) != 0);
                FederatedIdentityImporter.StartImport(SWSSecurityManager.GetCurrentPrincipalName());

                var result = new PresenceSyncServiceConfiguration
                {
                    ApplicationId = config.ApplicationId,
                    DomainId = config.DomainId,
                    MetadataDocument = config.MetadataDocument,
                    GraphApiUrl = config.GraphApiUrl,
                    PresenceSyncMode = config.PresenceSyncMode,
                    ServiceCredentials = config.ServiceCredentials,
                    EndpointType = config.EndpointType,
                    Enabled = config.Enabled
                };

                // Example: a request without credentials for an endpoint with stored certificate
                // credentials pushes those stored values, with the password decrypted.
                if (result.ServiceCredentials == null && savedServiceCredentials != null)
                {
                    result.ServiceCredentials = new CredentialsConfiguration
                    {
                        CredentialType = savedServiceCredentials.CredentialType,
                        CertificateData = savedServiceCredentials.AuthenticationCertificateData,
                        Password = savedServiceCredentials.GetPassword(EncryptionCertificateProvider.GetDefault()),
                        Username = savedServiceCredentials.UserName
                    };
                }

                // The push happens after all writes, so subscribers see the stored state.
                PushNotificationEndpoint.NotifyPresenceSyncServiceConfiguration(result);

                if (hasChangedCalendarSyncState)
                {
                    // Only calendar-sync state changes trigger the gateway-config change notice to
                    // the mail server subscription.
                    ChangeManager.NotifyChanged(SubscriptionType.IpPbxSrvMailServer, (int)ChangeSenderAction.GatewayConfigServiceChanged);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operationName, "Failed with {0}", e.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Passes the configuration to FederatedIdentityImporter for validation after the role
        /// check. Nothing is stored, and validation failures reach the caller as faults.
        /// </summary>
        public void ValidateIdentityFederationEndpointConfiguration(FederationEndpointConfiguration config)
        {
            string operationName = nameof(ValidateIdentityFederationEndpointConfiguration);

            try
            {
                SDiagnostics.OnCallReceived(ClassTrace,operationName);

                //Assert Role
                SWSSecurityManager.AssertCallingPrincipalRole(BuildInRoles.SuperAdmin, BuildInRoles.ConfigAdmin);

                FederatedIdentityImporter.ValidateIdentityFederationEndpointConfiguration(config);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operationName, "Failed with {0}", e.Message);

                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
