/*
 * Exposes a WCF service that reads global configuration items and reads and stores the remote
 * connector configuration, with every operation running through one shared wrapper. The wrapper
 * records the call, checks the caller against a role list, runs the work, and turns any failure
 * into a fault carrying a TException. Reads accept administrators or configuration readers, while
 * saving needs administrators. A save stores the configuration, reloads it and announces the
 * reloaded copy to the change manager.
 */
using System;
using System.ServiceModel;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.Security;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Tracing;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The global configuration facade: reads items of the global configuration and reads and stores
    /// the remote connector configuration (the one stored, else the default one the first save
    /// stores); a stored configuration is announced to the services.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple,
        InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class CGlobalConfigEnumImpl : IGlobalConfigEnum
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.TRACEMOD_LIBWEBSERVICES, typeof(CGlobalConfigEnumImpl));
        /// <summary>
        /// Role list passed to the security check by the read operations; the write list below
        /// holds only administrators.
        /// </summary>
        private static readonly BuildInRoles[] ReadRoles = { BuildInRoles.Administrators, BuildInRoles.ConfigRead };
        private static readonly BuildInRoles[] WriteRoles = { BuildInRoles.Administrators };

        public object ReadGlobalConfigItem(string section, string subSection, string keyName, object defaultValue)
        {
            // A new data manager is created per call, so this single shared instance, which may
            // serve calls concurrently, keeps no per-request state.
            return Call("ReadGlobalConfigItem", ReadRoles, () => new DMGlobalConfig().ReadGlobalConfigItem(section, subSection, keyName, defaultValue, false));
        }

        public RemoteConnectorConfig GetRemoteConnectorConfig()
        {
            // When nothing is stored the adapter yields null and a freshly constructed
            // configuration is returned instead, so callers never receive null.
            return Call("GetRemoteConnectorConfig", ReadRoles, () => new RemoteConnectorDataAdapter().GetRemoteConnectorConfig() ?? new RemoteConnectorConfig());
        }

        public void SaveRemoteConnectorConfig(RemoteConnectorConfig config)
        {
            Call<object>("SaveRemoteConnectorConfig", WriteRoles, () =>
            {
                var adapter = new RemoteConnectorDataAdapter();
                adapter.SaveRemoteConnectorConfig(config, EncryptionCertificateProvider.GetDefault());
                // The configuration is reloaded after saving so that the notification uses the
                // stored record, including its Id, rather than the object the caller sent.
                RemoteConnectorConfig stored = adapter.GetRemoteConnectorConfig();
                ChangeManager.NotifyRemoteConnectorConfigChanged(stored.Id, RemoteConnectorChangeDetection.GetConfig(stored));
                return null;
            });
        }

        /// <summary>
        /// The call is recorded before the role check, so rejected calls are counted too. A role
        /// failure and any exception from the work are both traced under the operation name and
        /// rethrown as a fault.
        /// </summary>
        private static T Call<T>(string operation, BuildInRoles[] roles, Func<T> call)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(roles);
                return call();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }
    }
}
