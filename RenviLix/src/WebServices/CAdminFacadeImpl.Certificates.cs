/*
 * Manages the certificates the admin facade exposes: users' client certificates and their
 * thumbprints, the remote connector's root, server and client certificates, and the SSL
 * certificates bound to the two HTTPS ports. Public methods check a view or write role inside the
 * try and turn every error into a traced FaultException<TException>. The connector operations
 * share helpers that create or delete through RemoteConnectorDataAdapter and write a DMChangeLog
 * entry per changed thumbprint under the calling principal's name. The helpers then send
 * subscribers the reread connector config. Creation may run on a background task, so the principal
 * name is read on the request thread and passed down.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Security;
using RenviLix.Security.Certificates;
using RenviLix.Transport.Admin;
using RenviLix.WebServices.WCFUtils;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Config;

namespace RenviLix.WebServices
{
    /// <summary>
    /// The admin facade's certificates: the remote connector's root, server and client certificates,
    /// the users' client certificates and the SSL certificates of the HTTPS ports.
    /// </summary>
    public partial class CAdminFacadeImpl
    {
        /// <summary>
        /// The two ports whose bound SSL certificate GetSslCertificateInfo reports; each public SSL
        /// method asks for one of them.
        /// </summary>
        private const int SecurePort = 9100;
        private const int MutualTlsPort = 9101;

        #region user client certificates

        public bool GetThumbprint(int UserID, out string Thumbprint, out bool CertificateAvailable)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetThumbprint");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(UserViewRoles);

                // Both out values come from the adapter, and so does the returned bool.
                return new UserDataAdapter().GetThumbprint(UserID, out Thumbprint, out CertificateAvailable);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetThumbprint", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Issues the user's client certificate under the remote connector's root; the password is the
        /// one the root certificate was created with.
        /// </summary>
        public bool CreateClientCertificate(int UserID, string Password)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateClientCertificate");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var adapter = new RemoteConnectorDataAdapter();
                // The user name is escaped for a distinguished name, so characters such as a comma
                // or plus stay part of the value instead of starting a new name component.
                string name = DistinguishedNameParser.EscapeValue(new UserDataAdapter().GetUserName(UserID), DistinguishedNameParser.EscapeChars.All);
                // The validity is the worker's client period or, while that is not positive, the
                // configured ClientValidityPeriod in days. The adapter reports the old and new
                // thumbprints through the out values.
                bool success = adapter.CreateUserClientCertificate(UserID, name, Password,
                    ValidityPeriod(RemoteConnectorCertificates.RemoteConnectorClientValidityPeriod, "ClientValidityPeriod"),
                    out string newThumbprint, out string oldThumbprint);
                // Subscribers are told and the change is logged only when the certificate was made
                // and its thumbprint differs from the old one.
                if (success && newThumbprint != oldThumbprint)
                {
                    OnUserThumbprintChanged(UserID, oldThumbprint, newThumbprint);
                }
                else
                {
                    ClassTrace.TraceError("CreateClientCertificate", "Could not create client certificate for UID: {0}", UserID);
                }
                return success;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateClientCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool SetThumbprint(int UserID, string Thumbprint)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "SetThumbprint");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                bool success = new UserDataAdapter().SetThumbprint(UserID, Thumbprint, out string oldThumbprint);
                // Thumbprints are compared ignoring case, so setting ab12 over a stored AB12
                // notifies no one and logs nothing.
                if (success && !string.Equals(oldThumbprint, Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    OnUserThumbprintChanged(UserID, oldThumbprint, Thumbprint);
                }
                return success;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetThumbprint", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>The user's client certificate with its private key (PFX, base 64).</summary>
        public bool GetClientCertificate(int UserID, out string Certificate)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetClientCertificate");
            // Set before the try so the out value is null whenever no certificate is returned.
            Certificate = null;
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                X509Certificate2 certificate = new RemoteConnectorDataAdapter().GetClientCertificate(UserID);
                // A missing certificate is a normal result, traced as info and returned as false
                // rather than as a fault.
                if (certificate == null)
                {
                    ClassTrace.TraceInfo("GetClientCertificate", "No client certificate for UID: {0}", UserID);
                    return false;
                }
                // The certificate is exported as PFX bytes and sent as a base 64 string.
                Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx));
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetClientCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Logs the change of a user's certificate and tells the subscribers (as the certificate worker does).</summary>
        private static void OnUserThumbprintChanged(int userId, string oldThumbprint, string newThumbprint)
        {
            // The old thumbprint is announced with the flags true, false and the new one with
            // false, true; an empty side is skipped.
            if (!string.IsNullOrEmpty(oldThumbprint))
            {
                ChangeManager.NotifyUserCertificateChanged(userId, oldThumbprint, true, false);
            }
            if (!string.IsNullOrEmpty(newThumbprint))
            {
                ChangeManager.NotifyUserCertificateChanged(userId, newThumbprint, false, true);
            }
            // An empty old thumbprint means Add, otherwise an empty new one means Delete, else
            // Change. For example, old empty and new AB12 logs an Add and sends only the second
            // notification.
            KindOfChange changeType = string.IsNullOrEmpty(oldThumbprint) ? KindOfChange.Add : string.IsNullOrEmpty(newThumbprint) ? KindOfChange.Delete : KindOfChange.Change;
            // The entry is made under the name of the principal of the current call.
            var changelog = new DMChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
            changelog.AddLogEntry(changeType, string.Empty, ObjectNames.GetUserName(userId), "CertificateThumbprint", oldThumbprint, newThumbprint);
            changelog.WriteLogEntries();
        }

        #endregion

        #region remote connector certificates

        public bool CreateRootCertificate(string Password, out string Thumbprint)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateRootCertificate");
            Thumbprint = null;
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // Only the root certificate is made; a null result means nothing was created, and
                // the out thumbprint then stays null.
                CertificateChangeInfo info = CreateConnectorCertificates(Password, true, false, false);
                Thumbprint = info?.NewRootThumbprint;
                // True means the adapter made the certificate and the helper logged it and told
                // subscribers.
                return info != null;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateRootCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool CreateServerCertificate(string Password, out string Thumbprint)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateServerCertificate");
            Thumbprint = null;
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // Only the server certificate is made, with the password given by the caller.
                CertificateChangeInfo info = CreateConnectorCertificates(Password, false, true, false);
                Thumbprint = info?.NewServerThumbprint;
                return info != null;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateServerCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Starts the creation and returns; the caller sees the new certificates by their thumbprints in
        /// the remote connector configuration. A failure is only traced.
        /// </summary>
        public void CreateRootAndServerCertificateAsync(string password, bool systemManagedCertificateSecuirty)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateRootAndServerCertificateAsync");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // The principal name is read before the task starts and passed in, so the change
                // log of the background work carries the caller's name.
                string principalName = SWSSecurityManager.GetCurrentPrincipalName();
                // The call returns right after the role check and the start; errors inside the
                // task are traced and never reach the client.
                Task.Run(() =>
                {
                    try
                    {
                        // The flag chooses between recreating everything with a system managed
                        // password and using the password given.
                        CreateRootAndServerCertificates(principalName, password, systemManagedCertificateSecuirty);
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceError("CreateRootAndServerCertificateAsync", "Failed with {0}", ex.Message);
                        ClassTrace.TraceException(ex);
                    }
                });
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateRootAndServerCertificateAsync", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public void CreateRootAndServerCertificate(string password, bool systemManagedCertificateSecuirty)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateRootAndServerCertificate");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                // The same creation as the async variant, but run on the request thread, so its
                // errors reach the client as a fault.
                CreateRootAndServerCertificates(SWSSecurityManager.GetCurrentPrincipalName(), password, systemManagedCertificateSecuirty);
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateRootAndServerCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>Recreates root, server and client certificates with a system managed password.</summary>
        public void CreateAllRemoteConnectorCertificates(bool waitForCompletion)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "CreateAllRemoteConnectorCertificates");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                string principalName = SWSSecurityManager.GetCurrentPrincipalName();
                // The creation always runs on a pool task; the principal name is captured first
                // for the change log.
                Task creation = Task.Run(() => RemoteConnectorCertificates.CreateCertificates(principalName));
                if (waitForCompletion)
                {
                    // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                    // AggregateException, so the catch below faults with its message.
                    creation.GetAwaiter().GetResult();
                }
                else
                {
                    // Without waiting, a failed creation is only traced, with the message of the
                    // innermost exception; a successful one runs no continuation.
                    creation.ContinueWith(t => ClassTrace.TraceError("CreateAllRemoteConnectorCertificates", "Failed with {0}", t.Exception?.GetBaseException().Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CreateAllRemoteConnectorCertificates", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool DeleteRootCertificate()
        {
            // Each delete names the thumbprint property to read before deleting and the attribute
            // to record it under in the change log.
            return DeleteConnectorCertificate("DeleteRootCertificate", "RootCertificateThumbprint", c => c.RootCertificateThumbprint, a => a.DeleteRootCertificate());
        }

        public bool DeleteServerCertificate()
        {
            return DeleteConnectorCertificate("DeleteServerCertificate", "ServerCertificateThumbprint", c => c.ServerCertificateThumbprint, a => a.DeleteServerCertificate());
        }

        public bool DeleteClientCertificate()
        {
            return DeleteConnectorCertificate("DeleteClientCertificate", "ClientCertificateThumbprint", c => c.ClientCertificateThumbprint, a => a.DeleteClientCertificate());
        }

        /// <summary>The root and the server certificate (PEM) as the connector installs them.</summary>
        public bool GetRootAndServerCertificate(out string certificates)
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRootAndServerCertificate");
            try
            {
                // Needs a write role, like GetClientCertificate, the other call that hands out
                // certificate material.
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                bool success = new RemoteConnectorDataAdapter().GetRootAndServerCertificate(out certificates);
                if (!success)
                {
                    ClassTrace.TraceError("GetRootAndServerCertificate", "Could not get root/server certificate!");
                }
                return success;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetRootAndServerCertificate", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        public bool IsRootCertificateAvailable()
        {
            return IsConnectorCertificateAvailable("IsRootCertificateAvailable", a => a.IsRootCertificateAvailable());
        }

        public bool IsServerCertificateAvailable()
        {
            return IsConnectorCertificateAvailable("IsServerCertificateAvailable", a => a.IsServerCertificateAvailable());
        }

        public bool IsClientCertificateAvailable()
        {
            return IsConnectorCertificateAvailable("IsClientCertificateAvailable", a => a.IsClientCertificateAvailable());
        }

        public RemoteConnectorCertificateInfo GetRemoteConnectorCertificateInfo()
        {
            SDiagnostics.OnCallReceived(ClassTrace, "GetRemoteConnectorCertificateInfo");
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                var adapter = new RemoteConnectorDataAdapter();
                // A missing config leaves mode None, system managed security false and all
                // thumbprints null, while availability and dates still come from the adapter.
                RemoteConnectorConfig config = adapter.GetRemoteConnectorConfig();
                var info = new RemoteConnectorCertificateInfo
                {
                    CertificateMode = config?.CertificateMode ?? CertificateMode.None,
                    SystemManagedCertificateSecurity = config?.SystemManagedCertificateSecurity ?? false,
                    RootCertificateThumbprint = config?.RootCertificateThumbprint,
                    ServerCertificateThumbprint = config?.ServerCertificateThumbprint,
                    ClientCertificateThumbprint = config?.ClientCertificateThumbprint,
                    RootCertificateAvailable = adapter.IsRootCertificateAvailable(),
                    ServerCertificateExpirationDate = adapter.GetServerCertificateExpirationDate(),
                    ClientCertificateExpirationDate = adapter.GetClientCertificateExpirationDate(),
                    NextUserClientCertificateExpirationDate = adapter.GetNextUserClientExpirationDate(out int numberOfClients)
                };
                // Set after the initializer, once GetNextUserClientExpirationDate has filled in
                // the out value.
                info.NumberOfUserClientCertificates = numberOfClients;
                return info;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetRemoteConnectorCertificateInfo", "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// Shared by the three availability checks; each passes its adapter call and its operation
        /// name for tracing.
        /// </summary>
        private bool IsConnectorCertificateAvailable(string operation, Func<RemoteConnectorDataAdapter, bool> available)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                return available(new RemoteConnectorDataAdapter());
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        private bool DeleteConnectorCertificate(string operation, string attributeName, Func<RemoteConnectorConfig, string> thumbprint, Func<RemoteConnectorDataAdapter, bool> delete)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminWriteRoles);

                var adapter = new RemoteConnectorDataAdapter();
                // The old thumbprint is read before deleting so the log can record it. With no
                // stored config an empty one is used, and the value is that object's default.
                string oldThumbprint = thumbprint(adapter.GetRemoteConnectorConfig() ?? new RemoteConnectorConfig());
                // A failed delete returns false with nothing logged and no one told.
                if (!delete(adapter))
                {
                    return false;
                }

                var changelog = new DMChangeLog(SWSSecurityManager.GetCurrentPrincipalName());
                // One Delete entry from the old thumbprint to empty under the attribute name, for
                // example ServerCertificateThumbprint.
                changelog.AddLogEntry(KindOfChange.Delete, string.Empty, string.Empty, attributeName, oldThumbprint, string.Empty);
                changelog.WriteLogEntries();
                // Subscribers get the config as reread after the delete.
                NotifyRemoteConnectorConfigChanged(adapter);
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        /// <summary>
        /// With system managed security a new random password is made and all certificates are
        /// replaced; otherwise root, server and client certificate are made with the admin's password.
        /// </summary>
        private static void CreateRootAndServerCertificates(string principalName, string password, bool systemManagedCertificateSecurity)
        {
            // With system managed security the password is not used at all;
            // RemoteConnectorCertificates recreates all certificates.
            if (systemManagedCertificateSecurity)
            {
                RemoteConnectorCertificates.CreateCertificates(principalName);
                return;
            }

            var adapter = new RemoteConnectorDataAdapter();
            RemoteConnectorConfig config = adapter.GetRemoteConnectorConfig();
            // Only a stored config that is still system managed is changed and saved, and this
            // happens before any certificate is made.
            if (config != null && config.SystemManagedCertificateSecurity)
            {
                // The certificates are protected by the admin's password from now on.
                config.SystemManagedCertificateSecurity = false;
                adapter.SaveRemoteConnectorConfig(config, EncryptionCertificateProvider.GetDefault());
            }
            // Root, server and client certificates are all made with the given password.
            CreateConnectorCertificates(principalName, password, true, true, true);
        }

        private static CertificateChangeInfo CreateConnectorCertificates(string password, bool root, bool server, bool client)
        {
            // For calls on the request path; the background path passes the name it captured.
            return CreateConnectorCertificates(SWSSecurityManager.GetCurrentPrincipalName(), password, root, server, client);
        }

        /// <summary>Creates the chosen certificates, logs the changed thumbprints and tells the subscribers; null when nothing was made.</summary>
        private static CertificateChangeInfo CreateConnectorCertificates(string principalName, string password, bool root, bool server, bool client)
        {
            var adapter = new RemoteConnectorDataAdapter();
            // Both validity periods are resolved on every call, from the worker or from the
            // configuration, whichever kinds are chosen.
            CertificateChangeInfo info = adapter.CreateNewCertificates(password, root, server, client,
                ValidityPeriod(RemoteConnectorCertificates.RemoteConnectorServerValidityPeriod, "ServerValidityPeriod"),
                ValidityPeriod(RemoteConnectorCertificates.RemoteConnectorClientValidityPeriod, "ClientValidityPeriod"));
            // A null result means no certificate was made; nothing is logged or announced.
            if (info == null)
            {
                ClassTrace.TraceError("CreateConnectorCertificates", "Could not create the certificates");
                return null;
            }

            var changelog = new DMChangeLog(principalName);
            // Only the chosen kinds get an entry: Add when that kind had no old thumbprint,
            // otherwise Change. For example, a first root certificate logs Add from empty to its
            // thumbprint.
            if (root)
            {
                changelog.AddLogEntry(string.IsNullOrEmpty(info.OldRootThumbprint) ? KindOfChange.Add : KindOfChange.Change, string.Empty, string.Empty, "RootCertificateThumbprint", info.OldRootThumbprint, info.NewRootThumbprint);
            }
            if (server)
            {
                changelog.AddLogEntry(string.IsNullOrEmpty(info.OldServerThumbprint) ? KindOfChange.Add : KindOfChange.Change, string.Empty, string.Empty, "ServerCertificateThumbprint", info.OldServerThumbprint, info.NewServerThumbprint);
            }
            if (client)
            {
                changelog.AddLogEntry(string.IsNullOrEmpty(info.OldClientThumbprint) ? KindOfChange.Add : KindOfChange.Change, string.Empty, string.Empty, "ClientCertificateThumbprint", info.OldClientThumbprint, info.NewClientThumbprint);
            }
            // All entries are written together, and only then are subscribers told.
            changelog.WriteLogEntries();
            NotifyRemoteConnectorConfigChanged(adapter);
            return info;
        }

        private static void NotifyRemoteConnectorConfigChanged(RemoteConnectorDataAdapter adapter)
        {
            // The config is read again so subscribers see the thumbprints as stored after the
            // change; with no config nothing is sent.
            RemoteConnectorConfig config = adapter.GetRemoteConnectorConfig();
            if (config != null)
            {
                ChangeManager.NotifyRemoteConnectorConfigChanged(config.Id, RemoteConnectorChangeDetection.GetConfig(config));
            }
        }

        /// <summary>The validity the certificate worker uses; read from the configuration while the worker has not started.</summary>
        private static TimeSpan ValidityPeriod(TimeSpan current, string key)
        {
            // A positive worker value is used as it is. Zero or less falls back to the configured
            // days, with 365 when none is set; for example, an unset ClientValidityPeriod gives
            // 365 days.
            return current > TimeSpan.Zero
                ? current
                : TimeSpan.FromDays((int)new DMGlobalConfig().ReadGlobalConfigItem("Server", "RemoteConnector", key, 365, true));
        }

        #endregion

        #region SSL certificates of the HTTPS ports

        public TSslCertificateInfo GetSslCertificateInfoForPort9100()
        {
            return GetSslCertificateInfo("GetSslCertificateInfoForPort9100", SecurePort);
        }

        public TSslCertificateInfo GetSslCertificateInfoForPort9101()
        {
            return GetSslCertificateInfo("GetSslCertificateInfoForPort9101", MutualTlsPort);
        }

        /// <summary>
        /// Shared by both port methods; the port is the only difference.
        /// </summary>
        private TSslCertificateInfo GetSslCertificateInfo(string operation, int port)
        {
            SDiagnostics.OnCallReceived(ClassTrace, operation);
            try
            {
                SWSSecurityManager.AssertCallingPrincipalRole(AdminViewRoles);

                // The app id and info text come back even when no certificate is bound.
                X509Certificate2 certificate = HttpConfig.GetSslCertificate(port, out Guid appId, out string info);
                // m_Bound is true only when a certificate was found, and only then are subject,
                // issuer, thumbprint and dates filled in.
                var result = new TSslCertificateInfo { m_Port = port, m_AppId = appId, m_Info = info, m_Bound = certificate != null };
                if (certificate != null)
                {
                    result.m_Subject = certificate.Subject;
                    result.m_Issuer = certificate.Issuer;
                    result.m_Thumbprint = certificate.Thumbprint;
                    result.m_NotBefore = certificate.NotBefore;
                    result.m_NotAfter = certificate.NotAfter;
                }
                return result;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(operation, "Failed with {0}", e.Message);
                throw new FaultException<TException>(SSoapException.CreateTException(e));
            }
        }

        #endregion
    }
}
