/*
 * Keeps one process-wide instance that holds a list of trusted issuer certificates and can run a
 * background worker that creates client certificates for users. The worker only starts when the
 * remote connector configuration enables the connector, system-managed certificate security and
 * automatic creation. Requests come in through Enqueue. When the queue is idle, the worker fills
 * it with every user who lacks a certificate. Each creation decrypts a stored password, asks the
 * data adapter for a certificate, notifies ChangeManager of the thumbprint changes and writes a
 * change-log entry. ValidateSignature and GetRemoteConnectorConfig need an instance that Init has
 * already created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Info;
using IpPbx.X509Certificate;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataSharedLib.Helpers;
using SWConfigDataSharedLib.Security;
using SWConfigDataSharedLib.Tracing;
using RenviLix;
using RenviLix.ChangeManagement;
using RenviLix.Server.FileDataLocations;

namespace RenviLix.Security
{
    /// <summary>
    /// One queued request: the user who needs a certificate, and the name recorded as the author in
    /// the change log.
    /// </summary>
    class CertificationCreation
    {
        public int UserId { get; set; }
        public string AdminUserName { get; set; }
    }

    public class ClientCertificates
    {
        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.Backup, typeof(ClientCertificates));

        private static ClientCertificates _instance;

        private RemoteConnectorConfig _connectorConfig;

        /// <summary>
        /// Stop and WaitStop set this flag. The worker checks it after each loop pass.
        /// </summary>
        bool               _stop;
        /// <summary>
        /// Stays null unless Start passes all three configuration checks. Initialized and Enqueue
        /// use null to mean "worker not running".
        /// </summary>
        ConcurrentQueue<CertificationCreation> _queue;
        /// <summary>
        /// _waitEvent cuts the worker's timed waits short. _stoppedEvent is set when the worker
        /// loop exits.
        /// </summary>
        protected AutoResetEvent      _waitEvent;
        protected AutoResetEvent      _stoppedEvent;
        private Thread _workerThread;

        // List of allowed issuer certificates
        IpPbx.X509Certificate.IpPbx.X509Certificate.IssuerList _issuerList;

        /// <summary>
        /// Signals any previous instance to stop without waiting for its thread, then builds a new
        /// instance. If no remote connector configuration exists, _instance stays null.
        /// </summary>
        public static void Init()
        {
            if (_instance != null)
            {
                _instance.Stop();
            }
            _instance = null;
            var remoteConnectorConfig = new RemoteConnectorDataAdapter().GetRemoteConnectorConfig();
            if (remoteConnectorConfig == null)
            {
                return;
            }
            _instance = new ClientCertificates(remoteConnectorConfig);
        }

        public static void OnStop()
        {
            if (_instance == null)
            {
                return;
            }
            _instance.Stop();
            _instance = null;
        }

        public static bool Initialized
        {
            get
            {
                return _instance?._queue != null;
            }
        }

        /// <summary>
        /// Requests are dropped silently while no worker is running. Setting the event wakes the
        /// worker so it does not sit out its timed wait.
        /// </summary>
        public static void Enqueue(string adminUserName, int userId)
        {
            if (_instance == null || _instance._queue == null)
            {
                return;
            }
            _instance._queue.Enqueue(new CertificationCreation{AdminUserName = adminUserName, UserId = userId});
            _instance._waitEvent.Set();
        }

        /// <summary>
        /// If there is no instance yet, Init builds one, and its constructor loads the list.
        /// Otherwise only the list reference is replaced.
        /// </summary>
        public static void ReloadIssuerCertificates()
        {
            if (_instance == null)
            {
                Init();
                return;
            }
            _instance._issuerList = LoadIssuerList();
        }

        public static bool ValidateSignature(X509Certificate2 certificate2)
        {
            Exception ex;
            // The out exception may be null when validation simply fails. In that case nothing is
            // traced.
            if (_instance._issuerList.ValidateSignature(certificate2, out ex)) 
                return true;
            if (ex != null)
            {
                ClassTrace.TraceWarning(nameof(ValidateSignature), "Failed: " + ex.Message);
            }
            return false;
        }

        public static RemoteConnectorConfig GetRemoteConnectorConfig()
        {
            return _instance._connectorConfig;
        }

        /// <summary>
        /// The issuer list is loaded even when Start skips the worker, so signatures can be
        /// validated while automatic creation is off.
        /// </summary>
        private ClientCertificates(RemoteConnectorConfig config)
        {
            _connectorConfig = config;
            _stop            = false;
            _waitEvent       = new AutoResetEvent(false);
            _stoppedEvent    = new AutoResetEvent(false);
            _workerThread    = null;
            _issuerList      = LoadIssuerList();
            Start();
        }

        private static IpPbx.X509Certificate.IpPbx.X509Certificate.IssuerList LoadIssuerList()
        {
            var platformAdapter = new PlatformDataAdatper();
            const PreDefinedFileCategory category = PreDefinedFileCategory.RemoteConnectorTrustedIssuerCertificates;
            var lisFileIds = platformAdapter.GetAllFileIdsByCategory(category.ToString());
            
            var issuerList = new IpPbx.X509Certificate.IpPbx.X509Certificate.IssuerList();
            // Each file is loaded on its own, so one bad file does not stop the rest from loading.
            foreach (var fileListEntry in lisFileIds)
            {
                LoadIssuerCertificate(fileListEntry, issuerList);
            }
            return issuerList;
        }

        private static void LoadIssuerCertificate(IpPbx.Configuration.Controller.Model.FileListEntry fileListEntry, IpPbx.X509Certificate.IpPbx.X509Certificate.IssuerList issuerList)
        {
            try
            {
                var data = FileDataLocationFactory.Get().GetFileDataLocationAdapter
                    (fileListEntry.FileId, out var _).GetFileData();

                // Stored compressed data is expanded to its recorded original size before it is
                // parsed as a certificate.
                if (fileListEntry.Compressed)
                {
                    data = FileHelper.DecompressData(data, fileListEntry.OriginalFileSize);
                }
                var x509Cert = new X509Certificate2(data);
                issuerList.Add(x509Cert);
                ClassTrace.Trace(nameof(LoadIssuerCertificate), "SN: " + x509Cert.SubjectName.Name);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(LoadIssuerCertificate), "Failed: " + ex.Message);
            }
        }

        void Start()
        {
            if (!_connectorConfig.Enabled)
            {
                ClassTrace.Trace(nameof(Start), "Skipped: RemoteConnector not enabled");
                return;
            }
            if (!_connectorConfig.SystemManagedCertificateSecurity)
            {
                ClassTrace.Trace(nameof(Start), "Skipped: No SystemManagedCertificateSecurity");
                return;
            }
            if (!_connectorConfig.CreateClientCertificatesAutomatically)
            {
                ClassTrace.Trace(nameof(Start), "Skipped: CreateClientCertificatesAutomatically = false");
                return;
            }
            ClassTrace.TraceInfo(nameof(Start), "()");
            // A new queue is created on every start, so requests queued before a restart are not
            // kept.
            _queue    = new ConcurrentQueue<CertificationCreation>();
            _stop     = false;
            _workerThread = new Thread(worker){Name= "ClientCertificate.Worker"};
            _workerThread.Start();
        }

        internal void Stop()
        {
            ClassTrace.TraceInfo(nameof(Stop), "()");
            _stop = true;
            _waitEvent.Set();
        }

        /// <summary>
        /// Returns false if the worker does not signal _stoppedEvent within the given number of
        /// milliseconds.
        /// </summary>
        internal bool WaitStop(int millseconds)
        {
            ClassTrace.TraceInfo(nameof(Stop), "()");
            _stop = true;
            _waitEvent.Set();
            return _stoppedEvent.WaitOne(millseconds);
        }

        /// <summary>
        /// First waits up to 120 seconds, or until Enqueue or Stop signals. Each pass then refills
        /// the queue from the database if it is empty, waits up to 5 minutes if there is still
        /// nothing to do or the refill failed, and handles at most one request. For example, after
        /// a refill finds three users, the next three passes each create one certificate without
        /// waiting. An exception inside a pass is traced and the loop goes on.
        /// </summary>
        void worker() // thread that creates the queued client certificates
        {
            try
            {
                // Reset discards any signal raised before the thread started, so only a later
                // Enqueue or Stop ends the initial delay early. The do loop runs at least once
                // even if stop was already requested.
                _waitEvent.Reset();
                _waitEvent.WaitOne(System.TimeSpan.FromSeconds(120));

                ClassTrace.TraceInfo(nameof(worker), "starting");
                do
                {
                    try
                    {
                        ClassTrace.TraceVerbose(nameof(worker), "outer loop");

                        var queueNotEmpty = true;
                        if (_queue.IsEmpty &&
                            !_stop)
                        {
                            queueNotEmpty = FillQueueWithAllMissing();
                        }
                        // Also waits after a failed refill, so database errors do not turn into a
                        // tight retry loop. A refill that finds no users leaves the queue empty,
                        // which also leads to a wait.
                        if ((_queue.IsEmpty &&
                             !_stop) ||
                            !queueNotEmpty)
                        {

                            ClassTrace.TraceVerbose(nameof(worker), "Start Waiting");
                            _waitEvent.Reset();
                            _waitEvent.WaitOne(System.TimeSpan.FromMinutes(5));
                            ClassTrace.TraceVerbose(nameof(worker), "Stop Waiting");
                        }

                        // Nothing is dequeued when the wait ended through a timeout or Stop with
                        // no new request. The loop then starts over.
                        if (_queue.TryDequeue(out var certCreate))
                        {
                            CreateClientCertificate(certCreate.AdminUserName, certCreate.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        ClassTrace.TraceError(nameof(worker), "Error in Queue management: {0}", ex.Message);
                        if (ClassTrace.TraceSwitch.TraceVerbose)    ClassTrace.TraceException(ex);
                    }
                } while (!_stop);
                _stoppedEvent.Set();
                ClassTrace.TraceInfo(nameof(worker), "stopped");
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(worker), "worker failed with " + ex.Message + ". ClientCertificates is inoperable!");
                ClassTrace.TraceException(ex);
            }
        }

        /// <summary>
        /// Queues every user without a certificate, with "System" as the author. Returns false on
        /// any exception, after tracing it.
        /// </summary>
        bool FillQueueWithAllMissing()
        {
            try
            {
                var userAdapter = new RemoteConnectorDataAdapter();
                var users = userAdapter.GetUsersWithoutCertificate();
                users.ForEach(x =>
                {
                    _queue.Enqueue(new CertificationCreation{AdminUserName = "System", UserId = x});
                });
                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError(nameof(FillQueueWithAllMissing), "Failed: " + e.Message);
                ClassTrace.TraceException(e);
                return false;
            }
            
        }

        /// <summary>
        /// Does not depend on the worker instance: it reads the configuration fresh and only needs
        /// the two certificate flags, not Enabled. It writes one change-log entry per user whose
        /// certificate was removed. Any failure is traced and swallowed.
        /// </summary>
        internal static void RemoveAllClientUserCertificates(string adminUser)
        {
            try
            {
                var changelog = new DMChangeLog(adminUser);
                var adapter = new RemoteConnectorDataAdapter();
                var remoteConnectorConfig = adapter.GetRemoteConnectorConfig();
                if (remoteConnectorConfig == null)
                {
                    return;
                }
                if (!remoteConnectorConfig.SystemManagedCertificateSecurity)
                {
                    ClassTrace.Trace(nameof(RemoveAllClientUserCertificates), "Skipped: No SystemManagedCertificateSecurity");
                    return;
                }
                if (!remoteConnectorConfig.CreateClientCertificatesAutomatically)
                {
                    ClassTrace.Trace(nameof(RemoveAllClientUserCertificates), "Skipped: No CreateClientCertificatesAutomatically");
                    return;
                }

                var lstChanged = adapter.RemoveAllClientUserCertificates();
                lstChanged.ForEach(user =>
                    {
                        changelog.AddLogEntry(
                            KindOfChange.DeleteUserClientCertificate,
                            user.Name,
                            user.Name,
                            "CertificateThumbprint",
                            "old",
                            ""
                        );
                    }
                );
                changelog.WriteLogEntries();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError(nameof(RemoveAllClientUserCertificates), "Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false when no password is available, or when the adapter fails or returns an
        /// unchanged thumbprint. On success, removal of the old thumbprint is notified before
        /// addition of the new one. The log entry counts as a creation when there was no old
        /// thumbprint, and as a re-creation otherwise.
        /// </summary>
        private bool CreateClientCertificate(string currentUserName, int userId)
        {
            var da = new RemoteConnectorDataAdapter();
            var daU = new UserDataAdapter();
            // Escape++ because it will fail if the user has ',' in the username
            var escapedUserName = DistinguishedNameParser.EscapeValue(daU.GetUserName(userId), DistinguishedNameParser.EscapeChars.EscapePlusSign | DistinguishedNameParser.EscapeChars.EscapeComma);
            var password = GetCertificateSecurityPassword(da, nameof(CreateClientCertificate));
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            if (da.CreateUserClientCertificate(userId, escapedUserName, password, out var newThumbprint, out var oldThumbprint) && newThumbprint != oldThumbprint)
            {
                if (!string.IsNullOrEmpty(oldThumbprint))
                {
                    ClassTrace.TraceInfo(nameof(CreateClientCertificate), "Remove old thumbprint: {0} for UID: {1}", oldThumbprint, userId);
                    ChangeManager.NotifyUserCertificateChanged(userId, oldThumbprint, true, false);
                }
                if (!string.IsNullOrEmpty(newThumbprint))
                {
                    ClassTrace.Trace(nameof(CreateClientCertificate), "Add new thumbprint: {0} for UID: {1}", newThumbprint, userId);
                    ChangeManager.NotifyUserCertificateChanged(userId, newThumbprint, false, true);
                }
                var kindOfChange = String.IsNullOrEmpty(oldThumbprint) ?
                    KindOfChange.CreateUserClientCertificate :
                    KindOfChange.ReCreateUserClientCertificate;
                var changelog = new DMChangeLog(currentUserName);
                changelog.AddLogEntry(kindOfChange, string.Empty, RenviLix.ChangeManagement.Logging.ObjectNames.GetUserName(userId), "CertificateThumbprint", newThumbprint, oldThumbprint);
                changelog.WriteLogEntries();
                return true;
            }
            ClassTrace.TraceError(nameof(CreateClientCertificate), "Could not create client certificate for UID: {0} NewThmprnt: {1} OldThmprnt: {2}", userId, newThumbprint, oldThumbprint);
            return false;
        }

        /// <summary>
        /// Returns null when no key is stored or decryption fails. The decrypted bytes are read as
        /// UTF-16 text, because Encoding.Unicode is UTF-16 little-endian.
        /// </summary>
        private string GetCertificateSecurityPassword(RemoteConnectorDataAdapter da, string parent)
        {
            string password = null;
            var encodedPassword = da.GetSystemManagedCertificateSecurityKey();
            if (encodedPassword != null &&
                encodedPassword.Length > 0)
            {
                try
                {
                    var aes = new AESEncryption(EncryptionCertificateProvider.GetDefault());
                    var decodedPassword = aes.Decode(encodedPassword);
                    password = Encoding.Unicode.GetString(decodedPassword);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError(parent, "Error on reading password from database: {0}", e.Message);
                }
            }

            return password;
        }
    }
}
