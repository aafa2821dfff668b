/*
 * Exposes admin web-service operations for a Beldanix configuration block and its certificate
 * state, the server's DNS registration and ACME challenge entries, and the control center portal
 * address. Every public method follows one shape. It reports the call to SDiagnostics, checks the
 * caller's role inside the try, and does its work through an adapter, the registration API or the
 * global configuration. Any exception, a denied role included, is traced and turned into a
 * FaultException<TException>. Configuration writes collect their entries in a ChangeLog that is
 * written only after the store call has returned.
 */
using System;
using System.ServiceModel;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.Configuration.Model.Parameters;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Server.PowerCloud;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataSharedLib.Exceptions;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's Beldanix operations: the stored configuration and certificate state of a
    /// Beldanix configuration block, the server name in the vendor's DNS service (and the ACME DNS
    /// challenges there) and the address of the control center portal.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>
        /// Section and subsection of the global configuration under which
        /// PutControlCenterConfiguration writes the BaseUrl and the two password reset path keys.
        /// </summary>
        private const string ControlCenterSection = "CDS";
        private const string ControlCenterSubSection = "SCCPortal";

        #region Beldanix configuration

        /// <summary>
        /// Reading needs only a view role. The adapter looks the block up by name, and callers that
        /// pass no name get the block named IpPbxServer.
        /// </summary>
        public BeldanixConfiguration GetBeldanixConfiguration(string name = "IpPbxServer")
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetBeldanixConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return new PlatformDataAdatper().GetBeldanixConfiguration(name);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetBeldanixConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void PutBeldanixConfiguration(BeldanixConfiguration configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutBeldanixConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // A missing object or an empty ConfigName is rejected before the store is touched.
                // The SArgumentException is wrapped by the catch like any other error, so the
                // client gets a fault and nothing is written.
                if (configuration == null || string.IsNullOrEmpty(configuration.ConfigName))
                {
                    throw new SArgumentException("No configuration name");
                }

                var changeLog = new ChangeLog();
                // The adapter reports each changed attribute through the callback, and the entries
                // only collect in memory here.
                new PlatformDataAdatper().PutBeldanixConfiguration(configuration, info => changeLog.Add(info));
                // Written after the put returns, so a put that throws leaves no log entries
                // behind.
                changeLog.WriteChangeLog();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutBeldanixConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void RemoveBeldanixConfiguration(string name = "IpPbxServer")
        {
            SDiagnostics.OnCallReceived(ClassTrace, "RemoveBeldanixConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                new PlatformDataAdatper().RemoveBeldanixConfiguration(name);
                // Logged after the removal, so a removal that throws is never recorded.
                LogRemoved(KindOfChange.BeldanixConfigurationChange, name);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("RemoveBeldanixConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public BeldanixCertificateInfo GetBeldanixCertificateInfo(string name = "IpPbxServer")
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetBeldanixCertificateInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Certificate state is read with view roles, while PutBeldanixCertificateInfo and
                // RemoveBeldanixCertificateInfo need AdminWriteRoles.
                return new PlatformDataAdatper().GetBeldanixCertificateInfo(name);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetBeldanixCertificateInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void PutBeldanixCertificateInfo(BeldanixCertificateInfo configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutBeldanixCertificateInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);
                // Same name check as PutBeldanixConfiguration; the certificate info is also keyed
                // by its ConfigName.
                if (configuration == null || string.IsNullOrEmpty(configuration.ConfigName))
                {
                    throw new SArgumentException("No configuration name");
                }

                var changeLog = new ChangeLog();
                new PlatformDataAdatper().PutBeldanixCertificateInfo(configuration, info => changeLog.Add(info));
                changeLog.WriteChangeLog();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutBeldanixCertificateInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void RemoveBeldanixCertificateInfo(string name = "IpPbxServer")
        {
            SDiagnostics.OnCallReceived(ClassTrace, "RemoveBeldanixCertificateInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                new PlatformDataAdatper().RemoveBeldanixCertificateInfo(name);
                // Logged as a BeldanixCertificateChange, so certificate removals stay apart from
                // configuration removals in the change log.
                LogRemoved(KindOfChange.BeldanixCertificateChange, name);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("RemoveBeldanixCertificateInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Records a removal as one entry of the given kind, with the name as the old ConfigName
        /// and an empty new value. For example, removing IpPbxServer logs ConfigName going from
        /// IpPbxServer to empty.
        /// </summary>
        private static void LogRemoved(KindOfChange kind, string name)
        {
            var changeLog = new ChangeLog();
            // The Type is the caller's kind rather than a delete kind; the old and new values
            // carry the removal.
            changeLog.Add(new ChangeInfo { Type = kind, ItemName = name, ItemAttributeName = "ConfigName", ParentName = string.Empty, OldValue = name, NewValue = string.Empty });
            changeLog.WriteChangeLog();
        }

        #endregion

        #region DNS registration

        /// <summary>
        /// Registers the server's name in the vendor's DNS service; without an address the service takes
        /// the public address the request comes from.
        /// </summary>
        public DnsRegistration PushDnsRegistration(string configName, string ipAddress)
        {
            // A null address is sent as an empty string, which is the case where the service takes
            // the request's public address.
            return CallDnsService("PushDnsRegistration", api => api.PushDnsRegistration(configName, ipAddress ?? string.Empty));
        }

        public DnsRegistration GetDnsRegistration(string configName)
        {
            // The only DNS call that passes view roles; every other one falls back to
            // AdminWriteRoles in CallDnsService.
            return CallDnsService("GetDnsRegistration", api => api.GetDnsRegistration(configName), AdminViewRoles);
        }

        public void RemoveDnsRegistration(string configName)
        {
            // The type argument is given as object because the void API call leaves nothing to
            // infer it from; the lambda returns null only to fit the Func.
            CallDnsService<object>("RemoveDnsRegistration", api =>
            {
                api.RemoveDnsRegistration(configName);
                return null;
            });
        }

        /// <summary>Publishes the token of an ACME DNS-01 challenge for the registered name.</summary>
        public DnsRegistration PushDnsChallenge(string configName, string token)
        {
            return CallDnsService("PushDnsChallenge", api => api.PushDnsChallenge(configName, token));
        }

        public void RemoveDnsChallenge(string configName)
        {
            CallDnsService<object>("RemoveDnsChallenge", api =>
            {
                api.RemoveDnsChallenge(configName);
                return null;
            });
        }

        /// <summary>The DNS service belongs to the licence and registration service and needs a connection to it.</summary>
        private T CallDnsService<T>(string operation, Func<PbxRegisterApi, T> call, BuildInRoles[] roles = null)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                // A null role list means the write roles, so a read must pass AdminViewRoles
                // explicitly.
                SWSSecurityManager.AssertCallingPrincipalRole(roles ?? AdminWriteRoles);

                // The using block disposes the API object on every path, including the return from
                // inside it and any exception.
                using (var api = new PbxRegisterApi(true))
                {
                    // Without a connection the call ends before any request is made; the
                    // SSystemException becomes a fault in the catch below.
                    if (!api.Connected)
                    {
                        throw new SSystemException("License Service is not available");
                    }
                    return call(api);
                }
            }
            catch (Exception e)
            {
                // Traced under the public operation name passed in, so failures show up as
                // PushDnsChallenge and so on rather than as CallDnsService.
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion

        #region control center

        public ControlCenterConfigurationInfo GetControlCenterConfiguration()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetControlCenterConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // Read from SLoginManager, the same source PutControlCenterConfiguration compares
                // its new values with.
                return SLoginManager.GetControlCenterConfiguration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetControlCenterConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void PutControlCenterConfiguration(ControlCenterConfiguration configuration)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "PutControlCenterConfiguration");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // The current values are read first so that only keys whose value differs are
                // written and logged.
                ControlCenterConfigurationInfo current = SLoginManager.GetControlCenterConfiguration();
                var globalConfig = new DMGlobalConfig();
                var changeLog = new ChangeLog();
                // Writes one key under the ControlCenterSection/ControlCenterSubSection pair and
                // adds a change entry, unless the value is unchanged. A null new value is stored
                // as an empty string.
                void Write(string key, string oldValue, string newValue)
                {
                    // The comparison is ordinal, so a change of letter case alone, such as a
                    // BaseUrl ending in /Portal instead of /portal, is written and logged.
                    if (string.Equals(oldValue, newValue ?? string.Empty, StringComparison.Ordinal))
                    {
                        return;
                    }
                    globalConfig.WriteGlobalConfigItem(ControlCenterSection, ControlCenterSubSection, key, newValue ?? string.Empty);
                    changeLog.Add(new ChangeInfo { Type = KindOfChange.Change, ItemName = "ControlCenterConfiguration", ItemAttributeName = key, ParentName = string.Empty, OldValue = oldValue, NewValue = newValue });
                }

                Write("BaseUrl", current.BaseUrl, configuration.BaseUrl);
                Write("PasswordResetCreateRelativePath", current.PasswordResetCreateRelativePath, configuration.PasswordResetCreateRelativePath);
                Write("PasswordResetPerformRelativePath", current.PasswordResetPerformRelativePath, configuration.PasswordResetPerformRelativePath);
                // One log write for all three keys, after every changed key is stored; no entries
                // are written if any of the writes throws.
                changeLog.WriteChangeLog();
                // Runs last, after the writes and the log, and also when none of the three values
                // changed.
                SLoginManager.ResetControlCenterConfiguration();
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("PutControlCenterConfiguration", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
