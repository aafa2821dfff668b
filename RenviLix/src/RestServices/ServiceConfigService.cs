/*
 * Exposes REST operations that set or delete service configuration values, keyed by service name,
 * host name and key. Each operation normalizes the host name and hands the work to a new
 * ServiceConfigDataAdapter. Along with it goes a callback that gathers each ChangeInfo the adapter
 * reports into a ChangeLog attributed to "System", and that log is written once the adapter
 * returns. Any exception, whatever its type, is traced and converted by
 * SDiagnostics.HandleException into a WebFaultException carrying a WebApiFault.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using SWConfigDataSharedLib.Tracing;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Web.Model;
using IpPbx.Web.Model.Entities;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataSharedLib.Helpers;
using RenviLix.Security;
using IpPbx.Configuration.Model;
using RenviLix.ChangeManagement.Logging;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Info;
using SwaggerWcf.Attributes;
using RenviLix.RestServices.Interfaces;

namespace RenviLix.RestServices
{
    /// <summary>
    /// Unlike the device services, faults here carry no exception details. One instance serves
    /// concurrent calls, so each call builds its own adapter and change log.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = false, ConcurrencyMode = ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    [SwaggerWcfAttribute("/ippbx/client/v1.0/servicesettings")]
    public class ServiceConfigService : IServiceSettingsService
    {
        static STraceInfo ClassTrace = new STraceInfo(TraceModules.SWS_SERVICE_CONFIG_SERVICES, typeof(ServiceConfigService));

        static internal string TenantDomain { get; set; }
        static internal string DefaultSipRealm { get; set; }

        /// <summary>
        /// Description
        /// {
        ///     "Value" : 65536
        /// }
        /// </summary>
        [SwaggerWcfTag("Service Settings")]
        [SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public int PatchNumericConfiguration(string serviceName, string hostName, string key, NumericServiceConfigurationValue value)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutNumericConfiguration");

                // The normalized name replaces the parameter, so the adapter only receives that
                // form.
                hostName = Host.NormalizeHostName(hostName);

                var dataAdapter = new ServiceConfigDataAdapter();
                                
                ChangeLog changeLog = new ChangeLog("System");
                // The adapter invokes the delegate for each change it reports, and if it reports
                // none the log stays empty. The int it returns is passed back to the client as is;
                // for example, the body {"Value": 65536} arrives here in value.
                int internalValue = dataAdapter.PutNumericConfiguration(serviceName, hostName, key, value, delegate(ChangeInfo info)
                {
                    changeLog.Add(info);
                }
               );

                // Reached only when the adapter returned. If it throws, control jumps to the catch
                // and the gathered changes are never written.
                changeLog.WriteChangeLog();

                return internalValue;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("PutStringConfiguration", "Failed with {0}", exc.Message);
                ClassTrace.TraceExceptionVerbose(exc, true);
                // There is no separate rethrow clause, so even a WebFaultException raised inside
                // the adapter is remapped by HandleException.
                var error = SDiagnostics.HandleException(exc);
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
        }

        #region String settings

        /// <summary>
        /// Description
        /// {
        ///     "Value" : "Value for setting"
        /// }
        /// </summary>
        [SwaggerWcfTag("Service Settings")]
        [SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
        public string PatchStringConfiguration(string serviceName, string hostName, string key, StringServiceConfigurationValue value)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "PutStringConfiguration");

                hostName = Host.NormalizeHostName(hostName);

                var dataAdapter = new ServiceConfigDataAdapter();

                ChangeLog changeLog = new ChangeLog("System");

                // Besides the change callback, the string variant passes the default certificate
                // from EncryptionCertificateProvider to the adapter, and the string the adapter
                // returns goes back to the client unchanged.
                string internalValue = dataAdapter.PutStringConfiguration(serviceName, hostName, key, value, EncryptionCertificateProvider.GetDefault(), delegate(ChangeInfo info)
                {
                    changeLog.Add(info);
                }
              );

                // As with the numeric setting, the log is written only after a successful adapter
                // call.
                changeLog.WriteChangeLog();

                return internalValue;
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("PutStringConfiguration", "Failed with {0}", exc.Message);
                ClassTrace.TraceExceptionVerbose(exc, true);
                var error = SDiagnostics.HandleException(exc);
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
        }

        #endregion


[SwaggerWcfTag("Service Settings")]
[SwaggerWcfHeader("Authorization", DefaultValue = "bearer ", Required = true)]
public void DeleteConfiguration(string serviceName, string hostName, string key)
        {
            try
            {
                SDiagnostics.OnWebMethodInvoked(ClassTrace, "DeleteConfiguration");

                hostName = Host.NormalizeHostName(hostName);

                var dataAdapter = new ServiceConfigDataAdapter();                      
                                                
                ChangeLog changeLog = new ChangeLog("System");

                // Delete returns nothing to the client, and the changes the adapter reports go
                // into the change log through the same callback.
                dataAdapter.DeleteConfiguration(serviceName, hostName, key, delegate(ChangeInfo info)
                {
                    changeLog.Add(info);
                }
               );

                // Skipped when the delete throws, because the catch below handles the exception
                // instead.
                changeLog.WriteChangeLog();
            }
            catch (Exception exc)
            {
                ClassTrace.TraceError("DeleteConfiguration", "Failed with {0}", exc.Message);
                ClassTrace.TraceExceptionVerbose(exc, true);
                // Every exception type, including faults raised below, gets its status code and
                // body from HandleException.
                var error = SDiagnostics.HandleException(exc);
                throw new WebFaultException<WebApiFault>(error, error.HttpStatusCode);
            }
        }

    }


}
