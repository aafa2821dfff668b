/*
 * Runs a single background worker that issues per-user client certificates for the remote
 * connector. Init stops any existing instance, reads the connector config and builds a new
 * instance; its constructor loads the issuer certificates and starts the worker only when the
 * connector is enabled, system-managed certificate security is on and automatic client creation is
 * on. Otherwise the queue stays null and Enqueue drops requests. After a start delay the worker
 * loops: when the queue is empty it refills it with every user lacking a certificate, waits up to
 * five minutes or until signalled, then dequeues and creates one certificate per pass. One wait
 * handle is shared by Enqueue, Stop and the worker to cut these waits short.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Controller.Model;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.X509Certificate.IpPbx.X509Certificate;
using Org.BouncyCastle.Security;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement;
using RenviLix.ChangeManagement.Logging;
using RenviLix.Server.FileDataLocations;

namespace RenviLix.Security.Certificates {
    public class ClientCertificates {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Agents, typeof(ClientCertificates));
        /// <summary>
        /// Static, so Init sets it before the constructor runs and the new worker reads it once at
        /// startup: 1 second when Init is called without delay or replaces a live instance,
        /// otherwise the configured value.
        /// </summary>
        private static int clientCertsCreationStartDelaySeconds = 120;  // Delay before start, if too many client certs need to get created

        /// <summary>
        /// The single active instance, replaced by Init and cleared by OnStop; the static members
        /// read it without locking.
        /// </summary>
        private static ClientCertificates instance = null;

        private readonly RemoteConnectorConfig connectorConfig;
        private readonly SecureRandom secureRandom;
        /// <summary>
        /// Set by the worker once its loop exits, so WaitStop can block until the thread is done.
        /// </summary>
        private readonly AutoResetEvent stoppedEvent;
        /// <summary>
        /// Wakes the worker from its start delay or its five-minute idle wait; set by Enqueue, Stop
        /// and WaitStop.
        /// </summary>
        private readonly AutoResetEvent waitEvent;
        private IssuerList issuerList;
        /// <summary>
        /// Created only in Start when all three config flags allow it; while null, Initialized is
        /// false and Enqueue discards requests.
        /// </summary>
        private ConcurrentQueue<CertificationCreation> queue;
        /// <summary>
        /// Written by Stop and WaitStop from other threads and polled by the worker after each
        /// pass; Start resets it.
        /// </summary>
        private bool stop;
        private Thread workerThread;

        /// <summary>
        /// Issuers are loaded before Start, so signature checks work even when the worker is not
        /// started; Start must run last because it reads the fields set above.
        /// </summary>
        private ClientCertificates(RemoteConnectorConfig config) {
            this.connectorConfig = config;
            this.stop = false;
            this.waitEvent = new AutoResetEvent(false);
            this.stoppedEvent = new AutoResetEvent(false);
            this.workerThread = null;
            this.issuerList = LoadIssuerList();
            this.secureRandom = new SecureRandom();
            Start();
        }

        /// <summary>
        /// True only when an instance exists and its worker was started, since only Start creates
        /// the queue.
        /// </summary>
        public static bool Initialized => instance?.queue != null;

        /// <summary>
        /// Replacing a live instance forces the short delay, so a restart does not wait the
        /// configured delay again. The old instance is only signalled, not awaited, so its worker
        /// may still finish a pending creation while the new one starts. With no connector config,
        /// instance stays null.
        /// </summary>
        public static void Init(bool withDelay = true) {
            if (instance != null) {
                withDelay = false;
            }
            instance?.Stop();
            instance = null;

            RemoteConnectorConfig rcConfig = new RemoteConnectorDataAdapter().GetRemoteConnectorConfig();
            if (rcConfig == null) {
                return;
            }

            DMGlobalConfig config = new DMGlobalConfig();
            // Example: the first Init at service start with withDelay true and no config entry
            // gives 120 seconds; any later Init gives 1 second.
            clientCertsCreationStartDelaySeconds = !withDelay ? 1 : (int)config.ReadGlobalConfigItem("CDS", "Certificates", "WorkerStartDelaySeconds", 120, false);
            
            instance = new ClientCertificates(rcConfig);
        }

        public static void OnStop() {
            if (instance == null)
                return;
            instance.Stop();
            instance = null;
        }

        /// <summary>
        /// Setting the event ends the worker's current wait early, so a new request is handled
        /// promptly instead of after up to five minutes.
        /// </summary>
        public static void Enqueue(string adminUserName, int userId) {
            if (instance?.queue == null) {
                return;
            }

            instance.queue.Enqueue(new CertificationCreation {AdminUserName = adminUserName, UserId = userId});
            instance.waitEvent.Set();
        }

        /// <summary>
        /// Without an instance this runs a full Init with the configured delay, whose constructor
        /// loads the issuers; instance can still stay null when no config exists.
        /// </summary>
        public static void ReloadIssuerCertificates() {
            if (instance == null) {
                Init();
                return;
            }

            instance.issuerList = LoadIssuerList();
        }

        /// <summary>
        /// A failure that reports an exception is traced as a warning; a plain mismatch returns
        /// false silently. Requires an instance created by Init.
        /// </summary>
        public static bool ValidateSignature(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate2) {
            if (instance.issuerList.ValidateSignature(certificate2, out Exception e)) {
                return true;
            }
            if (e != null) {
                ClassTrace.TraceWarning("ValidateSignature", "Failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the config read when the instance was created, not a fresh read.
        /// </summary>
        public static RemoteConnectorConfig GetRemoteConnectorConfig() {
            return instance.connectorConfig;
        }

        #region Worker

        /// <summary>
        /// Only signals: the worker finishes its current pass, sees the flag and exits; the caller
        /// does not wait for that.
        /// </summary>
        internal void Stop() {
            ClassTrace.TraceInfo("Stop", "()");
            stop = true;
            waitEvent.Set();
        }

        /// <summary>
        /// Like Stop, then blocks up to the given milliseconds for the worker's exit signal and
        /// returns false on timeout; if the worker never started, it waits the full time.
        /// </summary>
        internal bool WaitStop(int milliseconds) {
            ClassTrace.TraceInfo("Stop", "()");
            stop = true;
            waitEvent.Set();
            return stoppedEvent.WaitOne(milliseconds);
        }

        #endregion

        /// <summary>
        /// Works without an instance and reads the config afresh; it acts only when system-managed
        /// security and automatic client creation are both on. Each removed user gets a Delete
        /// entry, the client counter is reset to zero, and any error is traced rather than thrown.
        /// </summary>
        internal static void RemoveAllClientUserCertificates(string adminUser) {
            try {
                DMChangeLog changelog = new DMChangeLog(adminUser);
                RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
                RemoteConnectorConfig rcConfig = remoteConnectorDataAdapter.GetRemoteConnectorConfig();
                if (rcConfig == null) {
                    return;
                }
                if (!rcConfig.SystemManagedCertificateSecurity) {
                    ClassTrace.Trace("RemoveAllClientUserCertificates", "Skipped: No SystemManagedCertificateSecurity");
                    return;
                }
                
                if (!rcConfig.CreateClientCertificatesAutomatically) {
                    ClassTrace.Trace("RemoveAllClientUserCertificates", "Skipped: No CreateClientCertificatesAutomatically");
                    return;
                }

                remoteConnectorDataAdapter.RemoveAllClientUserCertificates().ForEach(user => {
                    changelog.AddLogEntry(KindOfChange.Delete, user.Name, user.Name, "CertificateThumbprint", "old", "");
                });

                if (RemoteConnectorCertificates.numberClientCertsPerfCounter != null)
                    RemoteConnectorCertificates.numberClientCertsPerfCounter.RawValue = 0;

                // Entries are written only after every removal went through; an exception earlier
                // drops them all.
                changelog.WriteLogEntries();
            } catch (Exception ex) {
                ClassTrace.TraceError("RemoveAllClientUserCertificates", "Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Issuers are the certificates stored as files of category LorveniaDeviceIssuerFile. A file
        /// that cannot be read or parsed is skipped.
        /// </summary>
        private static IssuerList LoadIssuerList() {
            var list = new PlatformDataAdatper().GetAllFileIdsByCategory("LorveniaDeviceIssuerFile");
            var il = new IssuerList();
            foreach (var item in list) {
                LoadIssuerCertificate(item, il);
            }
            return il;
        }

        private static void LoadIssuerCertificate(FileListEntry fileListEntry, IssuerList issuerList) {
            try {
                // Raw bytes come from the file location adapter; compressed files are inflated to
                // their recorded original size before the certificate is parsed.
                byte[] value = FileDataLocationFactory.Get().GetFileDataLocationAdapter(fileListEntry.FileId, out FileDataInfo _).GetFileData();
                if (fileListEntry.Compressed) {
                    value = FileHelper.DecompressData(value, fileListEntry.OriginalFileSize);
                }

                var ic = new System.Security.Cryptography.X509Certificates.X509Certificate2(value);
                issuerList.Add(ic);
                ClassTrace.Trace("LoadIssuerCertificate", "SN: " + ic.SubjectName.Name);
            } catch (Exception ex) {
                ClassTrace.TraceError("LoadIssuerCertificate", "Failed: " + ex.Message);
            }
        }

        #region Start/Stop

        /// <summary>
        /// All three guards must pass; if any fails, no queue and no thread exist, and the instance
        /// counts as stopped for Enqueue and Initialized.
        /// </summary>
        private void Start() {
            if (!connectorConfig.Enabled) {
                ClassTrace.Trace("Start", "Skipped: RemoteConnector not enabled");
                return;
            }
            
            if (!connectorConfig.SystemManagedCertificateSecurity) {
                ClassTrace.Trace("Start", "Skipped: No SystemManagedCertificateSecurity");
                return;
            }
            
            if (!connectorConfig.CreateClientCertificatesAutomatically) {
                ClassTrace.Trace("Start", "Skipped: CreateClientCertificatesAutomatically = false");
                return;
            }

            ClassTrace.TraceInfo("Start", "()");
            queue = new ConcurrentQueue<CertificationCreation>();
            stop = false;
            // A foreground thread by default; it ends when stop is set or an exception leaves the
            // loop.
            workerThread = new Thread(Worker) { Name = "ClientCertificate.Worker" };
            workerThread.Start();
        }

        private void Worker() {
            try {
                ClassTrace.Trace("worker", $"starting with delay: {TimeSpan.FromSeconds(clientCertsCreationStartDelaySeconds)}");
                // Reset drops signals raised before the thread began, so only an Enqueue or Stop
                // from here on shortens the start delay.
                waitEvent.Reset();
                waitEvent.WaitOne(TimeSpan.FromSeconds(clientCertsCreationStartDelaySeconds));

                // At least one pass runs even if stop was set during the delay; with stop set, a
                // pass skips refilling and waiting but still dequeues one item.
                do {
                    ProcessCertificateCreationQueue();
                } while (stop == false);

                // Reached only on a normal exit; if an exception escapes, stoppedEvent stays
                // unset.
                stoppedEvent.Set();
                ClassTrace.Trace("worker", "stopped");
            } catch (Exception ex) {
                ClassTrace.TraceError("worker", "worker failed with " + ex.Message + ". ClientCertificates is inoperable!");
                ClassTrace.TraceException(ex);
            }
        }

        #endregion
        
        /// <summary>
        /// Each pass handles at most one request. Example: queue empty and three users lack
        /// certificates, so the refill adds three and the first is created; the next two passes
        /// create the rest; the pass after that refills, finds none and waits. A failed refill also
        /// waits, so a failing query is retried at most every five minutes unless signalled.
        /// </summary>
        private void ProcessCertificateCreationQueue() {
            ClassTrace.TraceVerbose("worker", "process cert creation queue");
            try {
                bool fillQueueResult = true;
                if (queue.IsEmpty && !stop) {
                    fillQueueResult = FillQueueWithAllMissing();
                }
                if ((queue.IsEmpty && !stop) || !fillQueueResult) {
                    ClassTrace.TraceVerbose("worker", "Start Waiting");
                    // Reset before waiting, so a signal left over from earlier does not end the
                    // wait at once.
                    waitEvent.Reset();
                    waitEvent.WaitOne(TimeSpan.FromMinutes(5));
                    ClassTrace.TraceVerbose("worker", "Stop Waiting");
                }

                // Also runs after a wait, so a request enqueued during the wait is handled in the
                // same pass.
                if (queue.TryDequeue(out var p)) {
                    CreateClientCertificate(p.AdminUserName, p.UserId);
                }
            } catch (Exception ex) {
                ClassTrace.TraceError("worker", "Error in Queue management: {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose) {
                    ClassTrace.TraceException(ex);
                }
            }
        }

        /// <summary>
        /// Requests found here are attributed to "System" in the change log. Returns false only
        /// when the query throws, which makes the caller wait before trying again.
        /// </summary>
        private bool FillQueueWithAllMissing() {
            try {
                new RemoteConnectorDataAdapter().GetUsersWithoutCertificate().ForEach(x => {
                    queue.Enqueue(new CertificationCreation {AdminUserName = "System", UserId = x});
                });
                if (!queue.IsEmpty) {
                    ClassTrace.Trace("FillQueueWithAllMissing", $"With {queue.Count} missing certificates.");
                }
                return true;
            } catch (Exception ex) {
                ClassTrace.TraceError("FillQueueWithAllMissing", "Failed: " + ex.Message);
                ClassTrace.TraceException(ex);
                return false;
            }
        }


        /// <summary>
        /// The user name is escaped for use in a distinguished name. Without a decryptable
        /// certificate password the method returns quietly and the dequeued request is not retried
        /// here.
        /// </summary>
        private void CreateClientCertificate(string currentUserName, int userId) {
            RemoteConnectorDataAdapter remoteConnectorDataAdapter = new RemoteConnectorDataAdapter();
            var uname = DistinguishedNameParser.EscapeValue(new UserDataAdapter().GetUserName(userId), DistinguishedNameParser.EscapeChars.All);
            var generatedPassword = RemoteConnectorCertificates.GetCertificateSecurityPassword(remoteConnectorDataAdapter, "CreateClientCertificate");
            if (string.IsNullOrEmpty(generatedPassword)) {
                return;
            }

            TimeSpan certValidityPeriod = RemoteConnectorCertificates.RemoteConnectorClientValidityPeriod;
            // Adds a random whole number of days from -20 to 19 (the upper bound is exclusive), so
            // certificates created together expire on different days. Example: 365 configured
            // gives 345 to 384 days; 40 configured gives 20 to 59, and anything under 30 is raised
            // to 30.
            certValidityPeriod = certValidityPeriod.Add(TimeSpan.FromDays(secureRandom.Next(-20, 20)));
            if (certValidityPeriod < TimeSpan.FromDays(30))
                certValidityPeriod = TimeSpan.FromDays(30);

            bool success = remoteConnectorDataAdapter.CreateUserClientCertificate(userId, uname, generatedPassword, 
                certValidityPeriod, out var newThumbprint, out var oldThumbprint);
            // An unchanged thumbprint counts as a failure just like an unsuccessful call and goes
            // to the error trace below.
            if (success && newThumbprint != oldThumbprint) {
                if (!string.IsNullOrEmpty(oldThumbprint)) {
                    ClassTrace.TraceInfo("CreateClientCertificate", "Remove old thumbprint: {0} for UID: {1}", oldThumbprint, userId);
                    // The old thumbprint is announced before the new one.
                    ChangeManager.NotifyUserCertificateChanged(userId, oldThumbprint, true, false);
                }

                if (!string.IsNullOrEmpty(newThumbprint)) {
                    ClassTrace.Trace("CreateClientCertificate", "Add new thumbprint: {0} for UID: {1}", newThumbprint, userId);
                    ChangeManager.NotifyUserCertificateChanged(userId, newThumbprint, false, true);
                }

                // The client counter grows only for a user's first certificate; a replacement
                // leaves the count as is.
                if (RemoteConnectorCertificates.numberClientCertsPerfCounter != null && string.IsNullOrEmpty(oldThumbprint)) {
                    RemoteConnectorCertificates.numberClientCertsPerfCounter.Increment();
                }
                // Add when the user had no certificate before, Change otherwise; the entry is
                // attributed to the name carried with the queued request.
                KindOfChange changeType = string.IsNullOrEmpty(oldThumbprint) ? KindOfChange.Add : KindOfChange.Change;
                DMChangeLog changelog = new DMChangeLog(currentUserName);
                changelog.AddLogEntry(changeType, string.Empty, ObjectNames.GetUserName(userId), "CertificateThumbprint", newThumbprint, oldThumbprint);
                changelog.WriteLogEntries();
            } else {
                ClassTrace.TraceError("CreateClientCertificate",
                    $"Could not create client certificate for UID: {userId} NewThumbprint: {newThumbprint} OldThumbprint: {oldThumbprint}");
            }
        }
    }
}
