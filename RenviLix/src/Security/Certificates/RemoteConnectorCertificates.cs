/*
 * Manages the remote connector's root, server and master client certificates and schedules their
 * renewal. Start reads the validity periods, then for an enabled config either regenerates
 * everything (forced, legacy V124 mode, Auto mode without system-managed security, or no server
 * thumbprint) or turns on automatic client creation, restarts ClientCertificates and runs
 * CheckForRenewals. A one-shot timer reruns the check, each time rearming itself for a random
 * moment between 04:00 and 07:29 of the next day. CheckForRenewals regenerates everything when no
 * root exists, renews server or master client certificates within 30 days of expiry, updates
 * performance counters and queues expiring user certificates for the ClientCertificates worker.
 * The certificate password is stored encrypted under a certificate whose thumbprint is kept beside
 * it, and GetCertificateSecurityPassword decrypts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Timers;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Detection;

namespace RenviLix.Security.Certificates {
    public class RemoteConnectorCertificates {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Core, typeof(RemoteConnectorCertificates));
        /// <summary>
        /// One-shot timer with AutoReset off, so OnCheckForRenewals rearms it after each run; null
        /// means nothing is scheduled.
        /// </summary>
        private static System.Timers.Timer _timer = null;

        /// <summary>
        /// These counters may be null, and each use checks for that before writing.
        /// </summary>
        static PerformanceCounter daysUntilServerExpirationPerfCounter = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.RemoteConnectorDaysUntilServerExpiration);
        static PerformanceCounter daysUntilClientExpirationPerfCounter = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.RemoteConnectorDaysUntilClientExpiration);
        internal static PerformanceCounter numberClientCertsPerfCounter = SPerformanceCounterManager.CreatePerformanceCounter(SPerformanceCounterManager.CounterName.RemoteConnectorNumberOfClients);

        /// <summary>
        /// Set by Start from global config; CreateCertificates, RenewCertificates and the per-user
        /// creation in ClientCertificates read them, so Start must run before any of these.
        /// </summary>
        static TimeSpan _remoteConnectorServerValidityPeriod;
        static TimeSpan _remoteConnectorClientValidityPeriod;

        internal static TimeSpan RemoteConnectorServerValidityPeriod => _remoteConnectorServerValidityPeriod;
        internal static TimeSpan RemoteConnectorClientValidityPeriod => _remoteConnectorClientValidityPeriod;

        /// <summary>
        /// Forces regeneration of all certificates, whatever the current mode.
        /// </summary>
        public static void StartWithNewCertificates() {
            Start(true);
        }

        /// <summary>
        /// Example: an enabled Auto-mode config with system-managed security and a server
        /// thumbprint, not forced, takes the else branch; a V124 config is fully regenerated and
        /// switched to Auto. A disabled or missing config always takes the else branch.
        /// </summary>
        public static void Start(bool createNewCertificates) {
            DMGlobalConfig config = new DMGlobalConfig();
            _remoteConnectorServerValidityPeriod = TimeSpan.FromDays((int)config.ReadGlobalConfigItem("Server", "RemoteConnector", "ServerValidityPeriod", 365, true));
            _remoteConnectorClientValidityPeriod = TimeSpan.FromDays((int)config.ReadGlobalConfigItem("Server", "RemoteConnector", "ClientValidityPeriod", 365, true));

            RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
            RemoteConnectorConfig rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
            if (rcConfig != null && rcConfig.Enabled && ((rcConfig.CertificateMode == CertificateMode.V124 || 
                                                        (rcConfig.CertificateMode == CertificateMode.Auto && !rcConfig.SystemManagedCertificateSecurity) ||
                                                        string.IsNullOrEmpty(rcConfig.ServerCertificateThumbprint)) || createNewCertificates)) {
                CreateCertificates("System");
            } else {
                // The else branch can see a missing or disabled config; automatic client creation
                // is switched on and saved only when a config exists.
                if (rcConfig != null && !rcConfig.CreateClientCertificatesAutomatically) {
                    rcConfig.CreateClientCertificatesAutomatically = true;
                    remoteConnectorDataAdapter.SaveRemoteConnectorConfig(rcConfig, EncryptionCertificateProvider.GetDefault());
                }
                // Delay is requested only for a missing or disabled connector; an enabled one gets
                // its worker started after about one second.
                ClientCertificates.Init(rcConfig == null || !rcConfig.Enabled);
                CheckForRenewals();
            }

            // Repeated Start calls keep the existing schedule instead of adding a second timer.
            if (_timer != null) return;

            // Interval runs from now to tomorrow 04:00 plus 0 to 209 random minutes. Example:
            // called at 22:00 with 30 random minutes, it fires after 6.5 hours at 04:30.
            _timer = new System.Timers.Timer {Interval = DateTime.Today.AddHours(28).AddMinutes(SRandom.GetRandom().Next(210)).Subtract(DateTime.Now).TotalMilliseconds, Enabled = false, AutoReset = false};
            _timer.Elapsed += OnCheckForRenewals;
            _timer.Start();
            ClassTrace.Trace("OnCheckForRenewals", "Next start {0} ", DateTime.Now.AddMilliseconds(_timer.Interval));
        }

        /// <summary>
        /// Stops the client worker without waiting for it, then disposes the timer so a later Start
        /// schedules a fresh one.
        /// </summary>
        public static void OnStop() {
            ClientCertificates.OnStop();
            if (_timer != null) {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; CheckForRenewals catches its own exceptions, so the
        /// rearming below is reached even when a renewal fails.
        /// </summary>
        private static void OnCheckForRenewals(object sender, ElapsedEventArgs e) {
            ClassTrace.Trace("OnCheckForRenewals", "Started");
            CheckForRenewals();
            _timer.Interval = DateTime.Today.AddHours(28).AddMinutes(SRandom.GetRandom().Next(210)).Subtract(DateTime.Now).TotalMilliseconds;
            _timer.Start();
            ClassTrace.Trace("OnCheckForRenewals", "Done: Next start {0} ", DateTime.Now.AddMilliseconds(_timer.Interval));
        }

        /// <summary>
        /// Generates a 20-character password, stores it encrypted, switches the config to Auto with
        /// system-managed security and automatic clients, and clears thumbprints of certificates
        /// the store lacks, then creates new certificates. A failure while saving the config is
        /// only traced and creation continues with the new password; other failures are traced and
        /// rethrown.
        /// </summary>
        internal static void CreateCertificates(string currentPrincipalName) {
            try {
                RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                RemoteConnectorConfig rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                var generatedPassword = SRandomPassword.Generate(20);
                try {
                    var certificate = EncryptionCertificateProvider.GetDefault();
                    // The password is encoded as UTF-16 before encryption;
                    // GetCertificateSecurityPassword decodes with the same encoding, so both must
                    // stay matched.
                    var data = new AESEncryption(certificate).Encode(Encoding.Unicode.GetBytes(generatedPassword));
                    rcConfig.CertificateMode = CertificateMode.Auto;
                    rcConfig.SystemManagedCertificateSecurity = true;
                    rcConfig.SystemManagedCertificateSecurityKey = data;
                    // Keeping the thumbprint lets decryption find this certificate even if the
                    // default encryption certificate changes later.
                    rcConfig.EncThumbprint = certificate.Thumbprint;
                    rcConfig.CreateClientCertificatesAutomatically = true;

                    if (!remoteConnectorDataAdapter.IsRootCertificateAvailable()) {
                        rcConfig.RootCertificateThumbprint =
                            null; // remove thumbprint, if root certificate is not available
                    }

                    if (!remoteConnectorDataAdapter.IsServerCertificateAvailable()) {
                        rcConfig.ServerCertificateThumbprint =
                            null; // remove thumbprint, if server certificate is not available
                    }

                    if (!remoteConnectorDataAdapter.IsClientCertificateAvailable()) {
                        rcConfig.ClientCertificateThumbprint =
                            null; // remove thumbprint, if client certificate is not available
                    }

                    remoteConnectorDataAdapter.SaveRemoteConnectorConfig(rcConfig, EncryptionCertificateProvider.GetDefault());
                } catch (Exception ex) {
                    ClassTrace.TraceError("CreateCertificates", "Cannot write certificate password: {0}",
                        ex.Message);
                }
                ClassTrace.Trace("CreateCertificates", "SystemManagedCertificateSecurity: {0}",
                    rcConfig.SystemManagedCertificateSecurity);
                
                ClassTrace.Trace("CreateCertificates", "Create all certificates...");

                // All three flags are true here, whereas RenewCertificates passes false for the
                // first and its own server and client choices for the other two.
                CertificateChangeInfo ci = remoteConnectorDataAdapter.CreateNewCertificates(generatedPassword, true, true,
                    true, _remoteConnectorServerValidityPeriod, _remoteConnectorClientValidityPeriod);
                if (ci != null)
                {
                    #region C2nc, WG56901, 23-Apr-2018: Workaround to create the change log entry in a protected block.
                    try
                    {
                        // One change type covers all three entries: Add when there was no root
                        // thumbprint before, Change otherwise.
                        KindOfChange changeType = string.IsNullOrEmpty(ci.OldRootThumbprint) ? KindOfChange.Add : KindOfChange.Change;
                        DMChangeLog changelog = new DMChangeLog(currentPrincipalName);
                        changelog.AddLogEntry(changeType, string.Empty, string.Empty, "RootCertificateThumbprint", ci.OldRootThumbprint, ci.NewRootThumbprint);
                        changelog.AddLogEntry(changeType, string.Empty, string.Empty, "ServerCertificateThumbprint", ci.OldServerThumbprint, ci.NewServerThumbprint);
                        changelog.AddLogEntry(changeType, string.Empty, string.Empty, "ClientCertificateThumbprint", ci.OldClientThumbprint, ci.NewClientThumbprint);
                        changelog.WriteLogEntries();
                    }
                    catch(Exception e)
                    {
                        ClassTrace.TraceInfo("CreateCertificates", "Ignoring exception: {0}", e.Message);
                    }
                    #endregion

                    // After new certificates, all per-user certificates are removed and logged,
                    // then Init(false) restarts the worker after about one second and its first
                    // pass queues every user without a certificate.
                    ClientCertificates.RemoveAllClientUserCertificates(currentPrincipalName);
                    ClientCertificates.Init(false);
                    // Reread after creation, so the notification carries the config as stored now
                    // rather than the copy saved above.
                    rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                    ChangeManager.NotifyRemoteConnectorConfigChanged(rcConfig.Id, RemoteConnectorChangeDetection.GetConfig(rcConfig));
                } else {
                    ClassTrace.TraceError("CreateCertificates", "Could not create client certificate!");
                }
            } catch (Exception ex) {
                ClassTrace.TraceError("CreateCertificates", "Failed with: {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw;
            }
        }

        /// <summary>
        /// Renews only the requested server and/or master client certificates; it neither removes
        /// per-user certificates nor restarts the client worker. Returns quietly for a missing,
        /// disabled, V124 or non-system-managed config, and rethrows after tracing any failure.
        /// </summary>
        internal static void RenewCertificates(string currentPrincipalName, bool serverCertificate, bool clientCertificate) {
            try {
                RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                RemoteConnectorConfig rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                string methodName = "RenewCertificates";
                ClassTrace.TraceError(methodName, $"(serverCertificate: {serverCertificate}, clientCertificate: {clientCertificate})");

                if (rcConfig == null || !rcConfig.Enabled) {
                    ClassTrace.TraceError(methodName, "No enabled remote connector config found.");
                    return;
                }

                if (!rcConfig.SystemManagedCertificateSecurity || rcConfig.CertificateMode == CertificateMode.V124) {
                    ClassTrace.TraceError(methodName, "Deprecated remote connector config found.");
                    return;
                }

                string generatedPassword = GetCertificateSecurityPassword(remoteConnectorDataAdapter, methodName);

                ClassTrace.Trace(methodName, "Renew server certificate");
                
                CertificateChangeInfo ci = remoteConnectorDataAdapter.CreateNewCertificates(generatedPassword, false,
                    serverCertificate, clientCertificate, _remoteConnectorServerValidityPeriod, _remoteConnectorClientValidityPeriod);
                if (ci != null)
                {
                    #region C2nc, WG56901, 23-Apr-2018: Workaround to create the change log entry in a protected block.
                    try
                    {
                        // Always Change, with entries only for the parts that were requested.
                        KindOfChange changeType = KindOfChange.Change;
                        DMChangeLog changelog = new DMChangeLog(currentPrincipalName);
                        if (serverCertificate)
                            changelog.AddLogEntry(changeType, string.Empty, string.Empty, "ServerCertificateThumbprint", ci.OldServerThumbprint, ci.NewServerThumbprint);
                        if (clientCertificate)
                            changelog.AddLogEntry(changeType, string.Empty, string.Empty, "ClientCertificateThumbprint", ci.OldClientThumbprint, ci.NewClientThumbprint);
                        changelog.WriteLogEntries();
                    }
                    catch(Exception e)
                    {
                        ClassTrace.TraceInfo(methodName, "Ignoring exception: {0}", e.Message);
                    }
                    #endregion

                    rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                    ChangeManager.NotifyRemoteConnectorConfigChanged(rcConfig.Id, RemoteConnectorChangeDetection.GetConfig(rcConfig));
                }
            } catch (Exception ex) {
                ClassTrace.TraceError("RenewServerCertificate", "Failed with: {0}", ex.Message);
                ClassTrace.TraceException(ex);
                throw;
            }
        }

        /// <summary>
        /// Order of steps: skip V124, non-system-managed or disabled configs; regenerate everything
        /// when the root is missing; renew server or master client within the threshold; then, if
        /// automatic clients are on, update counters and queue expiring user certificates. Errors
        /// are traced and never thrown.
        /// </summary>
        internal static void CheckForRenewals() {
            var methodName = "CheckForRenewals";
            try {
                RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                RemoteConnectorConfig rcConfig =
                    remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                if (rcConfig == null || rcConfig.CertificateMode == CertificateMode.V124 ||
                    !rcConfig.SystemManagedCertificateSecurity) {
                    ClassTrace.Trace("CheckForRenewals", "SystemManagedCertificateSecurity is not set.");
                    return;
                }

                if (!rcConfig.Enabled) {
                    ClassTrace.Trace("CheckForRenewals", "Remote Connector Config is disabled.");
                    return;
                }

                // Threshold is midnight today plus 30 days: a certificate expiring 20 days from
                // today is renewed, one expiring in 40 days is not.
                DateTime now = DateTime.Today.AddDays(30);   // Recreate certificate, if it expirates within the next 30 day.

                if (!remoteConnectorDataAdapter.IsRootCertificateAvailable()) {
                    ClassTrace.TraceWarning(methodName, "No root certificate found. Renew all");
                    CreateCertificates("System");
                    return;
                }

                // A null expiry date means no renewal for that certificate and a counter value of
                // 0; the cast truncates, so 12.7 days shows as 12.
                DateTime? serverExpirationDate = remoteConnectorDataAdapter.GetServerCertificateExpirationDate();
                DateTime? clientExpirationDate = remoteConnectorDataAdapter.GetClientCertificateExpirationDate();
                if (daysUntilServerExpirationPerfCounter != null) {
                    daysUntilServerExpirationPerfCounter.RawValue = (int)(serverExpirationDate?.Subtract(DateTime.Today).TotalDays ?? 0);
                }

                bool renewServerCertificate = serverExpirationDate.HasValue && serverExpirationDate.Value < now;
                bool renewClientCertificate = clientExpirationDate.HasValue && clientExpirationDate.Value < now;

                GetCertificateSecurityPassword(remoteConnectorDataAdapter, methodName);

                if (renewServerCertificate || renewClientCertificate) {
                    ClassTrace.Trace(methodName,
                        $"Server or maser client certificate is expired or will expire soon. Expiration Server: {serverExpirationDate}, Expiration Client: {clientExpirationDate}");
                    RenewCertificates("System", renewServerCertificate, renewClientCertificate);
                }

                // now check for uncreated client certificates
                if (!rcConfig.CreateClientCertificatesAutomatically) return;

                // Yields the earliest per-user expiry and the count of user certificates.
                var nextClient = remoteConnectorDataAdapter.GetNextUserClientExpirationDate(out int numberOfClient);
                if (daysUntilClientExpirationPerfCounter != null) {
                    // Shows days to the earlier of master client and next user expiry. Example:
                    // master client in 100 days, next user in 40 gives 40; both null gives 0.
                    daysUntilClientExpirationPerfCounter.RawValue = (int)(MinDate(new[] { clientExpirationDate, nextClient })?.Subtract(DateTime.Today).TotalDays ?? 0);
                }
                if(numberClientCertsPerfCounter != null) {
                    numberClientCertsPerfCounter.RawValue = numberOfClient;
                }

                // Users expiring before the threshold are queued; Enqueue discards them when no
                // worker runs.
                List<IpPbx.Configuration.Controller.Model.User> users = remoteConnectorDataAdapter.GetRenewalClients(now);
                foreach (var user in users) {
                    ClassTrace.Trace("CheckForRenewals", "Enqueue user certificate creation: " + user.Name);
                    ClientCertificates.Enqueue("System", user.UserID);
                }
            } catch (Exception ex) {
                ClassTrace.TraceError(methodName, "Failed with: {0}", ex.Message);
                ClassTrace.TraceException(ex);
            }
        }

        /// <summary>
        /// Treats null as DateTime.MaxValue, so null never beats a real date. Example: [null, d]
        /// gives d; all null or an empty array gives null. Index 0 is compared with itself, which
        /// changes nothing.
        /// </summary>
        private static DateTime? MinDate(DateTime?[] dates) {
            if (dates.Length == 0) {
                return null;
            }
            DateTime? min = dates[0];
            for (int i = 0; i < dates.Length; i++) {
                if (dates[i].GetValueOrDefault(DateTime.MaxValue) < min.GetValueOrDefault(DateTime.MaxValue))
                    min = dates[i];
            }
            // An actual DateTime.MaxValue is also returned as null.
            return min == DateTime.MaxValue? null : min;
        }

        /// <summary>
        /// Overload that creates its own adapter.
        /// </summary>
        internal static string GetCertificateSecurityPassword(string methodName) {
            var da = new RemoteConnectorDataAdapter();
            return GetCertificateSecurityPassword(da, methodName);
        }

        /// <summary>
        /// Returns the decrypted password, or null when no key is stored, the recorded certificate
        /// is missing or lacks a private key, or decryption throws. A key recorded under a
        /// certificate other than the current default is decrypted with that certificate from the
        /// LocalMachine personal store; an empty stored thumbprint uses the default.
        /// </summary>
        internal static string GetCertificateSecurityPassword(RemoteConnectorDataAdapter da, string methodName) {
            var data = da.GetSystemManagedCertificateSecurityKey(out var thumbprint);
            if (data == null || data.Length == 0) {
                ClassTrace.Trace(methodName, "No system managed security key found. Remote Connector is not configured.");
                return null;
            }
            
            try {
                var certificate = EncryptionCertificateProvider.GetDefault();
                // Ordinal comparison, so thumbprints must match exactly, including case.
                if (!string.IsNullOrEmpty(thumbprint) && string.CompareOrdinal(certificate.Thumbprint, thumbprint) != 0) {
                    certificate = AESEncryption.GetCertificateFromStoreByThumbprint(System.Security.Cryptography.X509Certificates.StoreName.My,
                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, thumbprint);
                    if (certificate == null) {
                        ClassTrace.TraceError(methodName,
                            "Cannot find certificate with thumbprint $" + thumbprint);
                        return null;
                    }

                    if (!certificate.HasPrivateKey) {
                        ClassTrace.TraceError(methodName,
                            "Certificate " + certificate.FriendlyName + " with thumbprint $" + thumbprint +
                            " ha no private key.");
                        return null;
                    }
                }

                var decrypted = new AESEncryption(certificate).Decode(data);
                // UTF-16, matching the encoding used in CreateCertificates.
                return Encoding.Unicode.GetString(decrypted);
            } catch (Exception ex) {
                ClassTrace.TraceError(methodName, "Error on reading password from database: {0}", ex.Message);
            }

            return null;
        }
    }
}
