/*
 * Decides whether this server is licensed and which features count as licensed, using a source
 * chosen by the ServerType stored in global config. AllInOne reads enabled features from the local
 * SClLicense interface. Client registers at a NetTcp license and reporting service. IpPbx and
 * Cloud download signed license documents through PbxRegisterApi, store them in the database and
 * pass them to CloudLicenseBroker. Initialize creates one shared instance and runs _Initialize;
 * afterwards an hourly re-registration timer, a one-shot reinit timer and a license.dat watcher
 * keep the state current. Every path ends by setting m_ServerAccessGranted, copying it into the
 * Licensed flags of m_FeatureList and raising a LicenseAndFeatures change when the grant flips,
 * while Stop clears the static instance id, server address and API state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using IpPbx.Cloud.RegistrationApi.Domain;
using IpPbx.Cloud.RegistrationApi.Interfaces;
using IpPbx.Cloud.RegistrationApi.Model;
using IpPbx.Cloud.RegistrationApi.Model.Licensing;
using IpPbx.Cloud.RegistrationApi.Model.Model.Federation;
using IpPbx.Configuration.Controller;
using IpPbx.Configuration.Controller.Adapter;
using IpPbx.Configuration.Model.Info;
using IpPbx.PowerCloud.Configuration.Providers;
using IpPbx.Web.Model;
using Feature = SWConfigDataSharedLib.Config.Feature;
using IpPbxSrvRCW;
using IpPbxCDSLib.Helpers;
using SWConfigDataLib.Config;
using SWConfigDataLib.Datamanager;
using SWConfigDataLib.Datamanager.ChangeLog;
using SWConfigDataLib.Datamanager.Sync;
using SWConfigDataLib.File;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Exceptions;
using SWConfigDataSharedLib.Extensions;
using SWConfigDataSharedLib.Globalization;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Win32;
using RenviLix.ChangeManagement;
using RenviLix.EncryptionDecryption;
using RenviLix.ModelExtensions;
using RenviLix.Properties;
using RenviLix.RestServices;
using RenviLix.Security;
using RenviLix.Server.Config;
using RenviLix.Server.Licensing;
using RenviLix.Server.PowerCloud;
using RenviLix.Server.PowerCloud.Model;
using RenviLix.Server.PowerCloud.Profiles;
using RenviLix.Server.SyncManager;
using RenviLix.Transport;
using RenviLix.WebServices.Adapters;
using RenviLix.WebServices.WCFUtils;
using RenviLix.WSServerRegistration;
using static SWConfigDataSharedLib.Globalization.EventCategoryConfigDataStore;
using TReportingPeriod = RenviLix.Transport.TReportingPeriod;
using TFeature = RenviLix.Transport.TFeature;

namespace RenviLix.Server
{
    public class LicenseManager
    {
        /// <summary>
        /// Trace source shared by every static and instance member, so all messages from this class
        /// appear under one module and type.
        /// </summary>
        protected static STraceInfo ClassTrace = new STraceInfo(TraceModules.RenviLix, typeof(LicenseManager));
        /// <summary>
        /// The one live instance. GetSingleton creates it and Stop sets it back to null, both under
        /// _singletonLock, but most static members read it without that lock. Between Stop and the
        /// next Initialize they see null and either fall back to global config or return defaults.
        /// </summary>
        protected static LicenseManager singelton = null;

        /// <summary>
        /// Guards only creation and clearing of the instance, not its use.
        /// </summary>
        private static ReaderWriterLockSlim _singletonLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Makes _Initialize runs exclusive, whether they come from Initialize, OnActivationDone or
        /// the reinit timer, so two runs never rebuild the feature list or restart the timers at
        /// the same time.
        /// </summary>
        private static ReaderWriterLockSlim _initializeLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Serializes the license.dat handler so that bursts of file events cannot interleave their
        /// stop, set-interval and start steps on the reinit timer.
        /// </summary>
        private static ReaderWriterLockSlim _licenseDataLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Makes ReloadLicenseDocument calls exclusive. Because it is static, the lock outlives
        /// Stop and Reset.
        /// </summary>
        private static ReaderWriterLockSlim _reloadLicenseDocumentLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Shared by RegisterClientAtPowerCloudWithLock and CheckCloudLicenseWithLock, so only one
        /// backend registration or license check runs per instance. Being an instance field, a
        /// fresh lock comes with every instance that Reset creates.
        /// </summary>
        private readonly ReaderWriterLockSlim _registerAtPowerCloudLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Taken with a 100 ms timeout by the re-registration handler, so a timer tick that
        /// overlaps a manual StartReregistration is skipped rather than queued.
        /// </summary>
        private readonly ReaderWriterLockSlim _reregisterLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Created once, on the first AllInOne initialization; later _Initialize runs reuse it.
        /// </summary>
        private FileSystemWatcher fileSystemWatcherLicenseDat;

        /// <summary>
        /// Feature dictionary keyed by feature Guid. The base constructor seeds it from
        /// AllFeatureIDs, so every known feature has an entry before any license data is applied.
        /// </summary>
        internal class FeatureList : FeatureListBase
        {
            public FeatureList() : base(AllFeatureIDs) { }
        }

        /// <summary>
        /// Key passed to SDBConnection.FromCryptedString when GetPowerCloudLicenseDocument decrypts
        /// the stored database connection string it reports to the backend.
        /// </summary>
        private static string additionalKey = "REPLACE_WITH_ADDITIONAL_KEY";
        /// <summary>
        /// Cached so FileVersionInfo is read only once per process; GetProductVersion fills it on
        /// first use.
        /// </summary>
        private static string _productVersion;
        private static string _version;
        /// <summary>
        /// Service addresses taken from a valid IpPbx registration answer. They are overwritten
        /// only by non-empty values, and the public properties fall back to the federation config
        /// while they are empty.
        /// </summary>
        private static string _velvodexRps;
        private static string _velvodexCentralizedServices;
        private RenviLix.WSServerRegistration.ServerRegistrationFacadeClient m_ServerRegistrationProxy;
        private ServerType m_ServerType;
        private DMGlobalConfig m_DMGlobalConfig;
        /// <summary>
        /// Replaced as a whole in the AllInOne path; the other paths only rewrite the Licensed flag
        /// of the existing entries.
        /// </summary>
        private FeatureList m_FeatureList;
        /// <summary>
        /// The single licensed or not licensed answer. Licensed exposes it, and the feature flags,
        /// the change notifications and the retry back-off all follow it.
        /// </summary>
        private bool m_ServerAccessGranted;
        /// <summary>
        /// Starts at MaxValue. Client servers load it from the LastAccess config item and persist
        /// it after each success. IpPbx and Cloud take it from the stored license document's
        /// request date instead.
        /// </summary>
        private DateTimeOffset m_LastRegistration;
        /// <summary>
        /// Drives periodic re-registration. Its Interval is rewritten after each attempt: ten
        /// minutes or an hour for Client, the backend's NextConnectAt or the error back-off for
        /// cloud types.
        /// </summary>
        private System.Timers.Timer m_TimerReRegistration;
        /// <summary>
        /// One-shot timer that reruns _Initialize. Its interval is either the hourly default or the
        /// short delay set after a license.dat change.
        /// </summary>
        private System.Timers.Timer m_TimerReInitLicenseManager;
        /// <summary>
        /// Filled from the local license serial for AllInOne, from the registration answer for
        /// Client, and from the license document's TenantDomain for IpPbx and Cloud.
        /// </summary>
        private string _serverSerialNumber;
        /// <summary>
        /// Read from the local customer information during AllInOne initialization. Only
        /// AddEnterpriseLicenses reads these two names, to put them into usage uploads.
        /// </summary>
        private string _licenseCustomerName;
        private string _licenseResellerName;
        /// <summary>
        /// DocumentDate of the last license document saved to the database. It is sent as
        /// LastDocumentFrom with every license request and is null until the first document is
        /// saved.
        /// </summary>
        private DateTimeOffset? _lastDocumentFrom;
        /// <summary>
        /// Null until an activation document has been read with the activation password.
        /// CheckCloudLicense and the enterprise download methods return early while it is null, and
        /// GetOnPremisesCloudLicenseDocument throws.
        /// </summary>
        private ActivationDocument _activationDocument;
        /// <summary>
        /// Counts finished _Initialize runs of this instance, failed ones included, because the
        /// increment sits in a finally block. The first run therefore sees 0.
        /// </summary>
        private int _initializeCount;
        /// <summary>
        /// Multiplier for the unproductive retry delay in SetNewRetryIntervalOnError. It grows by
        /// one per failure and returns to 0 only after an IpPbx registration that grants access.
        /// </summary>
        private int _retryIntervalOnError;
        /// <summary>
        /// Source of the random jitter added to retry delays.
        /// </summary>
        private readonly Random _random = new Random(DateTime.Now.Millisecond);
        /// <summary>
        /// Hashes of the last imported admin and SIP provider profile lists, sent back so the
        /// backend can answer with Changed false. They start empty, so each new instance imports
        /// both lists once.
        /// </summary>
        private string _adminProfileTimestamp = string.Empty;
        private string _sipProviderProfileTimestamp = string.Empty;
        /// <summary>
        /// Starts ten days in the past so the first license alert of a process is written to the
        /// event log. CheckLicenseServerConnectionAlert then allows at most one event log entry per
        /// calendar day.
        /// </summary>
        private DateTime _lastEventLog = DateTime.Today.Subtract(TimeSpan.FromDays(10));

        /// <summary>
        /// Seven-day grace period. A Client server whose license service is unreachable stays
        /// licensed for this long after its last successful registration.
        /// </summary>
        private static TimeSpan MaxRegistrationInterval = new TimeSpan(7, 0, 0, 0);
        // retry registration every hour
        private static int ReInitLicenseManagerInterval = 3600000;
        /// <summary>
        /// Reinit delay used after license.dat changes. The file watcher handler also compares the
        /// timer's interval with this value to tell whether a short reinit is already pending.
        /// </summary>
        private static int ReInitLicenseManagerIntervalOnLicenseDatChanged = 5000;

        /// <summary>
        /// Creates the instance if needed and always runs _Initialize, so a second call re-reads
        /// the server type and licenses on the existing instance.
        /// </summary>
        public static void Initialize()
        {
            bool created;
            GetSingleton(out created)._Initialize();
        }

        /// <summary>
        /// Returns the shared instance, creating it under the write lock. created is true only for
        /// the call that actually constructed it, which OnActivationDone uses to decide whether a
        /// first _Initialize is still due.
        /// </summary>
        private static LicenseManager GetSingleton(out bool created)
        {
            created = false;
            _singletonLock.EnterWriteLock();
            try
            {
                if (null == singelton)
                {
                    singelton = new LicenseManager();
                    created = true;
                }
            }
            finally
            {
                _singletonLock.ExitWriteLock();
            }

            return singelton;
        }

        /// <summary>
        /// Stops both timers and drops the instance under the lock. The static shared state is
        /// cleared only after the lock is released, so the next Initialize rebuilds the API
        /// connections, instance id and license server address from scratch.
        /// </summary>
        public static void Stop()
        {
            _singletonLock.EnterWriteLock();
            try
            {
                if (null != singelton)
                {
                    singelton.m_TimerReRegistration.Stop();
                    singelton.m_TimerReInitLicenseManager.Stop();
                    singelton = null;
                }
            }
            finally
            {
                _singletonLock.ExitWriteLock();
            }

            PbxRegisterApi.Reset();
            RemoteStatus.Reset();
            _instanceId = null;
            _licenseServerAddress = null;
            CloudLicenseBroker.Stop();
        }

        /// <summary>
        /// Called after an activation attempt. It clears the cached API and remote status, makes
        /// sure an instance exists and then reloads the activation document. A brand-new instance
        /// runs _Initialize first, except after a failed reactivation. A license download is
        /// requested only when the mode is not FailedReactivation.
        /// </summary>
        public static void OnActivationDone(ActivationType mode)
        {
            ClassTrace.Trace("OnActivationDone", "()");
            PbxRegisterApi.Reset();
            RemoteStatus.Reset();
            bool isCreated;
            LicenseManager lm = GetSingleton(out isCreated);

            if (isCreated && mode != ActivationType.FailedReactivation )
            {
                lm._Initialize();
            }

            lm.InitializeFromActivationDocument(mode != ActivationType.FailedReactivation);
        }

        /// <summary>
        /// Full restart: drop the instance, build a new one and notify subscribers even if the
        /// resulting license state did not change.
        /// </summary>
        public static void Reset()
        {
            Stop();
            Initialize();
            ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
        }

        /// <summary>
        /// Runs one re-registration immediately on the caller's thread by invoking the timer
        /// handler with null event data, so the handler uses the current UTC time as signal time.
        /// If a registration is already in progress, the handler's lock makes this call a no-op
        /// with a warning.
        /// </summary>
        public static void StartReregistration()
        {
            if (singelton != null)
            {
                ClassTrace.Trace("StartReregistration", "()");

                singelton.m_TimerReRegistration_Elapsed(singelton, null);
            }
        }

        /// <summary>
        /// Thread entry point that discards the document date returned by ReloadLicenseDocument.
        /// </summary>
        public static void ReloadLicenseDocumentThreadMain()
        {
            ReloadLicenseDocument();
        }

        /// <summary>
        /// Fetches the current license document from the backend and re-evaluates the grant.
        /// IsRegistrationStillValid updates the flags and notifications. The broker is
        /// re-initialized only when the document reports Changed. Usage upload and reseller
        /// download are forced, and the Cloud alert check runs. Returns the document's
        /// DocumentDate, or null when there is no instance, no document or the fetch fails.
        /// </summary>
        public static DateTimeOffset? ReloadLicenseDocument()
        {
            if (singelton != null)
            {
                _reloadLicenseDocumentLock.EnterWriteLock();
                ClassTrace.Trace("ReloadLicenseDocument", "()");
                try
                {
                    // The connected PbxRegisterApi is created per call and disposed when the block
                    // ends, on every path.
                    using (var registerPbxApi = new PbxRegisterApi(true))
                    {
                        LicenseDocument licenseDocument = null;

                        if (ServerType == ServerType.IpPbx)
                        {
                            licenseDocument = singelton.GetPowerCloudLicenseDocument(registerPbxApi);
                            singelton.IsRegistrationStillValid(licenseDocument);
                        }
                        else
                        {
                            // manual is true here, unlike timer-driven Cloud checks, which pass
                            // false.
                            licenseDocument = singelton.GetOnPremisesCloudLicenseDocument(registerPbxApi, true);
                            singelton.IsRegistrationStillValid(licenseDocument);
                        }

                        if (licenseDocument != null && licenseDocument.Changed)
                        {
                            CloudLicenseBroker.Init(licenseDocument);
                        }

                        if (licenseDocument != null )
                        {
                            singelton.UploadUsage(true);
                            singelton.CheckLicenseServerConnectionAlert(licenseDocument);
                            singelton.DownloadResellerInfo(true);
                        }

                        return licenseDocument?.DocumentDate;
                    }
                }
                catch (AggregateException e1)
                {
                    ClassTrace.TraceError("ReloadLicenseDocument", "Failed: '{0}", e1.Message);
                    int i = 1;
                    foreach (var exception in e1.Flatten().InnerExceptions)
                    {
                        ClassTrace.TraceError("ReloadLicenseDocument", "Exception {0}:", i++);
                        ClassTrace.TraceException(exception);
                    }
                }
                catch (CloudLicenseException e)
                {
                    ClassTrace.TraceError("ReloadLicenseDocument", "Failed: '{0}", e.Message);
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("ReloadLicenseDocument", "Failed: '{0}", e.Message);
                    ClassTrace.TraceException(e);
                }
                finally
                {
                    _reloadLicenseDocumentLock.ExitWriteLock();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the current instance without creating one, so callers must handle null.
        /// </summary>
        internal static LicenseManager Get()
        {
            return singelton;
        }

        #region License information

        /// <summary>
        /// Private so that only GetSingleton builds instances. Both timers are created disabled:
        /// _Initialize starts the re-registration timer for the types that need it. The reinit
        /// timer is one-shot, and its handler re-arms it.
        /// </summary>
        private LicenseManager()
        {
            _serverSerialNumber = "";
            m_ServerRegistrationProxy = null;
            // This config object uses a write connection because the manager persists registration
            // times, client ids and retention limits through it.
            m_DMGlobalConfig = new DMGlobalConfig(SWConfigDataSharedLib.Config.SDBConnection.ConnectionType.Write);
            m_FeatureList = new FeatureList();

            m_TimerReRegistration = new System.Timers.Timer();
            m_TimerReRegistration.Interval = 60*60*1000; // 1 hour
            m_TimerReRegistration.Enabled = false;
            m_TimerReRegistration.AutoReset = true;
            m_TimerReRegistration.Elapsed +=
                new System.Timers.ElapsedEventHandler(m_TimerReRegistration_Elapsed);

            m_TimerReInitLicenseManager = new System.Timers.Timer();
            m_TimerReInitLicenseManager.Interval = ReInitLicenseManagerInterval;
            m_TimerReInitLicenseManager.Enabled = false;
            m_TimerReInitLicenseManager.AutoReset = false;
            m_TimerReInitLicenseManager.Elapsed +=
                new System.Timers.ElapsedEventHandler(m_TimerReInitLicenseManager_Elapsed);

            // MaxValue until a real registration time is loaded, so no elapsed-time grace
            // calculation can use a default as if it were a registration time.
            m_LastRegistration = DateTimeOffset.MaxValue;
            ClassTrace.TraceInfo("()", "");
        }
        #endregion

        #region ReInitialize LicenseManager

        /// <summary>
        /// Reruns the full initialization. If the interval had been shortened by a license.dat
        /// change, it restores the hourly default and raises a change notification, since new
        /// license data was probably applied. Because the timer has AutoReset false, the final
        /// Start is what schedules the next run.
        /// </summary>
        private void m_TimerReInitLicenseManager_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _Initialize();

            if (m_TimerReInitLicenseManager.Interval != ReInitLicenseManagerInterval)
            {
                m_TimerReInitLicenseManager.Interval = ReInitLicenseManagerInterval;
                RenviLix.ChangeManagement.ChangeManager.NotifyChanged(RenviLix.ChangeManagement.SubscriptionType.LicenseAndFeatures, -1, false, false);
            }

            m_TimerReInitLicenseManager.Start();
        }
        #endregion

        #region WService management

        private void _initializeReportingProxy()
        {
            if (null != m_ServerRegistrationProxy)
            {
                try
                {
                    m_ServerRegistrationProxy.TestConnection();
                    ClassTrace.TraceVerbose("_initializeReportingProxy", "Current client still valid.");
                    return;
                }
                catch
                {
                    ClassTrace.TraceVerbose("_initializeReportingProxy", "Creating new client...");
                }
            }

            var serverAddress = (string) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "LicenseServer", "Host",
                "127.0.0.1", false);

            // The comparison ignores case, so "local", "Local" and "LOCAL" all map to localhost.
            if (serverAddress.ToLower().Equals("local"))
            {
                serverAddress = "localhost";
            }

            var port = (int) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "LicenseServer", "Port", 9095, false);

            ServerRegistrationFacadeClient proxy = null;
            var b = new System.ServiceModel.NetTcpBinding();
            // All size quotas are raised to Int32.MaxValue so that large registration or
            // reporting-period responses are not rejected by the default WCF limits.
            b.MaxReceivedMessageSize = Int32.MaxValue;
            b.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
            b.ReaderQuotas.MaxArrayLength = Int32.MaxValue;
            b.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
            b.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.None;
            b.Security.Mode = System.ServiceModel.SecurityMode.None;
            b.Security.Transport.ClientCredentialType = System.ServiceModel.TcpClientCredentialType.None;
            var uri = string.Format("net.tcp://{0}:{1}/{2}", serverAddress, port,
                "ConfigDataStore/CServerRegistrationFacadeImpl");
            b.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            var endpointAddress = new System.ServiceModel.EndpointAddress(new Uri(uri));

            proxy = new ServerRegistrationFacadeClient(b, endpointAddress);

            ClassTrace.TraceVerbose("_initializeReportingProxy", "{0}: Uri:{1}", proxy.GetType().Name,
                endpointAddress.Uri.ToString());
            // Raises the object-graph item limit on every operation to match the raised binding
            // quotas.
            ConfigureClientEndPoint(proxy.Endpoint);
            proxy.ClientCredentials.Windows.AllowedImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.Identification;
            // The client certificate is looked up in the LocalMachine personal store by its
            // subject distinguished name.
            proxy.ClientCredentials.ClientCertificate.SetCertificate(StoreLocation.LocalMachine, StoreName.My, X509FindType.FindBySubjectDistinguishedName,
                "CN=IpPbx");
            proxy.ClientCredentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust;

            // Tested before the proxy is published to the field, so later calls never pick up a
            // client that failed its first call.
            proxy.TestConnection();
            
            ClassTrace.TraceVerbose("_initializeReportingProxy", "Done");
            m_ServerRegistrationProxy = proxy;
        }

        /// <summary>
        /// Finds the data contract serializer behavior on each contract operation and lifts its
        /// MaxItemsInObjectGraph limit; operations without that behavior are left unchanged.
        /// </summary>
        private void ConfigureClientEndPoint(System.ServiceModel.Description.ServiceEndpoint endPoint)
        {
            foreach (var op in endPoint.Contract.Operations)
            {
                var dataContractBehavior = op.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>()
                    as System.ServiceModel.Description.DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                }
            }
        }

        #endregion

        /// <summary>
        /// Watches only license.dat in the standard documents path. Created and Changed events
        /// share one handler, so both writing over and recreating the file schedule a reinit. Any
        /// setup failure is traced and swallowed, so initialization continues without a watcher.
        /// </summary>
        private void _InitializeLiceneDatFileWatcher()
        {
            try
            {
                ClassTrace.TraceVerbose("_InitializeLiceneDatFileWatcher", "()");
                fileSystemWatcherLicenseDat = new FileSystemWatcher();
                fileSystemWatcherLicenseDat.Path = DirectoryHelper.GetStdDocumentAndSettingsPath();
                fileSystemWatcherLicenseDat.Filter = "license.dat";
                fileSystemWatcherLicenseDat.Changed += new FileSystemEventHandler(fileSystemWatcherLicenseDat_Changed);
                fileSystemWatcherLicenseDat.Created += new FileSystemEventHandler(fileSystemWatcherLicenseDat_Changed);

                fileSystemWatcherLicenseDat.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("_InitializeLiceneDatFileWatcher", "_InitializeLiceneDatFileWatcher failed with {0}",
                    ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(ex);
                }
            }
        }

        /// <summary>
        /// Schedules a reinit five seconds after license.dat changes. It acts only while the timer
        /// still has its hourly interval, so several events from one file write collapse into a
        /// single reinit. Example: two Changed events in a row; the first sets 5000 ms, the second
        /// sees 5000 instead of 3600000 and does nothing. The reinit handler later restores the
        /// hourly interval.
        /// </summary>
        private void fileSystemWatcherLicenseDat_Changed(object sender, FileSystemEventArgs e)
        {
            _licenseDataLock.EnterWriteLock();
            try
            {
                if (m_TimerReInitLicenseManager.Interval == ReInitLicenseManagerInterval)
                {
                    ClassTrace.TraceInfo("LicenseDat_Changed", "The file license.dat has been changed. The LicenseManager will reinitialized in 5 seconds");
                    // The timer is stopped before its interval is changed, and Start then counts
                    // the new five-second interval from now.
                    m_TimerReInitLicenseManager.Stop();
                    m_TimerReInitLicenseManager.Interval = ReInitLicenseManagerIntervalOnLicenseDatChanged;
                    m_TimerReInitLicenseManager.Start();
                }
            }
            finally
            {
                _licenseDataLock.ExitWriteLock();    
            }

            ClassTrace.TraceInfo("LicenseDat_Changed", "()");
        }

        #region Registration
        /// <summary>
        /// Reads LastAccess with SqlDateTime.MinValue as the default. When the item was never
        /// written, the elapsed time since the last registration is far beyond the seven-day grace
        /// period, so no grace is given.
        /// </summary>
        private void ReadLastRegistrationFromGlobalConfigItems()
        {
            m_LastRegistration = ((DateTime)m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "LastAccess", System.Data.SqlTypes.SqlDateTime.MinValue.Value, false)).ToDateTimeOffset();
        }

        /// <summary>
        /// Persists only the DateTime part. Since RegisterClient sets the value from UtcNow, the
        /// stored clock time is UTC.
        /// </summary>
        private void WriteLastRegistrationToGlobalConfigItems()
        {
            m_DMGlobalConfig.WriteGlobalConfigItem("Server", "Licensing", "LastAccess", m_LastRegistration.DateTime);
        }

        /// <summary>
        /// Keeps the instance id and its signature in this server's site record in step with
        /// InstanceId. When federation is enabled or the type is IpPbx or Cloud and a client
        /// certificate is available, the signature is created with that certificate and written
        /// only if the id or signature differ from what is stored. Otherwise a stored instance id
        /// is cleared. All failures are traced and swallowed.
        /// </summary>
        internal static void WriteInstanceIdToConnectedSites()
        {
            try
            {
                var cfg = RemoteStatus.FederationConfig();

                var localSite = SyncManager.SyncManager.GetThisSite();
                // Prefers the certificate already attached to the license server settings and
                // falls back to the one extracted from the activation document.
                var cert = LicenseServerAddress.ClientCertificate ?? ClientCertificate;
                ClassTrace.Trace("WriteInstanceIdToConnectedSites", InstanceId + ", Cert: " + cert?.Thumbprint + ", Instance in Db: " + localSite.InstanceId);

                if (cfg.FederationEnabled || ServerType == ServerType.IpPbx || ServerType == ServerType.Cloud)
                {
                    if (cert != null)
                    {
                        var newSignature = StringSignature.CreateSignature(InstanceId, cert);
                        // Both the id, compared ordinally, and the byte sequence of the signature
                        // must match before the write is skipped. A re-signed id with a new
                        // certificate is therefore written again.
                        if (!string.IsNullOrEmpty(localSite.InstanceId) 
                            && localSite.InstanceIdSignature != null
                            && string.CompareOrdinal(localSite.InstanceId, InstanceId) == 0
                            && newSignature.SequenceEqual(localSite.InstanceIdSignature))
                        {
                            // No Change
                        }
                        else
                        {
                            ClassTrace.Trace("WriteInstanceIdToConnectedSites", $"{InstanceId}, {newSignature}");
                            SyncManager.SyncManager.WriteLocalInstanceId(InstanceId, newSignature);
                        }

                        // Returning here skips the clearing below, so a server that has a
                        // certificate never loses its stored id through this method.
                        return;
                    }
                }

                // Reached when the server type or federation setting does not call for an id, or
                // when no certificate exists. The id and signature are then both cleared together.
                if (localSite.InstanceId != null)
                {
                    SyncManager.SyncManager.WriteLocalInstanceId(null, null);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("WriteInstanceIdToConnectedSites", "Failed: " + e.Message);
                ClassTrace.TraceException(e);
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Recomputes the whole license state from the configured server type under
        /// _initializeLock. Client, IpPbx and Cloud types also arm the re-registration timer, while
        /// AllInOne stops it. COM and other failures are written to the event log and rethrown to
        /// the caller. The finally block always counts the run and releases the lock.
        /// </summary>
        private void _Initialize()
        {
            var doFeatureUpdate = false;
            _initializeLock.EnterWriteLock();
            try
            {
                LicenseDocument licenseDocument = null;
                // Cleared first so that each branch starts from not licensed and must set the
                // grant itself.
                m_ServerAccessGranted = false;
                m_ServerType = (ServerType) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "ServerType",
                    0, false);

                // AllInOne and Client keep their registration time in global config and load the
                // activation document only once per instance; the cloud types take both from the
                // stored license document instead.
                if (m_ServerType != ServerType.IpPbx && m_ServerType != ServerType.Cloud)
                {
                    ReadLastRegistrationFromGlobalConfigItems();
                    ClassTrace.Trace("Initialize",
                        string.Format("ServerType: {0}, Initialize count: {1}, Last 'Registration' {2}", m_ServerType,
                            _initializeCount, m_LastRegistration));
                    if (ClassTrace.TraceSwitch.Level == System.Diagnostics.TraceLevel.Verbose)
                    {
                        STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Verbose,
                            SDiagnostics.GetCurrentStackTrace());
                    }

                    if (_activationDocument == null)
                    {
                        ActivationDocument document;
                        if (TryLoadActivationDocument(out document))
                        {
                            _activationDocument = document;

                            // Passes false, so this call never downloads a license or starts a
                            // re-registration while _initializeLock is held.
                            InitializeFromActivationDocument(false);
                        }
                    }
                }
                else
                {
                    // IpPbx and Cloud first restore the last stored document so the broker has
                    // licenses before the backend is contacted. If the backend is unreachable, the
                    // server keeps working on that document until it expires.
                    licenseDocument = LoadExistingLicenseDocument();
                    if (licenseDocument != null)
                    {
                        CloudLicenseBroker.Init(licenseDocument);
                        m_LastRegistration = licenseDocument.LicenseRequestDate;
                    }

                    ClassTrace.Trace("Initialize",
                        string.Format("ServerType: {0}, Initialize count: {1}, Last 'Registration' {2}", m_ServerType,
                            _initializeCount, m_LastRegistration));
                }

                switch (m_ServerType)
                {
                    // AllInOne takes its licenses directly from the local license interface and
                    // never contacts the registration service.
                    case ServerType.AllInOne:
                    {
                        if (fileSystemWatcherLicenseDat == null)
                        {
                            _InitializeLiceneDatFileWatcher();
                        }

                        var lic = new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);

                        TSClEnabledFeature[] serverLicenses = null;
                        // This call is outside the inner try, so an exception from it goes
                        // straight to the outer catch blocks and aborts this initialization.
                        lic.GetEnabledFeaturesList(ref serverLicenses);

                        try
                        {
	                        uint errorCode = 0;
	                        // A non-zero errorCode means no usable serial was returned, and the
	                        // number is cleared.
	                        lic.GetServerSerialNumber(ref _serverSerialNumber, ref errorCode);
	                        if (errorCode != 0)
                            {
                                _serverSerialNumber = "";
                            }

	                        var info = new TSCl6LicenseCustomer();
	                        var err = lic.GetCustomerInformation(ref info);
	                        if (err == 0)
	                        {
		                        // The customer and reseller names are kept only when the call
		                        // returns 0; otherwise the values from an earlier run remain.
		                        _licenseCustomerName = info.m_CompanyName;
		                        _licenseResellerName = info.m_DealerCompanyName;
	                        }
		                }
                        catch (Exception ex)
                        {
                            ClassTrace.TraceError("_Initialize", "Failed getting ServerSerialNumber with {0}", ex.Message);
                            if (ClassTrace.TraceSwitch.TraceVerbose)
                            {   
                               ClassTrace.TraceException(ex);
                            }

                            _serverSerialNumber = "";
                        }

                        // In debug mode an empty serial can be replaced by the
                        // ServerLicenseSerialDebug config item.
                        if (String.IsNullOrEmpty(_serverSerialNumber) && ServerConnectionSettings.DebugMode)
                        {
                            var gc = new DMGlobalConfig();
                            _serverSerialNumber = (string) gc.ReadGlobalConfigItem(DMGlobalConfig.ServerSection,
                                DMGlobalConfig.LicensingSubSection, "ServerLicenseSerialDebug", "", true);
                            ClassTrace.Trace("_Initialize", "Reading debug ServerSerialNumber");
                        }

                        ClassTrace.Trace("_Initialize", "ServerSerialNumber = '" + _serverSerialNumber + "'");
                            
                        if (serverLicenses.Length == 0)
                        {
                            ClassTrace.TraceError("No enabled features received!");
                        }

                        if (ClassTrace.TraceSwitch.TraceVerbose)
                        {
                            ClassTrace.TraceVerbose("SclLicense dump:");
                            try
                            {
                                foreach (TSClEnabledFeature featItem in serverLicenses)
                                {
                                    ClassTrace.TraceVerbose(string.Format("{0}:{1}", featItem.m_GUID,
                                        featItem.m_FeatureName));
                                }
                            }
                            catch
                            {
                                ClassTrace.TraceVerbose("_Initialize", "verbose tracing broken");
                            }
                        }
                        else
                        {
                            ClassTrace.Trace("_Initialize", string.Format("{0} enabled licenses read from ippbxsrv",
                                serverLicenses.Length));
                        }

                        // A fresh list seeded with all known features gets the enabled GUIDs from
                        // the local license. Known ids are marked licensed, and unknown ids are
                        // added as new entries. Assigning it to the field only after the loop
                        // means readers never see a half-built list.
                        var newFeatures = new FeatureList();
                        foreach (TSClEnabledFeature licenseItem in serverLicenses)
                        {
                            var id = new Guid(licenseItem.m_GUID);
                            if (newFeatures.ContainsKey(id))
                            {
                                newFeatures[id].Licensed = true;
                            }
                            else
                            {
                                newFeatures.Add(id, new Feature(id, false, true));  
                                    // new add-on, all ccss's using new licensing are licensed
                            }
                        }

                        m_FeatureList = newFeatures;

                        // Access is granted when any one of the three edition features is present;
                        // without any of them the grant stays false even if other features were
                        // enabled.
                        if (m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexWareClassic))
                        {
                            m_ServerAccessGranted = true;
                        }
                        else if (m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexWareCompact))
                        {
                            m_ServerAccessGranted = true;
                        }
                        else if (m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexWareEssential))
                        {
                            m_ServerAccessGranted = true;
                        }

                        // AllInOne relies on the local license and license.dat changes, not on
                        // periodic re-registration, so the timer is switched off.
                        m_TimerReRegistration.Enabled = false;
                        m_TimerReRegistration.Stop();

                        SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Information,
                            MessageIDs.ConfigDataStore_ServerType_1, m_ServerType.ToString());
                        // Runs after the grant is known, because CheckEssentialKeyRelations copies
                        // it into the call routing feature.
                        CheckEssentialKeyRelations();
                        lic.Dispose();
                        doFeatureUpdate = true;

                        // Also pulls a cloud license document when the system has been activated;
                        // without an activation document this returns immediately.
                        DownloadCloudLicenseInEnterpriseMode();

                        break;
                    }
                    // Client servers register at the license and reporting service. RegisterClient
                    // sets the interval (ten minutes after failure, an hour after success) before
                    // the timer is started.
                    case ServerType.Client:
                    {
                        RegisterClient(true);
                        m_TimerReRegistration.Enabled = true;
                        m_TimerReRegistration.Start();
                        doFeatureUpdate = true;
                    }
                        break;
                    case ServerType.IpPbx:
                    {
                        // force is true only on the first run of this instance, because the count
                        // is still 0. Example: the first _Initialize always contacts the backend,
                        // while a later hourly reinit with a still-valid stored document and
                        // configured credentials returns without a backend call.
                        RegisterClientAtPowerCloud(_initializeCount < 1);
                        m_TimerReRegistration.Enabled = true;
                        m_TimerReRegistration.Start();
                    }
                        break;
                    case ServerType.Cloud:
                    {

                        // force is true only on the run where _initializeCount is 1, and only if
                        // no document is stored or it was not requested today. Example: a document
                        // requested yesterday, on the second run, gives force true; the same
                        // document on the first run gives false.
                        var force = _initializeCount == 1 && (licenseDocument == null || (!licenseDocument.LicenseRequestDate.Date.Equals(DateTime.Today)));

                        CheckCloudLicense(force, false);
                        m_TimerReRegistration.Enabled = true;
                        m_TimerReRegistration.Start();
                    }
                        break;
                }

                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("LicenseManager initialized:");
                    ClassTrace.WriteLineIf(System.Diagnostics.TraceLevel.Verbose, 0, m_FeatureList.Verbose());
                }

                try
                {
                    // A failure here is only traced, so the license state computed above stays in
                    // effect.
                    DLSTManager.DLSTCalculation();
                }
                catch (Exception e)
                {
                    ClassTrace.TraceError("DLSTCalculation failed: " + e.Message);
                }
                
                // Only AllInOne and Client set this flag. The cloud paths raise their own
                // notification when the grant flips.
                if (doFeatureUpdate)
                {
                    // For WebLM
                    ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Warning,
                    MessageIDs.ConfigDataStore_ServerLicense_01,
                    string.Format("{0:x}", ex.ErrorCode));
                ClassTrace.TraceWarning("_Initialize", "Exception: {0}:{1} HResult{2:X}", ex.GetType().Name, ex.Message,
                    ex.ErrorCode);
                throw;
            }
            catch (SCOMException ex)
            {
                SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Warning,
                    MessageIDs.ConfigDataStore_ServerLicense_01,
                    string.Format("{0:x}", ex.HResult));
                ClassTrace.TraceWarning("_Initialize", "Exception: {0}:{1} HResult{2:X}", ex.GetType().Name, ex.Message,
                    ex.HResult);
                throw;
            }
            catch (Exception ex)
            {
                SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Error,
                    MessageIDs.ConfigDataStore_ServerLicense_Failed,
                    ex.Message);
                ClassTrace.TraceError("_Initialize", "Exception: {0}:{1}", ex.GetType().Name, ex.Message);
                throw;
            }
            finally
            {
                // Counted even when the run throws, so the force rules of the IpPbx and Cloud
                // branches advance on failed runs as well.
                _initializeCount++;
                _initializeLock.ExitWriteLock();
            }

            ClassTrace.TraceInfo("_Initialize", "()");
        }

        /// <summary>
        /// Static variant of the serial lookup used by ServerSerialNumber before the manager is
        /// initialized. It applies the same non-zero error code and debug fallback rules but caches
        /// nothing and always creates its own license client.
        /// </summary>
        private static string ReadServerSerialNumber()
        {
            var serverSerialNumber = "";
            var lic = new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);
            try
            {
                uint errorCode = 0;
                lic.GetServerSerialNumber(ref serverSerialNumber, ref errorCode);
                if (errorCode != 0)
                {
                    serverSerialNumber = "";
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ReadServerSerialNumber", "Failed getting ServerSerialNumber with {0}", ex.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                   ClassTrace.TraceException(ex);
                }
            }

            if (String.IsNullOrEmpty(serverSerialNumber) && ServerConnectionSettings.DebugMode)
            {
                var gc = new DMGlobalConfig();
                serverSerialNumber = (string)gc.ReadGlobalConfigItem(DMGlobalConfig.ServerSection,
                    DMGlobalConfig.LicensingSubSection, "ServerLicenseSerialDebug", "", true);
                ClassTrace.Trace("_Initialize", "Reading debug ServerSerialNumber");
            }

            ClassTrace.Trace("ReadLicenseServerSerial", "ServerSerialNumber = '" + serverSerialNumber + "'");
            return serverSerialNumber;
        }
        #endregion

        #region Registration

        /// <summary>
        /// Handles re-registration ticks and manual StartReregistration calls. If another run holds
        /// the lock for more than 100 ms, this tick is dropped with a warning. Client servers
        /// re-register at the license service. IpPbx and Cloud run forced backend calls, which may
        /// also be skipped if their own lock is busy. AllInOne does nothing here. Exceptions are
        /// traced so that a failing tick cannot stop the timer.
        /// </summary>
        private void m_TimerReRegistration_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_reregisterLock.TryEnterWriteLock(100))
            {
                ClassTrace.TraceWarning("TimerReRegister", "Ongoing....");
                return;
            }

            try
            {
                // e is null when StartReregistration calls this directly, so the current UTC time
                // stands in for the signal time.
                var signalTime = e?.SignalTime ?? DateTime.UtcNow;
                ClassTrace.Trace("Reregistration", $"Timer elapsed: {sender.GetHashCode()} SignalTime: {signalTime}");

                switch (m_ServerType)
                {
                    case ServerType.Client:
                        RegisterClient(false);
                        break;

                    case ServerType.IpPbx:
                        if (!RegisterClientAtPowerCloudWithLock(true))
                        {
                            ClassTrace.TraceWarning("Reregistration", 
                                $"Timer elapsed while registration ongoing. Sender: {sender.GetHashCode()} SignalTime: {signalTime}");
                        }

                        break;

                    case ServerType.Cloud:
                        // reregistrationTimerElapsed is true here, so the license request is sent
                        // with manual set to false.
                        if (!CheckCloudLicenseWithLock(true, true))
                        {
                            ClassTrace.TraceWarning("Reregistration",
                                $"Timer elapsed while registration ongoing. Sender: {sender.GetHashCode()} SignalTime: {signalTime}");
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("ReRegistration Failed: " + ex.Message);
                ClassTrace.TraceException(ex);
            }
            finally
            {
                _reregisterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Registers this Client server at the license and reporting service and derives the grant
        /// from the answer. Failures are classified by message: a duplicate machine name and a
        /// deactivated client are definite refusals, while other errors are treated as connection
        /// problems that qualify for the seven-day grace period. Any unexpected exception is
        /// wrapped by SSoapException.getException and rethrown.
        /// </summary>
        private void RegisterClient(bool InitialCall)
        {
            ClassTrace.TraceInfo("RegisterClient", "(InitialCall:{0})", InitialCall);

            try
            {
                // Snapshot of the previous grant. It decides whether failures are written to the
                // event log and whether subscribers are notified.
                var serverWasLicensed = m_ServerAccessGranted;

                ClassTrace.TraceInfo("RegisterClient", "Current ServerAccessGranted state is {0}", serverWasLicensed);

                // Guid.Empty defaults make the first registration request a new client id, which
                // is written back after a successful call.
                var clientId = (Guid) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "ClientID",
                    Guid.Empty,
                    false);

                var resellerId = (Guid) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "ResellerID",
                    Guid.Empty,
                    false);

                ReadLastRegistrationFromGlobalConfigItems();

                ClassTrace.TraceInfo("RegisterClient", "{0},{1},{2}", clientId, resellerId,
                    System.Environment.MachineName);

                var cnStrings = DBConfig.GetDbConnection();
                var loggingNeeded = false;

                try
                {
                    _initializeReportingProxy();
                    // The out parameters write the grant and serial number straight into the
                    // fields, so they are already replaced when the call returns.
                    clientId = m_ServerRegistrationProxy.RegisterClient(
                        out resellerId, out m_ServerAccessGranted, out _serverSerialNumber, clientId, resellerId,
                        System.Environment.MachineName, System.Environment.MachineName,
                        cnStrings.ConnectionString(false));
                    // After a completed call this flag means the service answered. A refusal
                    // without an exception then logs a warning and gets no grace period.
                    loggingNeeded = true;
                }
                catch (System.Exception ex)
                {
                    ClassTrace.TraceWarning("RegisterClient",
                        "Web service call RegisterClient at License And Reporting Service failed with exception: {0}",
                        ex.Message);
                    if (ClassTrace.TraceSwitch.TraceVerbose)
                    {
                        ClassTrace.TraceException(ex);
                    }

                    m_ServerAccessGranted = false;
                    loggingNeeded = false;

                    // The service reports a non-unique client data source by naming that index in
                    // the message. This counts as a definite refusal, so no grace period applies.
                    if (ex.Message.Contains("IX_ClientDataSource"))
                    {
                        // Machine name not unique. One machine name is assigned to more than one deployment or an IP address is used as machine name

                        SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Error,
                            MessageIDs.ConfigDataStore_ServerLicense_InvalidClientMachineName,
                            System.Environment.MachineName);
                        loggingNeeded = true;
                    }
                    else if (ex.Message.Equals("HSW Client is deactivated."))
                    {
                        // Client was disabled on the License Manager
                        if (InitialCall || serverWasLicensed)
                        {
                            SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Error,
                                MessageIDs.ConfigDataStore_ServerLicense_DisabledClient,
                                System.Environment.MachineName);
                        }

                        loggingNeeded = true;
                    }
                    else if (InitialCall || serverWasLicensed)
                    {
                        SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Error,
                            MessageIDs.ConfigDataStore_ServerLicense_Failed_Terminal,
                            System.Environment.MachineName);
                    }
                }

                // The client and reseller ids and the registration time are persisted only on a
                // real grant. Grace-period grants further down leave them untouched.
                if (m_ServerAccessGranted)
                {
                    m_DMGlobalConfig.WriteGlobalConfigItem("Server", "Licensing", "ClientID", clientId);
                    m_DMGlobalConfig.WriteGlobalConfigItem("Server", "Licensing", "ResellerID", resellerId);

                    m_LastRegistration = DateTimeOffset.UtcNow;
                    WriteLastRegistrationToGlobalConfigItems();
                    WriteInstanceIdToConnectedSites();
                }
                else
                {
                    if (loggingNeeded && (InitialCall || serverWasLicensed))
                    {
                        SEventLog.Log(SEventLog.IpPbxService.IpPbxServer, EventLogEntryType.Warning,
                            MessageIDs.ConfigDataStore_ServerLicense_Failed_Terminal,
                            System.Environment.MachineName);
                    }

                    ClassTrace.TraceWarning("LicenseManager",
                        "RegisterClient at License And Reporting Service failed. (No exception)");
                }

                // Reached only for connection-type failures. It traces how much of the seven-day
                // grace period remains.
                if (!m_ServerAccessGranted && !loggingNeeded)
                {
                    // HotStandby Mode use
                    var span = DateTime.UtcNow - m_LastRegistration;
                    if (span < MaxRegistrationInterval)
                    {
                        var spanRest = MaxRegistrationInterval - span;
                        ClassTrace.TraceWarning("RegisterClient",
                            "Connection to License and Reporting Service failed. HSWClient will be licensed for {0}",
                            spanRest.ToString());
                    }
                    else
                    {
                        ClassTrace.TraceWarning("RegisterClient",
                            "Connection to License and Reporting Service failed. HSWClient no longer be licensed");
                    }
                }

                // The interval is chosen from the raw result before the grace override below. A
                // server running on grace therefore keeps retrying every ten minutes instead of
                // hourly.
                if (!m_ServerAccessGranted)
                {
                    // if the result for license request is false we should try it again in 10 minutes
                    m_TimerReRegistration.Interval = 1000*60*10;
                    ClassTrace.TraceInfo("RegisterClient",
                        "Because of failed registration the reregistration interval is set to 10 minutes.");
                }
                else
                {
                    m_TimerReRegistration.Interval = ReInitLicenseManagerInterval; 
                    ClassTrace.TraceInfo("RegisterClient", "Reregistration interval is set to 60 minutes.");
                }

                // Grace rule. Example: the last success was three days ago and the service is
                // unreachable; three days is under seven and there was no definite refusal, so
                // access stays granted for four more days. A refused or deactivated client never
                // gets this grace.
                if (!m_ServerAccessGranted && DateTimeOffset.UtcNow - m_LastRegistration < MaxRegistrationInterval &&
                    !loggingNeeded)
                {
                    m_ServerAccessGranted = true;
                    ClassTrace.TraceInfo("RegisterClient",
                        "New ServerAccessGranted state is {0} because of waiting period.", m_ServerAccessGranted);
                }
                else
                {
                    ClassTrace.TraceInfo("RegisterClient", "New ServerAccessGranted state is {0}",
                        m_ServerAccessGranted);
                }

                // Every feature follows the server-wide grant; Client servers have no per-feature
                // licensing.
                foreach (var f in m_FeatureList.Values)
                {
                    if (m_ServerAccessGranted)
                    {
                        f.Licensed = true;
                    }
                    else
                    {
                        f.Licensed = false;
                    }
                }


                if (serverWasLicensed != m_ServerAccessGranted)
                {
                    ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
                }

                // Not wrapped in its own try, so a failure here is rethrown as a SOAP exception
                // like any other error in this method.
                DLSTManager.DLSTCalculation();
            }
            catch (Exception e)
            {
                throw SSoapException.getException(e, ClassTrace);
            }
        }

        /// <summary>
        /// Calculate a new retry interval for contacting the license server
        /// Used when a previous attempt failed
        /// </summary>
        private TimeSpan SetNewRetryIntervalOnError()
        {
            // Reads the stored document, which may also load the activation document when it is
            // still missing.
            var licenseDocument = LoadExistingLicenseDocument();

            // Healthy regime: access is granted and the stored license runs past tomorrow. The
            // retry then waits four hours plus a random 0 to 119 minutes (Next excludes its upper
            // bound), which spreads the retries of many servers.
            if (m_ServerAccessGranted && licenseDocument != null && (licenseDocument.LicensedUntil > DateTime.Today.AddDays(1)))
            {
                // Retry after four hours and random time between now and two hors later
                TimeSpan retryIntervalOnError = TimeSpan.FromHours(4) + TimeSpan.FromMinutes(_random.Next(0, 120));
                ClassTrace.Trace("SetNewRetryIntervalOnError", $"{retryIntervalOnError}");
                m_TimerReRegistration.Interval = retryIntervalOnError.TotalMilliseconds;
                return retryIntervalOnError;
            }

            // No internet, no user / extension, we are currently not licensed
            // Try again every 20 minutes and add uo to seven minutes
            _retryIntervalOnError++;
            TimeSpan noProductiveRetry = TimeSpan.FromMinutes(20*_retryIntervalOnError) + TimeSpan.FromSeconds(_random.Next(0, 420));
            ClassTrace.Trace("SetNewRetryIntervalOnError", $"{noProductiveRetry}");
            m_TimerReRegistration.Interval = noProductiveRetry.TotalMilliseconds;
            return noProductiveRetry;
        }

        /// <summary>
        /// Returns false without waiting if another registration or Cloud license check holds the
        /// shared lock for more than 10 ms; otherwise it runs the registration and returns true
        /// even when the registration itself failed.
        /// </summary>
        private  bool RegisterClientAtPowerCloudWithLock(bool force)
        {
            if (!_registerAtPowerCloudLock.TryEnterWriteLock(10))
            {
                return false;
            }
            try
            {
                RegisterClientAtPowerCloud(force);
            }
            finally
            {
                _registerAtPowerCloudLock.ExitWriteLock();
            }

            return true;
        }

        /// <summary>
        /// Same locking as RegisterClientAtPowerCloudWithLock, so a Cloud check and an IpPbx
        /// registration never run at the same time on one instance.
        /// </summary>
        private bool CheckCloudLicenseWithLock(bool force, bool reregistrationTimerElapsed)
        {
            if (!_registerAtPowerCloudLock.TryEnterWriteLock(10))
            {
                return false;
            }
            try
            {
                CheckCloudLicense(force, reregistrationTimerElapsed);
            }
            finally
            {
                _registerAtPowerCloudLock.ExitWriteLock();
            }

            return true;
        }

        /// <summary>
        /// IpPbx registration. Unless forced, a still-valid stored document together with
        /// configured STS credentials ends the call without a backend round trip. Otherwise it
        /// connects, makes sure the STS certificate exists from a stored or downloaded activation
        /// document, registers and downloads a license document, derives the grant and the next
        /// connect time, and, when granted, synchronizes admin and SIP provider profiles. Every
        /// failure falls back to re-checking the stored document and the error back-off.
        /// </summary>
        private void RegisterClientAtPowerCloud(bool force)
        {
            ClassTrace.Trace("RegisterClientAtPowerCloud", $"(force: {force})");

            var licenseDocument = LoadExistingLicenseDocument();

            try
            {
                var serverWasLicensed = m_ServerAccessGranted;


                // Short-circuit order matters: IsRegistrationStillValid, which also sets the grant
                // and feature flags, is evaluated only when force is false.
                if (!force && IsRegistrationStillValid(licenseDocument) && StsCertCredentials.IsConfigured())
                {
                    ClassTrace.TraceInfo("RegisterClientAtPowerCloud", "Backend server access granted till: {0}", licenseDocument.LicensedUntil);
                    return;
                }

                // Taken from the stored document before the backend call, or MinValue when none
                // exists.
                m_LastRegistration = licenseDocument?.LicenseRequestDate ?? DateTimeOffset.MinValue; 

                ClassTrace.TraceInfo("RegisterClientAtPowerCloud", "Current ServerAccessGranted state is {0}", serverWasLicensed);

                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.Trace("RegisterClientAtPowerCloud", 
                        "Found BackendVersion: {0}.{1}.{2}.{3}, Connection confirmed: {4}",
                        version.Major,
                        version.Minor, 
                        version.Revision, 
                        version.Build,
                        connected);
                    // Without a connection, the back-off chooses the next tick and the current
                    // grant, which came from the stored document, remains in force.
                    if (!connected)
                    {
                        var retryIntervalOnError = SetNewRetryIntervalOnError();
                        ClassTrace.TraceWarning("CheckCloudLicense", $"No Connection to LicenseServer: Reregistration interval is set to {retryIntervalOnError}.");
                        return;
                    }

                    if (!StsCertCredentials.IsConfigured())
                    {
                        ClassTrace.Trace("RegisterClientAtPowerCloud", "STS certificate is not yet configured");

                        ActivationDocument document;
                        // A password-protected activation document already in the database is used
                        // first; only if none can be loaded is one requested from the backend.
                        if (TryLoadActivationDocument(out document))
                        {
                            _activationDocument = document;

                            InitializeFromActivationDocument(false);
                        }
                        else
                        {
                            DownloadPowerCloudActivationDocument(registerPbxApi);
                        }
                    }

                    ClassTrace.Trace("RegisterClientAtPowerCloud", "Register...");

                    licenseDocument = GetPowerCloudLicenseDocument(registerPbxApi);

                    if (licenseDocument == null)
                    {
                        ClassTrace.TraceWarning("CheckCloudLicense", "VelvodexWare installation is not licensed");

                        m_ServerAccessGranted = false;

                        SetNewRetryIntervalOnError();
                    }
                    else
                    {
                        // Access needs both an unexpired license date and an enabled tenant.
                        m_ServerAccessGranted = licenseDocument.LicensedUntil >= DateTime.Today && licenseDocument.TenantEnabled;

                        // The next contact follows the backend's schedule. Example: NextConnectAt
                        // 30 minutes from now gives a 1,800,000 ms interval. If NextConnectAt is
                        // already past, the negative span is replaced by the error back-off.
                        var refreshTime = licenseDocument.NextConnectAt.Subtract(DateTime.UtcNow);

                        if (refreshTime.TotalMilliseconds < 0)
                        {
                            refreshTime = SetNewRetryIntervalOnError();
                        }

                        m_TimerReRegistration.Interval = refreshTime.TotalMilliseconds;

                        CloudLicenseBroker.Init(licenseDocument);

                        ClassTrace.Trace("RegisterClientAtPowerCloud",
                                            "Access Granted. New reregistration interval is set to {0} minutes. ServerSerial: '{1}', Licensed till {2}, TenantEnabled: {3} ",
                                            refreshTime.TotalMinutes, _serverSerialNumber, licenseDocument.LicensedUntil, licenseDocument.TenantEnabled);
                        ClassTrace.Trace("RegisterClientAtPowerCloud", "Access Granted: {0}", m_ServerAccessGranted);

                        if (ClassTrace.TraceSwitch.Level == System.Diagnostics.TraceLevel.Verbose)
                        {
                            ClassTrace.Trace("RegisterClientAtPowerCloud", "RegisterInfo:");
                            STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Verbose,
                                licenseDocument.ToTraceString());
                        }

                        foreach (var f in m_FeatureList.Values)
                        {
                            if (m_ServerAccessGranted)
                            {
                                f.Licensed = true;
                            }
                            else
                            {
                                f.Licensed = false;
                            }
                        }

                        if (serverWasLicensed != m_ServerAccessGranted)
                        {
                            ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
                        }

                        // Usage upload and reseller download also run when access was just denied,
                        // so the backend still receives usage from an unlicensed server.
                        UploadUsage(force);
                        DownloadResellerInfo(force);
                        WriteInstanceIdToConnectedSites();

                        // Returning here keeps the back-off counter and skips profile
                        // synchronization while the server is not licensed.
                        if (!m_ServerAccessGranted)
                        {
                            return;
                        }

                        _retryIntervalOnError = 0;

                        // AdminProfile
                        try
                        {
                            // The last known hash is sent so the backend can answer Changed false.
                            // On a change the new hash is stored and then the list is imported. A
                            // failure is traced without touching the license state.
                            var list = registerPbxApi.GetAdminProfileInfoList(_adminProfileTimestamp);

                            if (list != null)
                            {
                                if (list.Changed)
                                {
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "AdminProfiles changed");
                                    _adminProfileTimestamp = list.Hash;
                                    AdminProfileImport.ImportListFromPowerCloud(list);
                                }
                                else
                                {
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "AdminProfiles unchanged");
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "LocalHash: {0}", _adminProfileTimestamp);
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "ServerHash: {0}", list.Hash);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ClassTrace.TraceError("RegisterClientAtPowerCloud", "Error on processing AdminProfiles: '{0}'",
                                e.Message);
                            ClassTrace.TraceException(e);
                        }

                        // SipProviderProfiles
                        try
                        {
                            // Same hash exchange as for admin profiles, applied to SIP provider
                            // profiles.
                            var list = registerPbxApi.GetSipProviderProfileInfoList(_sipProviderProfileTimestamp);

                            if (list != null)
                            {
                                if (list.Changed)
                                {
                                    ClassTrace.Trace("RegisterClientAtPowerCloud",
                                        "Sip Provider Profiles changed. {0}", list.ProviderProfiles?.Count);
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "LocalHash: {0}",
                                        _sipProviderProfileTimestamp);
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "ServerHash: {0}", list.Hash);

                                    _sipProviderProfileTimestamp = list.Hash;
                                    SipProviderProfiles.ImportListFromPowerCloud(list);
                                }
                                else
                                {
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "SipProviderProfiles unchanged");
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "LocalHash: {0}",
                                        _sipProviderProfileTimestamp);
                                    ClassTrace.Trace("RegisterClientAtPowerCloud", "ServerHash: {0}", list.Hash);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            ClassTrace.TraceError("RegisterClientAtPowerCloud",
                                "Error on processing SipProviderProfiles: '{0}'",
                                e.Message);
                            ClassTrace.TraceException(e);
                        }
                    }
                }
            }
            catch (AggregateException e1)
            {
                ClassTrace.TraceError("RegisterClientAtPowerCloud", "Failed: '{0}", e1.Message);
                int i = 1;
                foreach (var exception in e1.Flatten().InnerExceptions)
                {
                    ClassTrace.TraceError("RegisterClientAtPowerCloud", "Exception {0}:", i++);
                    ClassTrace.TraceException(exception);
                }

                // The exception may have come after the grant was changed, so the stored document
                // is evaluated again to restore the grant and feature flags before the retry is
                // scheduled.
                IsRegistrationStillValid(licenseDocument);

                var retryIntervalOnError = SetNewRetryIntervalOnError();
                ClassTrace.Trace("RegisterClientAtPowerCloud", $"Reregistration interval is set to {retryIntervalOnError} after aggregate exception.");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("RegisterClientAtPowerCloud", "Failed: '{0}", e.Message);
                ClassTrace.TraceException(e);

                IsRegistrationStillValid(licenseDocument);

                var retryIntervalOnError = SetNewRetryIntervalOnError();
                ClassTrace.Trace("RegisterClientAtPowerCloud", $"Reregistration interval is set to {retryIntervalOnError} after exception.");
            }
        }

        /// <summary>
        /// Cloud license check. It requires an activation document and, unless forced, accepts a
        /// still-valid stored document. Otherwise it downloads a document, lets
        /// CloudLicenseBroker.Init decide the grant, schedules the next check from NextConnectAt,
        /// updates the feature flags and runs the usage, alert and reseller steps. Failures fall
        /// back to the stored document and the error back-off.
        /// </summary>
        private void CheckCloudLicense(bool force, bool reregistrationTimerElapsed)
        {
            if (_activationDocument == null)
            {
                ClassTrace.Trace("CheckCloudLicense", "() no yet activated");
                return;
            }

            var licenseDocument = LoadExistingLicenseDocument();

            ClassTrace.Trace("CheckCloudLicense", $"(force: {force})");

            try
            {
                var serverWasLicensed = m_ServerAccessGranted;


                if (!force && IsRegistrationStillValid(licenseDocument))
                {
                    ClassTrace.TraceInfo("CheckCloudLicense", "License server access granted till: {0}", licenseDocument.LicensedUntil);
                    return;
                }


                m_LastRegistration = licenseDocument?.LicenseRequestDate ?? DateTimeOffset.MinValue; 
                
                ClassTrace.TraceInfo("CheckCloudLicense", "Current ServerAccessGranted state is {0}", serverWasLicensed);

                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.Trace("CheckCloudLicense", 
                        "Found license server version: {0}.{1}.{2}.{3}, Connection confirmed: {4}", version.Major,
                        version.Minor, version.Revision, version.Build, connected);
                    // The alert check runs even without a connection, so an expiring license still
                    // produces the event log entry and partner mail.
                    if (!connected)
                    {
                        var retryIntervalOnError = SetNewRetryIntervalOnError();
                        ClassTrace.TraceWarning("CheckCloudLicense", $"No Connection to LicenseServer: Reregistration interval is set to {retryIntervalOnError}.");
                        CheckLicenseServerConnectionAlert(licenseDocument);
                        return;
                    }

                    // A timer-driven check sends manual false; initialization, a direct call or
                    // activation sends true.
                    licenseDocument = GetOnPremisesCloudLicenseDocument(registerPbxApi, !reregistrationTimerElapsed);

                    if (licenseDocument == null)
                    {
                        ClassTrace.TraceWarning("CheckCloudLicense", "VelvodexWare installation is not licensed");

                        m_ServerAccessGranted = false;

                        SetNewRetryIntervalOnError();
                    }
                    else
                    {
                        // The grant comes from the broker's evaluation of the document rather than
                        // from the date and tenant check used for IpPbx.
                        m_ServerAccessGranted = CloudLicenseBroker.Init(licenseDocument);

                        var refreshTime = licenseDocument.NextConnectAt.Subtract(DateTime.UtcNow);

                        if (refreshTime.TotalMilliseconds < 0)
                        {
                            refreshTime = SetNewRetryIntervalOnError();
                        }

                        m_TimerReRegistration.Interval = refreshTime.TotalMilliseconds;

                        ClassTrace.Trace("CheckCloudLicense",
                                            "New reregistration interval is set to {0} minutes. ServerSerial: '{1}', Licensed till {2}, TenantEnabled: {3} ",
                                            refreshTime.TotalMinutes, _serverSerialNumber, licenseDocument.LicensedUntil, licenseDocument.TenantEnabled);

                        ClassTrace.Trace("CheckCloudLicense", "Access Granted: {0}", m_ServerAccessGranted);
                    }

                    // The flags are updated on both branches, so a missing document also clears
                    // them.
                    foreach (var f in m_FeatureList.Values)
                    {
                        f.Licensed = m_ServerAccessGranted;
                    }


                    if (serverWasLicensed != m_ServerAccessGranted)
                    {
                        ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
                    }

                    UploadUsage(force);
                    CheckLicenseServerConnectionAlert(licenseDocument);
                    DownloadResellerInfo(force);
                }
            }
            catch (AggregateException e1)
            {
                ClassTrace.TraceError("CheckCloudLicense", "Failed: '{0}", e1.Message);
                int i = 1;
                foreach (var exception in e1.Flatten().InnerExceptions)
                {
                    ClassTrace.TraceError("CheckCloudLicense", "Exception {0}:", i++);
                    ClassTrace.TraceException(exception);
                }

                // The back-off is chosen before IsRegistrationStillValid updates the grant, so it
                // uses the grant from before this failure.
                var retryIntervalOnError = SetNewRetryIntervalOnError();
                IsRegistrationStillValid(licenseDocument);
                CheckLicenseServerConnectionAlert(licenseDocument);
                ClassTrace.Trace("CheckCloudLicense", $"Reregistration interval is set to {retryIntervalOnError} after aggregate exception.");
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("CheckCloudLicense", "Failed: '{0}", e.Message);
                ClassTrace.TraceException(e);

                var retryIntervalOnError = SetNewRetryIntervalOnError();
                IsRegistrationStillValid(licenseDocument);
                CheckLicenseServerConnectionAlert(licenseDocument);
                ClassTrace.Trace("CheckCloudLicense", $"Reregistration interval is set to {retryIntervalOnError} after exception.");
            }
        }

        /// <summary>
        /// Rebuilds the stored license document from the database. The full document holds feature
        /// profiles and licenses; the partial one holds the latest dates and flags. Both signing
        /// certificates are checked against the activation document. When a partial document
        /// exists, it takes the full one's profiles and licenses, its tenant domain is applied and
        /// it is returned. Otherwise the full one is returned. Any exception yields null.
        /// </summary>
        private LicenseDocument LoadExistingLicenseDocument()
        {
            try
            {
                ClassTrace.TraceInfo("LoadExistingLicenseDocument", "()");

                var licenseDataAdapter = new LicenseDataAdapter();

                if (_activationDocument == null)
                {
                    // Cloud types may reach this before activation has been read, so the
                    // activation document is loaded here first to validate the signature.
                    if (m_ServerType == ServerType.Cloud || m_ServerType == ServerType.IpPbx)
                    {
                        ActivationDocument document;
                        if (TryLoadActivationDocument(out document))
                        {
                            _activationDocument = document;

                            InitializeFromActivationDocument(false);
                        }
                    }
                }

                X509Certificate2 serverCertificate;
                var fullLicenseDocument = licenseDataAdapter.GetFullLicenseDocument(out serverCertificate);
                var licenseDocument = fullLicenseDocument;

                if (null == fullLicenseDocument)
                {
                    ClassTrace.TraceInfo("LoadExistingLicenseDocument", "No existing license document found");
                    return null;
                }

                // Validation throws on mismatch, which the catch turns into a null result, so a
                // document signed by a different server is treated as absent. For IpPbx the check
                // is skipped.
                ValidateSigningCertificate(_activationDocument, serverCertificate);

                var partialLicenseDocument = licenseDataAdapter.GetPartialLicenseDocument(out serverCertificate);
                ValidateSigningCertificate(_activationDocument, serverCertificate);

                if (partialLicenseDocument != null)
                {
                    partialLicenseDocument.FeatureProfiles = fullLicenseDocument.FeatureProfiles;
                    partialLicenseDocument.Licenses = fullLicenseDocument.Licenses;

                    ApplyTenantDomain(partialLicenseDocument);
                    licenseDocument = partialLicenseDocument;
                }

                return licenseDocument;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("LoadExistingLicenseDocument", "Failed: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Downloades license document from license server and applies values for on premises standalone
        /// </summary>
        private void DownloadCloudLicenseInEnterpriseMode()
        {
            if (_activationDocument == null)
            {
                ClassTrace.Trace("DownloadCloudLicenseInEnterpriseMode", "() no yet activated");
                return;
            }

            ClassTrace.Trace("DownloadCloudLicenseInEnterpriseMode", "()");

            try
            {
                ReadLastRegistrationFromGlobalConfigItems();
                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.Trace("DownloadCloudLicenseInEnterpriseMode",
                        "Found license server version: {0}.{1}.{2}.{3}, Connection confirmed: {4}", 
                        version.Major,
                        version.Minor, 
                        version.Revision, 
                        version.Build,
                        connected);
                    if (!connected)
                    {
                        return;
                    }

                    ClassTrace.Trace("DownloadCloudLicenseInEnterpriseMode", "Download...");
                    var licenseDocument = GetOnPremisesCloudLicenseDocument(registerPbxApi, true);

                    // Compared with UTC now, so a document whose LicensedUntil has already passed
                    // is stored but not applied.
                    if (licenseDocument != null && licenseDocument.LicensedUntil >= DateTime.UtcNow)
                    {
                        CloudLicenseBroker.Init(licenseDocument);
                    }
                }
            }
            catch (AggregateException e1)
            {
                ClassTrace.TraceError("DownloadCloudLicenseInEnterpriseMode", "Failed: '{0}", e1.Message);
                int i = 1;
                foreach (var exception in e1.Flatten().InnerExceptions)
                {
                    ClassTrace.TraceError("DownloadCloudLicenseInEnterpriseMode", "Exception {0}:", i++);
                    ClassTrace.TraceException(exception);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DownloadCloudLicenseInEnterpriseMode", "Failed: '{0}", e.Message);
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Registers this IpPbx instance and receives its license document. The request reports
        /// counts of users, numbered conference rooms, enabled fax channels and per-profile usage,
        /// plus the decrypted database connection, version and process start time. On a still-valid
        /// document it adopts the tenant domain as serial number and applies retention limits and
        /// service addresses. Any failure returns the stored document instead.
        /// </summary>
        internal LicenseDocument GetPowerCloudLicenseDocument(PbxRegisterApi registerPbxApi)
        {
            var licenseDataAdapter = new LicenseDataAdapter();

            try
            {
                var ownAddress = registerPbxApi.GetOwnIpAddress();
                var connection = SDBConnection.FromCryptedString(additionalKey, DBConfig.getCryptedDBConnectionString());

                var userAdapter = new UserDataAdapter();
                // Only rooms with a non-empty number are counted.
                var numberOfConferenceRooms =
                    userAdapter.GetConferenceRooms().Count(x => !String.IsNullOrEmpty(x.Number));

                var featureProfileUsages = userAdapter.GetFeatureProfileUsage();

                var numberOfFaxChannels = new FaxServerDataAdapter().GetFaxChannelEnabledInfos().Count;

                ClassTrace.Trace("GetPowerCloudLicenseDocument", $"LastDocumentFrom: {_lastDocumentFrom}");

                // Users are summed over feature profiles, with a missing count taken as 0.
                // Example: profiles with 5, null and 3 users report 8.
                var result = registerPbxApi.RegisterPbxAndGetLicenseDocument(
                    new TenantPbxInstanceRegisterParametersV2
                    {
                        TenantName = InstanceId,
                        Address = ownAddress != null ? ownAddress.ToString() : String.Empty,
                        NumberConfiguredDevices = 0,
                        NumberConfiguredUsers = featureProfileUsages.Sum(x => x.UserCount.GetValueOrDefault()),
                        NumberConfiguredConferenceRooms = numberOfConferenceRooms,
                        NumberConfiguredFaxChannels = numberOfFaxChannels,
                        PbxVersion = GetProductVersion(),
                        StartTime = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                        DatabaseConnection = connection.ConnectionString(false),
                        FeatureProfileUsages =
                            featureProfileUsages.Select(
                                x =>
                                    new TenantFeatureProfileUsage
                                    {
                                        Name = x.Name,
                                        UserCount = x.UserCount.GetValueOrDefault()
                                    }).ToList(),
                        LastDocumentFrom = _lastDocumentFrom,
                        // 1.13
                        MachineHash = RequestDocumentProvider.CreateRequestHash(PbxRegisterApi.BaseAddress)  // 1.16
                    });

                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("GetPowerCloudLicenseDocument", "Result:");
                    STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Verbose, result?.LicenseXmlDocument);
                }

                // Passing no activation document is acceptable because signature validation is
                // skipped for IpPbx.
                var licenseDocument = SaveToAndMergeWithDatabase(licenseDataAdapter, result?.LicenseXmlDocument, null);

                if (licenseDocument.LicensedUntil >= DateTime.UtcNow)
                {
                    _serverSerialNumber = licenseDocument.TenantDomain; 
                    ApplyTenantDomain(licenseDocument);

                    SetMaxRetentionDays(result);

                    // Each address is replaced only when the answer carries a non-empty value, so
                    // a previously received address stays in use.
                    if (!string.IsNullOrEmpty(result.VelvodexRpsAddress))
                    {
                        _velvodexRps = result.VelvodexRpsAddress;
                    }

                    if (!string.IsNullOrEmpty(result.VelvodexCentralizedServicesAddress))
                    {
                        _velvodexCentralizedServices = result.VelvodexCentralizedServicesAddress;
                    }

                    ClassTrace.Trace("GetPowerCloudLicenseDocument", "VelvodexCentralizedServicesAddress:" + _velvodexCentralizedServices +", VelvodexRpsAddress " + _velvodexRps);
 
                }

                ClassTrace.Trace("GetPowerCloudLicenseDocument", $"Document downloaded. Changed: {licenseDocument.Changed}, RequestDate {licenseDocument.LicenseRequestDate},LicensedUntil: {licenseDocument.LicensedUntil}");

                return licenseDocument;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetPowerCloudLicenseDocument","Error on getting license document from license server: " + e.Message);
                ClassTrace.TraceException(e);
                return LoadExistingLicenseDocument();    
            }
        }

        /// <summary>
        /// Requests an activation document for this IpPbx instance from the backend, using the
        /// local instance id, the activation password and the product version. A validated document
        /// is stored encrypted with that password, and its certificate becomes both the STS
        /// credential and the license server client certificate. Returns false when no document
        /// arrives, no password is available or anything throws.
        /// </summary>
        internal bool DownloadPowerCloudActivationDocument(PbxRegisterApi registerPbxApi)
        {
            try
            {
                var requestDocumentProvider = new RequestDocumentProvider(new TraceAdapter(ClassTrace));

                var activationPassword = RemoteStatus.GetActivationPassword(ClassTrace, true);
                var instanceId = GetLocalVelvodexInstanceId(requestDocumentProvider);
                var activationRequest = requestDocumentProvider.CreateInfoActivationRequest(instanceId, activationPassword, GetProductVersion());
                string sourceData;
                var activationDocument = registerPbxApi.GetTenantActivationDocument(activationRequest, out sourceData);

                if (activationDocument == null)
                {
                    return false;
                }

                activationDocument.Validate();

                var licenseDataAdapter = new LicenseDataAdapter();

                // The request above was already built with this password; the check stops only the
                // storing and certificate steps.
                if (activationPassword == null)
                {
                    ClassTrace.TraceError("DownloadPowerCloudActivationDocument", "Could not find Activation Password for Request");
                    return false;
                }

                licenseDataAdapter.SetActivationDocument(sourceData, activationPassword);
                var cert = activationDocument.GetCertificate(activationPassword);
                StsCertCredentials.ApplyCertificate(cert);
                LicenseServerAddress.ClientCertificate = cert;
                ClassTrace.Trace("DownloadPowerCloudActivationDocument", "STS certificate is now configured from activation document from FenveDor backend.");

                return true;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DownloadPowerCloudActivationDocument", "Error on getting activation document from license server: " + e.Message);
                ClassTrace.TraceException(e);
                return false;
            }
        }

        /// <summary>
        /// Downloades reactivtion code from license server and applies value for on premises standalone
        /// </summary>
        private void DownloadReactivationCodeInEnterpriseMode()
        {
            if (_activationDocument == null)
            {
                ClassTrace.Trace("DownloadReactivationCodeInEnterpriseMode", "() no yet activated");
                return;
            }

            ClassTrace.Trace("DownloadReactivationCodeInEnterpriseMode", "()");

            try
            {
                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.Trace("DownloadReactivationCodeInEnterpriseMode",
                        "Found license server version: {0}.{1}.{2}.{3}, Connection confirmed: {4}", 
                        version.Major,
                        version.Minor, 
                        version.Revision,
                        version.Build, connected);
                    if (!connected)
                    {
                        return;
                    }

                    RemoteStatus.SetReactivationCode(registerPbxApi.GetReactivationCode(new LicenseRequest
                    {
                        IpPbxVersion = GetProductVersion(),
                        Manual = false,
                        TenantInstanceId = InstanceId,
                        LastDocumentFrom = _lastDocumentFrom,
                        MachineHash = RequestDocumentProvider.CreateRequestHash(PbxRegisterApi.BaseAddress) // 1.16
                    }));
                }
            }
            catch (AggregateException e1)
            {
                ClassTrace.TraceError("DownloadReactivationCodeInEnterpriseMode", "Failed: '{0}", e1.Message);
                int i = 1;
                foreach (var exception in e1.Flatten().InnerExceptions)
                {
                    ClassTrace.TraceError("DownloadReactivationCodeInEnterpriseMode", "Exception {0}:", i++);
                    ClassTrace.TraceException(exception);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DownloadReactivationCodeInEnterpriseMode", "Failed: '{0}", e.Message);
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Returns the persisted local instance id, creating and saving one on first use so every
        /// later request carries the same id.
        /// </summary>
        internal static string GetLocalVelvodexInstanceId(RequestDocumentProvider requestDocumentProvider)
        {
            var velvodexInstanceId = Settings.Default.VelvodexWareInstanceId;

            if (string.IsNullOrEmpty(velvodexInstanceId))
            {
                velvodexInstanceId = requestDocumentProvider.CreateLocalInstanceId();
                Settings.Default.VelvodexWareInstanceId = velvodexInstanceId;
                Settings.Default.Save();
            }
            return velvodexInstanceId;
        }

        /// <summary>
        /// Reads the activation document with the stored activation password. When no password
        /// exists but a reactivation code does, a reactivation request is sent first, and its
        /// returned password is used to read the document it just stored. Returns false when no
        /// password can be obtained, reading throws or no document is stored; document is set only
        /// on success.
        /// </summary>
        internal bool TryLoadActivationDocument(out ActivationDocument document)
        {
            document = null;
            var licenseDataAdapter = new LicenseDataAdapter();
            var dmGlobalConfig = new DMGlobalConfig();
            var activationPassword = RemoteStatus.GetActivationPassword(ClassTrace, dmGlobalConfig, false);

            if (string.IsNullOrEmpty(activationPassword))
            {
                if (!string.IsNullOrEmpty(RemoteStatus.GetReactivationCode()))
                {
                    ClassTrace.TraceWarning("InitializeFromActivationDocument", 
                        "No password for activation document. Probably the hardware has been changed.");
                    activationPassword = SendReactivationRequest();
                }

                if (string.IsNullOrEmpty(activationPassword))
                {
                    ClassTrace.TraceWarning("InitializeFromActivationDocument", "No password for activation document. Probably the system is not yet activated.");
                    return false;
                }
            }

            ActivationDocument activationDocument = null;
            try
            {
                X509Certificate2 signingserverCert;
                activationDocument = licenseDataAdapter.GetActivationDocument(activationPassword, out signingserverCert);
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("InitializeFromActivationDocument",
                    "Could not read Activation Document: " + ex.Message);
                return false;
            }

            if (activationDocument == null)
            {
                ClassTrace.TraceInfo("InitializeFromActivationDocument",
                    "Not activated. No activation document");

                return false;
            }

           document = activationDocument;
           return true;
        }

        /// <summary>
        /// Loads the activation document into the instance. Non-IpPbx servers then take their
        /// license server settings and instance id from it, while IpPbx applies its certificate
        /// when the password is available. With downloadLicense false, or for trusted activations,
        /// it refreshes the tenant domain, fetches a reactivation code when none is stored and
        /// updates the site id. Otherwise AllInOne downloads a license and Cloud starts an
        /// immediate re-registration. Returns false only when no activation document can be loaded.
        /// </summary>
        internal bool InitializeFromActivationDocument(bool downloadLicense)
        {

            ActivationDocument activationDocument;
            if (!TryLoadActivationDocument(out activationDocument))
            {
                return false;
            }


            _activationDocument = activationDocument;

            if (ServerType != ServerType.IpPbx)
            {
                LicenseServerAddress = ServerConnectionSettings.CreateServerConnectionSettingsCloudLicensed(ClassTrace, _activationDocument);
                // Replacing both statics here means later requests and the site record use the id
                // issued with this activation.
                InstanceId = activationDocument.FenveDorInstanceId;
            }
            else
            {
                var activationPassword = RemoteStatus.GetActivationPassword(ClassTrace, false);
                if (!string.IsNullOrEmpty(activationPassword))
                {
                    var cert = activationDocument.GetCertificate(activationPassword);

                    StsCertCredentials.ApplyCertificate(cert);
                    LicenseServerAddress.ClientCertificate = cert;
                    ClassTrace.Trace("InitializeFromActivationDocument",
                                     $"STS certificate is now configured from activation document from database: Valid until: {cert.NotAfter}");
                }
            }

            var stackStrace = Environment.StackTrace;
            ClassTrace.Trace("InitializeFromActivationDocument", $"InstanceId: {InstanceId} Mode: ${_activationDocument.Mode}");
            ClassTrace.Trace("InitializeFromActivationDocument", stackStrace);

            // Trusted activations always take this path, even when a download was requested, so no
            // license download or re-registration is triggered for them.
            if (!downloadLicense || activationDocument.Mode == ActivationMode.Trusted)
            {
                GetAndApplyTenantDomainFromLicenseServer();
                
                if (string.IsNullOrEmpty(RemoteStatus.GetReactivationCode()) && ServerType != ServerType.IpPbx) // 1.16
                {
                    DownloadReactivationCodeInEnterpriseMode();
                }
                WriteInstanceIdToConnectedSites();

                return true;
            }


            switch (ServerType)
            {
                case ServerType.AllInOne:
                    DownloadCloudLicenseInEnterpriseMode();
                    break;
                case ServerType.Cloud:
                    // Runs the forced Cloud check synchronously through the re-registration
                    // handler and its locks.
                    StartReregistration();
                    break;
            }

            WriteInstanceIdToConnectedSites();

            return true;
        }

        /// <summary>
        /// Pulls the federation config from the backend and applies its tenant domain. A failing
        /// call is traced and leaves the domain unchanged.
        /// </summary>
        private void GetAndApplyTenantDomainFromLicenseServer()
        {
            FederationConfig result = null;
            try
            {
                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    string sourceData;
                    result = registerPbxApi.GetFederationConfig(out sourceData);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetFederationConfig", $"Failed: '{e.Message}");
                ClassTrace.TraceException(e);
            }
            if (result != null)
            {
               ApplyTenantDomain(result);
            }
        }

        /// <summary>
        /// Downloads the on-premises license document. It requires a loaded activation document and
        /// throws CloudLicenseException otherwise. An empty answer means the stored document is
        /// returned instead. A new document is signature-checked, merged and saved, and a
        /// still-valid one sets the serial number and tenant domain. On failure the stored document
        /// is returned when one exists; otherwise the original exception is rethrown.
        /// </summary>
        internal LicenseDocument GetOnPremisesCloudLicenseDocument(PbxRegisterApi registerPbxApi, bool manual)
        {
            var licenseDataAdapter = new LicenseDataAdapter();

            if (_activationDocument == null)
            {
                throw new CloudLicenseException(CloudLicenseException.ErrCode.InvalidOrMissingActivation, 
                    "Activation document is missing or LicenseManager is not initialized correctly");
            }

            try
            {
                ClassTrace.Trace("GetOnPremisesCloudLicenseDocument", $"Manual: {manual}, LastDocumentFrom: {_lastDocumentFrom}");

                string sourceData = registerPbxApi.GetLicenseDocument(new LicenseRequest
                {
                    IpPbxVersion = GetProductVersion(),
                    Manual = manual,
                    TenantInstanceId = InstanceId,
                    LastDocumentFrom = _lastDocumentFrom,
                    MachineHash = RequestDocumentProvider.CreateRequestHash(PbxRegisterApi.BaseAddress) // 1.16
                });

                if (String.IsNullOrEmpty(sourceData))
                {
                    return LoadExistingLicenseDocument();
                }

                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceVerbose("GetOnPremisesCloudLicenseDocument", "Result:");
                    STrace.WriteBlock(ClassTrace, System.Diagnostics.TraceLevel.Verbose, sourceData);
                }

                // Validation against the activation document's thumbprint happens inside, so a
                // mismatched signature ends in the catch below.
                var licenseDocument = SaveToAndMergeWithDatabase(licenseDataAdapter, sourceData, _activationDocument);

                if (licenseDocument.LicensedUntil >= DateTime.UtcNow)
                {
                    _serverSerialNumber = licenseDocument.TenantDomain; 
                    ApplyTenantDomain(licenseDocument);
                }

                ClassTrace.Trace("GetOnPremisesCloudLicenseDocument", $"Document downloaded. Changed: {licenseDocument.Changed}, RequestDate {licenseDocument.LicenseRequestDate},LicensedUntil: {licenseDocument.LicensedUntil}");

                return licenseDocument;
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("GetOnPremisesCloudLicenseDocument",
                    "Error on getting license document from license server: " + e.Message);
                ClassTrace.TraceException(e);

                var licenseDocument = LoadExistingLicenseDocument();
                if (licenseDocument != null)
                {
                    return licenseDocument;
                }

                throw;
            }
        }

        /// <summary>
        /// Parses a signed document and checks its signing certificate. A Changed document replaces
        /// both the full and the partial copy. An unchanged answer carries only the current dates
        /// and flags: it takes feature profiles, licenses and the default profile from the stored
        /// full copy and replaces only the partial one. In both cases _lastDocumentFrom is
        /// advanced, so the next request sends this document's date.
        /// </summary>
        private LicenseDocument SaveToAndMergeWithDatabase(LicenseDataAdapter licenseDataAdapter, string licenseXmlDocument, ActivationDocument activationDocument)
        {
            X509Certificate2 serverCertificate;
            var licenseDocument = LicenseDocument.DeserializeFromXml(licenseXmlDocument, out serverCertificate);
            ValidateSigningCertificate(activationDocument, serverCertificate);

            if (licenseDocument.Changed)
            {
                licenseDataAdapter.SetFullLicenseDocument(licenseXmlDocument);
                licenseDataAdapter.SetPartialLicenseDocument(licenseXmlDocument);
            }
            else
            {
                var fullDocument = licenseDataAdapter.GetFullLicenseDocument(out serverCertificate);
                ValidateSigningCertificate(activationDocument, serverCertificate);
                licenseDocument.FeatureProfiles = fullDocument.FeatureProfiles;
                licenseDocument.Licenses = fullDocument.Licenses;
                licenseDocument.DefaultFeatureProfileId = fullDocument.DefaultFeatureProfileId;
                licenseDataAdapter.SetPartialLicenseDocument(licenseXmlDocument);
            }
            _lastDocumentFrom = licenseDocument.DocumentDate;

            return licenseDocument;
        }

        /// <summary>
        /// Cloud-only warning when ten days or fewer of license time remain. It traces the warning
        /// on every call, but writes the event log entry and mails the reseller at most once per
        /// day. Example: LicensedUntil four days ahead and the last request six days ago produce
        /// "for 6 days now" plus the four-day deadline. At zero or fewer days left, the expired
        /// text is used instead.
        /// </summary>
        private void CheckLicenseServerConnectionAlert(LicenseDocument licenseDocument)
        {
            if (licenseDocument == null)
            {
                return;
            }

            if (m_ServerType != ServerType.Cloud)
            {
                return;
            }

            if (licenseDocument.LicensedUntil.Subtract(DateTime.Today).TotalDays <= 10)
            {
                // The request date is cut to midnight so whole days are counted; an upload made
                // late yesterday still counts as one day.
                var lastRegistrationDay = new DateTime(licenseDocument.LicenseRequestDate.Year,
                    licenseDocument.LicenseRequestDate.Month, licenseDocument.LicenseRequestDate.Day);
                var daysSinceLastUpload = (int) (DateTime.Today - lastRegistrationDay)
                    .TotalDays;
                var daysTillLicenseExpires = (int) (licenseDocument.LicensedUntil - DateTime.Today).TotalDays;

                var sb =
                    new StringBuilder(string.Format("VelvodexWare is unable to update license information from licensing server for {0} days now",
                        daysSinceLastUpload));
                if (daysTillLicenseExpires > 0)
                {
                    sb.Append(string.Format(
                        "The license server is unreachable. VelvodexWare will become inoperative, if the license server can not be reached within the next {0} days.",
                        daysTillLicenseExpires));
                }
                else
                {
                    sb.Append("The VelvodexWare functionality is disabled, because the license has expired");
                }

                ClassTrace.TraceWarning("CheckLicenseServerConnectionAlert", sb.ToString());

                if (_lastEventLog >= DateTime.Today)
                {
                    ClassTrace.TraceInfo("CheckLicenseServerConnectionAlert", $"Alerts already sent today (Last EventLog: {_lastEventLog}.");
                    return;
                }

                SEventLog.Log(SEventLog.IpPbxService.SWConfigData, EventLogEntryType.Error, sb.ToString());
                _lastEventLog = DateTime.Today;

                // The mail is sent only when reseller info has been stored; the event log entry
                // and the once-per-day mark are written before this point either way.
                var resellerInfo = new LicenseDataAdapter().GetResellerInfoDocument();
                if (resellerInfo == null)
                {
                    return;
                }

                resellerInfo.CacheValues();
                ClassTrace.TraceInfo("CheckLicenseServerConnectionAlert","Sending license alert to." + resellerInfo.EMail + ".");
                LicenseAlertMailer.SendLicenseServerConnectionAlertToPartner(resellerInfo, daysSinceLastUpload,
                    daysTillLicenseExpires);
            }
        }

        /// <summary>
        /// Ties every stored or downloaded license document to the server certificate named in the
        /// activation document by comparing thumbprint strings exactly. IpPbx servers return
        /// immediately, so their documents are never checked here.
        /// </summary>
        private void ValidateSigningCertificate(ActivationDocument activationDocument, X509Certificate2 actualSigningCertificate)
        {
            if (ServerType == ServerType.IpPbx)
            {
                return;
            }

            if (activationDocument == null)
            {
                throw new ArgumentException("parameter activationDocument is null");
            }

            if (actualSigningCertificate == null)
            {
                throw new ArgumentException("parameter actualSigningCertificate is null");
            }

            if (!string.Equals(activationDocument.ServerCertificateThumbprint, actualSigningCertificate.Thumbprint))
            {
                // A thumbprint mismatch raises CloudLicenseException, while the ArgumentExceptions
                // above are raised for missing inputs.
                throw new CloudLicenseException(CloudLicenseException.ErrCode.InvalidLicenseSignature,
                    "Invalid license signature on license document name: '" + actualSigningCertificate.SubjectName.Name +
                    "' PasswordThumbprint: '" + actualSigningCertificate.Thumbprint + "'");
            }
        }

        /// <summary>
        /// Re-evaluates the grant from a document, with null meaning not granted, and copies it
        /// into every feature flag. Subscribers are notified only when the grant actually flips.
        /// Callers use it both as a query and as a way to refresh state, so evaluating it always
        /// has these side effects.
        /// </summary>
        private bool IsRegistrationStillValid(LicenseDocument document)
        {
            var wasGranted = m_ServerAccessGranted;

            if (document == null)
            {
                ClassTrace.Trace("IsRegistrationStillValid", "No current license document, access not granted");
                m_ServerAccessGranted = false;
            }
            else
            {
                bool shouldRenew;
                // The renewal hint returned by GetAccessGranted is not used here.
                m_ServerAccessGranted = document.GetAccessGranted(out shouldRenew);
                ClassTrace.Trace("IsRegistrationStillValid", $"Backend license valid till: {document.LicensedUntil}, Tenant enabled: {document.TenantEnabled}, Access Granted: {m_ServerAccessGranted}");
            }

            foreach (var f in m_FeatureList.Values)
            {
                if (m_ServerAccessGranted)
                {
                    f.Licensed = true;
                }
                else
                {
                    f.Licensed = false;
                }
            }

            if (wasGranted != m_ServerAccessGranted)
            {
                ChangeManager.NotifyChanged(SubscriptionType.LicenseAndFeatures, -1, false, false);
            }

            return m_ServerAccessGranted;
        }

        /// <summary>
        /// Applies the backend's retention and quota limits to the read-only global config row.
        /// Each new maximum replaces the stored one, and a current value above the new maximum is
        /// lowered to it, with a change-log entry. The row is written back only when something
        /// changed. If none of the three retention values is present, the method returns before the
        /// quota values are considered.
        /// </summary>
        private void SetMaxRetentionDays(TenantPbxInstanceRegistrationInfoV2 regInfo)
        {
            if (!regInfo.CdrRetentionMaxDays.HasValue && !regInfo.RecordingRetentionMaxDays.HasValue && !regInfo.VoiceMessageRetentionMaxDays.HasValue)
            {
                return;
            }

            try
            {
                var changed = false;

                var ds = new DataSetGlobalConfig();
                m_DMGlobalConfig.fillDataSetReadOnlySettings(ref ds);

                var showRecordingsRetentionMaxDays = ds.GlobalConfigReadOnly[0].IsRecordingsRetentionMaxDaysNull()
                    ? "null"
                    : ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays.ToString();
                var showVoiceMessageRetentionMaxDays = ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionMaxDaysNull()
                    ? "null"
                    : ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays.ToString();

                ClassTrace.Trace("SetMaxRetentionDays", $"CDRRetentionMaxDays: Current: {ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays} From Backend: {regInfo.CdrRetentionMaxDays.GetValueOrDefault()}");
                ClassTrace.Trace("SetMaxRetentionDays", $"RecordingRetentionMaxDays: Current: {showRecordingsRetentionMaxDays} From Backend: {regInfo.RecordingRetentionMaxDays.GetValueOrDefault()}");
                ClassTrace.Trace("SetMaxRetentionDays", $"VoiceMessageRetentionMaxDays: Current: {showVoiceMessageRetentionMaxDays} From Backend: {regInfo.VoiceMessageRetentionMaxDays.GetValueOrDefault()}");
                ClassTrace.Trace("SetMaxRetentionDays", $"VoiceMessageMaxQuotaInMegaBytes: Current: {ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes} From Backend: {regInfo.VoiceMessageMaxQuotaInMegaBytes.GetValueOrDefault()}");

                #region CDRRetentionMaxDays

                // Example: stored CDRRetentionDays 180 and a backend maximum of 90. The maximum
                // becomes 90, a change entry from 180 to 90 is logged and the days are lowered to
                // 90.
                if (regInfo.CdrRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly.Count == 1)
                {
                    if (ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays != regInfo.CdrRetentionMaxDays.Value)
                    {
                        ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays = regInfo.CdrRetentionMaxDays.Value;
                        // now adapt CDRRetentionDay?
                        if (ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays < ds.GlobalConfigReadOnly[0].CDRRetentionDays)
                        {
                            var dmChangeLog = new DMChangeLog("FenveDor Backend");

                            dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
                                string.Empty, "GlobalConfig", "CDRRetentionDays", ds.GlobalConfigReadOnly[0].CDRRetentionDays.ToString(),
                                ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays.ToString());

                            dmChangeLog.WriteLogEntries();

                            ds.GlobalConfigReadOnly[0].CDRRetentionDays = ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays;
                        }
                        changed = true;
                    }
                }

                #endregion

                #region RecordingsRetentionDays

                // When no recordings retention is set yet, both the maximum and the current value
                // take the backend value, and the change-log entry has an empty old value.
                if (regInfo.RecordingRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly[0].IsRecordingsRetentionDaysNull())
                {
                    ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays = regInfo.RecordingRetentionMaxDays.Value;
                    ds.GlobalConfigReadOnly[0].RecordingsRetentionDays = regInfo.RecordingRetentionMaxDays.Value;

                    var dmChangeLog = new DMChangeLog("FenveDor Backend");

                    dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
                        string.Empty, "GlobalConfig", "RecordingRetentionDays", string.Empty,
                        ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays.ToString());

                    dmChangeLog.WriteLogEntries();

                    changed = true;
                }
                else if (regInfo.RecordingRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly.Count == 1)
                {
                    if (ds.GlobalConfigReadOnly[0].IsRecordingsRetentionMaxDaysNull() ||
                        ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays != regInfo.RecordingRetentionMaxDays.Value)
                    {
                        ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays =
                            regInfo.RecordingRetentionMaxDays.Value;

                        // now adapt RecordingsRetentionDays?
                        if (ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays <
                            ds.GlobalConfigReadOnly[0].RecordingsRetentionDays)
                        {
                            var dmChangeLog = new DMChangeLog("FenveDor Backend");

                            dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
                                string.Empty, "GlobalConfig", "RecordingRetentionDays",
                                ds.GlobalConfigReadOnly[0].RecordingsRetentionDays.ToString(),
                                ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays.ToString());

                            dmChangeLog.WriteLogEntries();

                            ds.GlobalConfigReadOnly[0].RecordingsRetentionDays =
                                ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays;
                        }
                        changed = true;
                    }
                }

                #endregion

                #region VoiceMessageRetentionDays

                // When the backend sends no voice message maximum, a stored maximum is cleared to
                // null rather than kept.
                if (!regInfo.VoiceMessageRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly.Count == 1)
                {
                    if (!ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionMaxDaysNull())
                    {
                        ds.GlobalConfigReadOnly[0].SetVoiceMessageRetentionMaxDaysNull();
                        changed = true;
                    }
                }
                else if (regInfo.VoiceMessageRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionDaysNull())
                {
                    ds.GlobalConfigReadOnly[0].VoiceMessageRetentionDays = regInfo.VoiceMessageRetentionMaxDays.Value;
                    ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays = regInfo.VoiceMessageRetentionMaxDays.Value;

                    var dmChangeLog = new DMChangeLog("FenveDor Backend");

                    dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
                        string.Empty, "GlobalConfig", "VoiceMessageRetentionDays", string.Empty,
                        ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays.ToString());

                    dmChangeLog.WriteLogEntries();

                    changed = true;
                }
                else if (regInfo.VoiceMessageRetentionMaxDays.HasValue && ds.GlobalConfigReadOnly.Count == 1)
                {
                    if (ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionMaxDaysNull() ||
                        ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays !=
                        regInfo.VoiceMessageRetentionMaxDays.Value)
                    {
                        ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays =
                            regInfo.VoiceMessageRetentionMaxDays.Value;

                        // now adapt VoiceMessageRetentionDays?
                        if (ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays <
                            ds.GlobalConfigReadOnly[0].VoiceMessageRetentionDays)
                        {
                            var dmChangeLog = new DMChangeLog("FenveDor Backend");

                            dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
                                string.Empty, "GlobalConfig", "VoiceMessageRetentionDays",
                                ds.GlobalConfigReadOnly[0].VoiceMessageRetentionDays.ToString(),
                                ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays.ToString());

                            dmChangeLog.WriteLogEntries();

                            ds.GlobalConfigReadOnly[0].VoiceMessageRetentionDays =
                                ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays;
                        }
                        changed = true;
                    }
                }

	            #endregion

	            // The quota is clamped like the retention values: it is lowered to the new maximum
	            // whenever it exceeds it.
	            if (regInfo.VoiceMessageMaxQuotaInMegaBytes.HasValue && ds.GlobalConfigReadOnly.Count == 1)
	            {
		            if (ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes != regInfo.VoiceMessageMaxQuotaInMegaBytes.Value)
		            {
			            ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes = regInfo.VoiceMessageMaxQuotaInMegaBytes.Value;
			            // now adapt VoiceMessageQuota?
			            if (ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes < ds.GlobalConfigReadOnly[0].VoiceMessageQuotaInMegaBytes)
			            {
				            var oldQuota = ds.GlobalConfigReadOnly[0].VoiceMessageQuotaInMegaBytes;
				            ds.GlobalConfigReadOnly[0].VoiceMessageQuotaInMegaBytes = ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes;

				            var dmChangeLog = new DMChangeLog("FenveDor Backend");

				            dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
					            String.Empty, "GlobalConfig", "VoiceMessageMaxQuotaInMegaBytes",
					            oldQuota.ToString(),
					            ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes.ToString());

				            dmChangeLog.WriteLogEntries();
			            }
			            changed = true;
		            }
                }

	            // Group quota follows the same rule as the personal voice message quota.
	            if (regInfo.GroupVoiceMessageMaxQuotaInMegaBytes.HasValue && ds.GlobalConfigReadOnly.Count == 1)
	            {
		            if (ds.GlobalConfigReadOnly[0].GroupVoiceMessageMaxQuotaInMegaBytes != regInfo.GroupVoiceMessageMaxQuotaInMegaBytes.Value)
		            {
			            ds.GlobalConfigReadOnly[0].GroupVoiceMessageMaxQuotaInMegaBytes = regInfo.GroupVoiceMessageMaxQuotaInMegaBytes.Value;
			            // now adapt VoiceMessageQuota?
			            if (ds.GlobalConfigReadOnly[0].GroupVoiceMessageMaxQuotaInMegaBytes < ds.GlobalConfigReadOnly[0].GroupVoiceMessageQuotaInMegaBytes)
			            {
				            var oldQuota = ds.GlobalConfigReadOnly[0].GroupVoiceMessageQuotaInMegaBytes;
				            ds.GlobalConfigReadOnly[0].GroupVoiceMessageQuotaInMegaBytes = ds.GlobalConfigReadOnly[0].GroupVoiceMessageMaxQuotaInMegaBytes;

				            var dmChangeLog = new DMChangeLog("FenveDor Backend");

				            dmChangeLog.AddLogEntry(KindOfChange.StandardDeploymentChanged,
					            String.Empty, "GlobalConfig", "GroupVoiceMessageQuotaInMegaBytes", 
					            oldQuota.ToString(),
					            ds.GlobalConfigReadOnly[0].GroupVoiceMessageQuotaInMegaBytes.ToString());

				            dmChangeLog.WriteLogEntries();
			            }
			            changed = true;
		            }
                }

                if (changed)
                {
                    if (!ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionMaxDaysNull() && !ds.GlobalConfigReadOnly[0].IsVoiceMessageRetentionDaysNull())
                    {
                        ClassTrace.Trace("SetMaxRetentionDays", $"Update VoiceMessageRetentionMaxDays:{ds.GlobalConfigReadOnly[0].VoiceMessageRetentionMaxDays}, VoiceMessageRetentionDays: {ds.GlobalConfigReadOnly[0].VoiceMessageRetentionDays}");
                    }

	                ClassTrace.Trace("SetMaxRetentionDays", $"Update VoiceMessageMaxQuotaInMegaBytes:{ds.GlobalConfigReadOnly[0].VoiceMessageMaxQuotaInMegaBytes}, VoiceMessageQuotaInMegaBytes: {ds.GlobalConfigReadOnly[0].VoiceMessageQuotaInMegaBytes}");

					ClassTrace.Trace("SetMaxRetentionDays", $"Update RecordingsRetentionMaxDays:{ds.GlobalConfigReadOnly[0].RecordingsRetentionMaxDays}, RecordingsRetentionDays: {ds.GlobalConfigReadOnly[0].RecordingsRetentionDays}");
                    ClassTrace.Trace("SetMaxRetentionDays", $"Update CDRRetentionMaxDays:{ds.GlobalConfigReadOnly[0].CDRRetentionMaxDays}, CDRRetentionDays: {ds.GlobalConfigReadOnly[0].CDRRetentionDays}");
                    // A single update writes all changed columns together.
                    m_DMGlobalConfig.updateDataSetReadOnlySettings(ds);
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("SetMaxRetentionDays", "Failed with: {0}", e.Message);
                ClassTrace.TraceException(e);
            }
        }

        #endregion Internal_methods

        /// <summary>
        /// Marks features enabled for one user in the caller's dictionary. It first applies user
        /// add-on features and then the entries of the user's feature profile. Only keys already
        /// present are changed, and nothing is ever set back to false. Returns the profile name, or
        /// an empty string when the user has no profile.
        /// </summary>
        internal static string FillFeatureList(int userId, ref Dictionary<Guid, TFeature> featureList, out string profileName)
        {
            profileName = string.Empty;
            var featureProfiles = new DMFeatureProfiles();
            var dataset = new DataSetFeatureProfile();
            var addOnFeatures = new AddOnFeatureDataAdapter().GetAddOnFeatures(userId);

            foreach (var feature in addOnFeatures)
            {
                if (featureList.ContainsKey(feature))
                {
                    ClassTrace.TraceInfo("FillFeatureList",
                        $"UserId:{userId} User add on feature enabled: {new Feature(feature).NameLocalized}");
                    featureList[feature].Enabled = true;
                }
            }

            featureProfiles.fillDataSetByUserID(ref dataset, userId,
                DMFeatureProfiles.embeddedSubTables);
            if (dataset.FeatureProfile.Rows.Count > 0)
            {
                var row = (DataSetFeatureProfile.FeatureProfileRow) dataset.FeatureProfile.Rows[0];
                var profileEntries = row.GetFeatureProfileEntryRows();

                foreach (var f in profileEntries)
                {
                    if (featureList.ContainsKey(f.FeatureID))
                    {
                        ClassTrace.TraceInfo("FillFeatureList",
                            $"UserId:{userId} User profile feature enabled: {new Feature(f.FeatureID).NameLocalized}");
                        featureList[f.FeatureID].Enabled = true;
                    }
                }

                // Ulc addon
                if (featureList.ContainsKey(FeatureListBase.SClFeatureVelvodexPlusVisualContacts))
                {
                    ClassTrace.TraceInfo("FillFeatureList", "List contains SClFeatureVelvodexPlusVisualContacts");
                    if (profileEntries.Any(x => x.FeatureID == FeatureListBase.SClFeatureVelvodexPlusDATEV) &&
                        LicensedFeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexPlusDATEV))
                    {
                        ClassTrace.TraceInfo("FillFeatureList", "Profile contains SClFeatureVelvodexPlusDATEV");
                        featureList[FeatureListBase.SClFeatureVelvodexPlusVisualContacts].Enabled = true;
                    }
                    else if (addOnFeatures.Contains(FeatureListBase.SClFeatureVelvodexPlusDATEV))
                    {
                        ClassTrace.TraceInfo("FillFeatureList", "There is an user addon feature SClFeatureVelvodexPlusDATEV");
                        featureList[FeatureListBase.SClFeatureVelvodexPlusVisualContacts].Enabled = true;
                    }
                }
                profileName = row.Name;
            }
            return profileName;
        }

        /// <summary>
        /// Writes the document's tenant domain into global config and the login service when it is
        /// non-empty and differs from the stored one. A change, or a pending BaseUrlNeedsUpdate
        /// flag, triggers an asynchronous tenant info download, which only IpPbx servers act on to
        /// refresh the portal URL.
        /// </summary>
        private void ApplyTenantDomain(LicenseDocument licenseDocument)
        {
            var globalConfigData = new DataSetGlobalConfig();
            m_DMGlobalConfig.fillDataSet(ref globalConfigData);

            var needsSccUrlUpdate = ((int)m_DMGlobalConfig.ReadGlobalConfigItem("CDS", "SCCPortal", "BaseUrlNeedsUpdate", 0, true) > 0);

            if (globalConfigData.GlobalConfig.Count > 0 &&
                !string.IsNullOrEmpty(licenseDocument.TenantDomain) &&
                !globalConfigData.GlobalConfig[0].TenantDomain.Equals(
                    licenseDocument.TenantDomain))
            {
                globalConfigData.GlobalConfig[0].TenantDomain = licenseDocument.TenantDomain;
                m_DMGlobalConfig.updateDataSet(globalConfigData);
                LoginService.TenantDomain = globalConfigData.GlobalConfig[0].TenantDomain;
                needsSccUrlUpdate = true;
                ClassTrace.Trace("ApplyTenantDomain", "New Domain: {0} ", licenseDocument.TenantDomain);
            }
            else
            {
                ClassTrace.TraceInfo("ApplyTenantDomain",
                    $"Domain: {licenseDocument.TenantDomain}, needsSccUrlUpdate = {needsSccUrlUpdate}");
            }

            if (needsSccUrlUpdate)
            {
                StartDownloadTenantInfo(licenseDocument.TenantDomain);
            }
        }

        /// <summary>
        /// Static variant for a federation config. It updates the domain with the same non-empty
        /// and differs rules but never triggers a portal URL refresh.
        /// </summary>
        internal static void ApplyTenantDomain(FederationConfig federationConfig)
        {
            ClassTrace.Trace("ApplyTenantDomain", "Domain: {0}", federationConfig.TenantDomain);
            var dmGlobalConfig = new DMGlobalConfig();
            var globalConfigData = new DataSetGlobalConfig();
            dmGlobalConfig.fillDataSet(ref globalConfigData);

            if (globalConfigData.GlobalConfig.Count > 0 &&
                !string.IsNullOrEmpty(federationConfig.TenantDomain) &&
                !globalConfigData.GlobalConfig[0].TenantDomain.Equals(
                    federationConfig.TenantDomain))
            {
                globalConfigData.GlobalConfig[0].TenantDomain = federationConfig.TenantDomain;
                dmGlobalConfig.updateDataSet(globalConfigData);
                LoginService.TenantDomain = globalConfigData.GlobalConfig[0].TenantDomain;
                ClassTrace.Trace("ApplyTenantDomain", "Domain: {0} Done", federationConfig.TenantDomain);
            }
        }

        /// <summary>
        /// Makes sure the features that must always exist are present after the AllInOne list is
        /// rebuilt. Conferencing, basic functionality, SClFeatureVelvodexSkypeConnector and
        /// federated auth are always licensed, call routing follows the server grant, and the rest
        /// are only added when missing. Because it reads m_ServerAccessGranted, it must run after
        /// the grant is decided.
        /// </summary>
        private void CheckEssentialKeyRelations()
        {
            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureOptionPackVelvodexConference))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureOptionPackVelvodexConference,
                    new Feature(FeatureListBase.SClFeatureOptionPackVelvodexConference, false, false));
                ClassTrace.TraceVerbose("SClFeatureOptionPackVelvodexConference added to list licensed: {0}", "false");
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureConferencing))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureConferencing,
                    new Feature(FeatureListBase.SClFeatureConferencing, false, true));
                ClassTrace.TraceVerbose("SClFeatureConferencing added to list licensed: {0}",
                    m_FeatureList[FeatureListBase.SClFeatureConferencing].Licensed.ToString());
            }
            else
            {
                m_FeatureList[FeatureListBase.SClFeatureConferencing].Licensed = true;
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureCallRouting))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureCallRouting, new Feature(FeatureListBase.SClFeatureCallRouting));
            }

            m_FeatureList[FeatureListBase.SClFeatureCallRouting].Licensed = m_ServerAccessGranted;
            ClassTrace.TraceVerbose("SClFeatureCallRouting added to list licensed: {0}",
                m_FeatureList[FeatureListBase.SClFeatureCallRouting].Licensed.ToString());

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureThirdPartyVelvodexPhone))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureThirdPartyVelvodexPhone, new Feature(FeatureListBase.SClFeatureThirdPartyVelvodexPhone));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexPhoneLORVENIA))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureVelvodexPhoneLORVENIA, new Feature(FeatureListBase.SClFeatureVelvodexPhoneLORVENIA));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexMobile))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureVelvodexMobile, new Feature(FeatureListBase.SClFeatureVelvodexMobile));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureOptionPackVelvodexMonitor))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureOptionPackVelvodexMonitor, new Feature(FeatureListBase.SClFeatureOptionPackVelvodexMonitor));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureOptionPackVelvodexVoicemail))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureOptionPackVelvodexVoicemail, new Feature(FeatureListBase.SClFeatureOptionPackVelvodexVoicemail));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureBasicFunctionality))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureBasicFunctionality,
                    new Feature(FeatureListBase.SClFeatureBasicFunctionality, false, true));
            }
            else
            {
                m_FeatureList[FeatureListBase.SClFeatureBasicFunctionality].Licensed = true;
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureOptionPackLotusNotesAccess))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureOptionPackLotusNotesAccess, new Feature(FeatureListBase.SClFeatureOptionPackLotusNotesAccess));
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SClFeatureVelvodexSkypeConnector))
            {
                m_FeatureList.Add(FeatureListBase.SClFeatureVelvodexSkypeConnector,
                    new Feature(FeatureListBase.SClFeatureVelvodexSkypeConnector, false, true));
            }
            else
            {
                m_FeatureList[FeatureListBase.SClFeatureVelvodexSkypeConnector].Licensed = true;
            }

            if (!m_FeatureList.ContainsKey(FeatureListBase.SCLUserFeatureFederatedAuth))
            {
                m_FeatureList.Add(FeatureListBase.SCLUserFeatureFederatedAuth,
                    new Feature(FeatureListBase.SCLUserFeatureFederatedAuth, true, true));
            }
            else
            {
                m_FeatureList[FeatureListBase.SCLUserFeatureFederatedAuth].Licensed = true;
            }
        }

        internal static bool Initialized
        {
            get { return singelton != null; }
        }

        /// <summary>
        /// Creates and initializes the manager on first access and returns the instance's own list
        /// object, so later flag changes by the manager are visible through the returned reference.
        /// </summary>
        internal static FeatureList LicensedFeatureList
        {
            get
            {
                if (singelton == null)
                {
                    Initialize();
                }

                return singelton.m_FeatureList;
            }
        }

        /// <summary>
        /// Before the manager exists, every read goes to global config and returns the stored type
        /// without caching it.
        /// </summary>
        public static ServerType ServerType
        {
            get
            {
                if (singelton == null)
                {
                    var serverType =
                        (ServerType) new DMGlobalConfig().ReadGlobalConfigItem("Server", "Licensing", "ServerType",
                            0, false);

                    ClassTrace.TraceInfo("ServerType", $"={serverType} (license manager not yet initialized");
                    return serverType;
                }

                ClassTrace.TraceVerbose("ServerType", $"={singelton.m_ServerType}");
                return singelton.m_ServerType;
            }
        }

        /// <summary>
        /// False whenever no instance exists, so callers between Stop and Initialize see an
        /// unlicensed server.
        /// </summary>
        public static bool Licensed
        {
            get { return Initialized && singelton.m_ServerAccessGranted; }
        }

        public static DateTimeOffset? LastRegistration
        {
            get
            {
                if (!Initialized)
                {
                    return null;
                }

                return singelton.m_LastRegistration;
            }
        }

        // quickfix until sdk is removed
        internal static string ServerSerialNumber
        {
            get
            {
                try
                {
                    if (!Initialized)
                    {
                        return ReadServerSerialNumber();
                    }

                    ClassTrace.TraceInfo("ServerSerialNumber", "={0}", singelton._serverSerialNumber);
                    return singelton._serverSerialNumber;
                }
                catch (Exception)
                {
                    ClassTrace.TraceWarning("ServerSerialNumber",
                        "Cannot get server serial number returning empty string");
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Built lazily from the server type and the activation document of the current instance,
        /// if any. Once built it stays cached until Stop clears it or
        /// InitializeFromActivationDocument replaces it, so a value built before activation keeps
        /// the missing activation data until then.
        /// </summary>
        internal static ServerConnectionSettings LicenseServerAddress
        {
            get
            {
                if (_licenseServerAddress == null)
                {
                   _licenseServerAddress = ServerType == ServerType.IpPbx
                        ? ServerConnectionSettings.CreateServerConnectionSettingsPowerCloud(ClassTrace, singelton?._activationDocument)
                        : ServerConnectionSettings.CreateServerConnectionSettingsCloudLicensed(ClassTrace, singelton?._activationDocument);
                }
                return _licenseServerAddress;
            }
            set
            {
                _licenseServerAddress = value;
            }
        }

        /// <summary>
        /// Evaluated on every access from the current instance's activation document; it is
        /// null-safe when no instance exists.
        /// </summary>
        internal static X509Certificate2 ClientCertificate => 
            ServerConnectionSettings.GetClientCertificate(ClassTrace, singelton?._activationDocument);

        /// <summary>
        /// An empty value is reloaded from the persisted setting on each read. The setter is used
        /// by InitializeFromActivationDocument, and Stop sets the field back to null.
        /// </summary>
        public static string InstanceId
        {
            get
            {
                if (string.IsNullOrEmpty(_instanceId))
                {
                    _instanceId = Settings.Default.PowerCloud_InstanceId;
                }
                return _instanceId;
            }
            set { _instanceId = value; }
        }

        private static ServerConnectionSettings _licenseServerAddress = null;

        // quickfix until sdk is removed
        internal static TReportingPeriod[] GetReportingPeriods()
        {
            if (singelton == null)
            {
                LicenseManager.Initialize();
            }

            switch (singelton.m_ServerType)
            {
                case ServerType.AllInOne:
                    return GetMonthlyPeriods();
                default:
                    return singelton._GetReportingPeriods();
            }
        }

        /// <summary>
        /// Fetches the reporting periods registered for this client id through the NetTcp proxy,
        /// creating or re-testing the proxy first. Any failure is traced and answered with the
        /// change-log based monthly periods instead of an error.
        /// </summary>
        private TReportingPeriod[] _GetReportingPeriods()
        {
            ClassTrace.TraceInfo("GetReportingPeriods", "()");
            try
            {
                var clientId = (Guid) m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "ClientID",
                    Guid.Empty,
                    false);

                _initializeReportingProxy();
                var periods = m_ServerRegistrationProxy.GetReportingPeriods(clientId);

                var result = new List<TReportingPeriod>(periods.Length + 1);

                foreach (var p in periods)
                {
                    result.Add(new TReportingPeriod(p));
                }

                return result.ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceWarning("GetReportingPeriods", "Failed with: {0}", e.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                   ClassTrace.TraceException(e);
                }

                return GetMonthlyPeriods();
            }
        }

        /// <summary>
        /// Returns one period per calendar month covered by the change log, each from the first of
        /// a month to the first of the next. Example: entries from the 20th of one month to the 3rd
        /// of the month two later give three periods. Failures are rethrown, unlike the reporting
        /// service path.
        /// </summary>
        private static TReportingPeriod[] GetMonthlyPeriods()
        {
            ClassTrace.TraceInfo("GetMonthlyPeriods", "()");

            try
            {
                DateTime minDate, maxDate;
                var dmLog = new DMChangeLog();
                dmLog.GetMinAndMaxDate(out minDate, out maxDate);

                var minMonth = new DateTime(minDate.Year, minDate.Month, 1);
                var maxMonth = new DateTime(maxDate.Year, maxDate.Month, 1);
                // The upper bound is moved to the first day after the last month so that the
                // loop's exclusive comparison still includes that month.
                maxMonth = maxMonth.AddMonths(1);

                var result = new List<TReportingPeriod>(24);

                for (var month = minMonth; month < maxMonth; month = month.AddMonths(1))
                {
                    var period = new TReportingPeriod(month, month.AddMonths(1));
                    result.Add(period);
                }

                return result.ToArray();
            }
            catch (Exception e)
            {
                ClassTrace.TraceWarning("GetMonthlyPeriods", "Failed with: {0}", e.Message);
                if (ClassTrace.TraceSwitch.TraceVerbose)
                {
                    ClassTrace.TraceException(e);
                }
                throw;
            }
        }

        /// <summary>
        /// Prefers the address received with the last valid registration and otherwise asks the
        /// federation config on every call.
        /// </summary>
        public static string VelvodexRpsAddress
        {
            get
            {
                if (!string.IsNullOrEmpty(_velvodexRps))
                {
                    return _velvodexRps;
                }

                return RemoteStatus.FederationConfig().VelvodexRpsAddress;
            }
        }

        public static string VelvodexCentralizedServices
        {
            get
            {
                if (!string.IsNullOrEmpty(_velvodexCentralizedServices))
                {
                    return _velvodexCentralizedServices;
                }

                return RemoteStatus.FederationConfig()?.VelvodexCentralizedServicesAddress;
            }
        }

        /// <summary>
        /// Uses the ProductVersion of the executing assembly's file, read once and cached for the
        /// process.
        /// </summary>
        public static string GetProductVersion()
        {
            if (String.IsNullOrEmpty(_productVersion))
            {
                _productVersion =
                    FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }

            return _productVersion;
        }

        private static string _instanceId = null;

        #region IpSec

        /// <summary>
        /// Determined once per process: _ownIpAddressSet becomes true after the first attempt even
        /// when no address was found, so a null result is returned from then on. Stop does not
        /// reset these fields.
        /// </summary>
        private static System.Net.IPAddress _ownIpAddress = null;
        private static bool _ownIpAddressSet = false;

        public static System.Net.IPAddress GetOwnIpAddress()
        {
            if (!_ownIpAddressSet)
            {
                var licenseServerAddress = Settings.Default.PowerCloud_LicenseServer;
                if (!string.IsNullOrEmpty(licenseServerAddress))
                {
                    ClassTrace.Trace("GetOwnIpAddress", "Local Address for connecting '{0}'", licenseServerAddress);

                    var address = IpAddressHelper.GetLocalIpAddress(licenseServerAddress);
                    // A loopback result is rejected, so the cached address stays null in that
                    // case.
                    if (!System.Net.IPAddress.IsLoopback(address))
                    {
                        ClassTrace.Trace("GetOwnIpAddress", "Local Address for connecting '{0}' is '{1}'",
                            licenseServerAddress, address);
                        _ownIpAddress = address;
                    }
                    else
                    {
                        ClassTrace.TraceWarning("GetOwnIpAddress",
                            "Local Address for connecting '{0}' is '{1}'. But this is loopback address.",
                            licenseServerAddress, address);
                    }
                }
                else
                {
                    ClassTrace.TraceInfo("GetOwnIpAddress", "No license server address configured");
                }

                _ownIpAddressSet = true;
            }

            return _ownIpAddress;
        }

        #endregion

        /// <summary>
        /// Caches the assembly version, which can differ from the file's product version returned
        /// by GetProductVersion.
        /// </summary>
        internal static string GetVersion()
        {
            if (_version == null)
            {
                _version = Assembly.GetAssembly(typeof(LicenseManager)).GetName().Version.ToString();
            }

            return _version;
        }

        /// <summary>
        /// Sends a usage document at most once per UTC day unless forced. forAccounting is true
        /// only for the first upload of the day, and only such an upload, when successful, advances
        /// LastUpload. Example: a forced second upload on the same day goes out with forAccounting
        /// false and leaves LastUpload unchanged. Cloud and AllInOne add enterprise license
        /// details. Failures are traced only.
        /// </summary>
        internal void UploadUsage(bool force)
        {
            try
            {
                var lastUpload =
                    (DateTime)
                        m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "LastUpload", System.Data.SqlTypes.SqlDateTime.MinValue.Value, false);

                if (lastUpload >= DateTime.UtcNow.Date && !force)
                {
                    ClassTrace.TraceVerbose("UploadUsage", "Usage has been already uploaded today");
                    return;
                }

                var userAdapter = new UserDataAdapter();
                var forAccounting = (lastUpload < DateTime.UtcNow.Date);

                var document = new UsageDocument
                {
                    ForAccounting = forAccounting,
                    InstanceId = InstanceId
	                , MachineHash = RequestDocumentProvider.CreateRequestHash(PbxRegisterApi.BaseAddress)  // 1.16
                    , UsageList = CloudLicenseBroker.Get().GetUsageList()
                    , NumberConfiguredUsers = userAdapter.CountNonServiceUsers()
                    , SystemProperties = HardwareInfo.Get(false).Properties
                };

                if (ServerType == ServerType.Cloud || ServerType == ServerType.AllInOne)
                {
	                AddEnterpriseLicenses(document);
                }

                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.TraceInfo("UploadUsage", 
                        "Found license server version: {0}.{1}.{2}.{3}, Connection confirmed: {4}", 
                        version.Major,
                        version.Minor, 
                        version.Revision, 
                        version.Build, 
                        connected);
                    // Without a connection nothing is sent and LastUpload is not advanced, so the
                    // next call still counts as an accounting upload.
                    if (!connected)
                    {
                        return;
                    }

                    var success = registerPbxApi.UploadUsageDocument(document.ToDocumentDto());

                    if (forAccounting && success)
                    {
                        m_DMGlobalConfig.WriteGlobalConfigItem("Server", "Licensing", "LastUpload", DateTime.UtcNow.Date);
                    }

                    ClassTrace.Trace("UploadUsage", $"Done: {success} (ForAccounting = {forAccounting})");
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UploadUsage", "Failed with " + e.Message);
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Starts a forced reseller download on a pool thread and returns at once; errors are
        /// handled inside DownloadResellerInfo.
        /// </summary>
        public static void StartDownloadResellerInfo()
        {
            if (singelton == null)
            {
                return;
            }
            ClassTrace.Trace("StartDownloadResellerInfo", "()");
            Task.Run(() => singelton.DownloadResellerInfo(true));
        }

        /// <summary>
        /// Starts the tenant info download on a pool thread; it does nothing when no instance
        /// exists.
        /// </summary>
        public static void StartDownloadTenantInfo(string domainName)
        {
            if (singelton == null)
            {
                return;
            }
            ClassTrace.Trace("StartDownloadTenantInfo", "("+domainName+")");
            Task.Run(() => singelton.DownloadTenantInfo(domainName));
        }

        /// <summary>
        /// Cloud and IpPbx only. Downloads reseller info at most once per UTC day unless forced. It
        /// stores the document, caches its values, records the day and notifies the technical
        /// contact. Nothing is recorded when the backend returns null or is unreachable, so the
        /// next call tries again.
        /// </summary>
        internal void DownloadResellerInfo(bool force)
        {
            if (m_ServerType != ServerType.Cloud && m_ServerType != ServerType.IpPbx)
            {
                return;
            }

            ClassTrace.Trace("DownloadResellerInfo", $"(force:  {force})");
            try
            {
                var lastUpload =
                    (DateTime)
                        m_DMGlobalConfig.ReadGlobalConfigItem("Server", "Licensing", "LastResellerInfo", System.Data.SqlTypes.SqlDateTime.MinValue.Value, false);

                if (lastUpload >= DateTime.UtcNow.Date && !force)
                {
                    ClassTrace.Trace("DownloadResellerInfo", $"Reseller info has been already downloaded today: {lastUpload}");
                    return;
                }

                using (var registerPbxApi = new PbxRegisterApi(true))
                {
                    var version = registerPbxApi.GetApiVersion();
                    var connected = registerPbxApi.Connected;
                    ClassTrace.TraceInfo("DownloadResellerInfo", "Found license server version: {0}.{1}.{2}.{3}, Connection confirmed: {4}", 
                        version.Major,
                        version.Minor, 
                        version.Revision, 
                        version.Build, 
                        connected);
                    if (!connected)
                    {
                        return;
                    }
                    var resellerInfo = registerPbxApi.GetOnPremiseResellerInfo(string.Empty);
                    if (resellerInfo != null)
                    {
                        ClassTrace.Trace("DownloadResellerInfo", $"Done force =  {force}");
                        new LicenseDataAdapter().SetResellerInfoDocument(resellerInfo);
                        resellerInfo.CacheValues();
                        m_DMGlobalConfig.WriteGlobalConfigItem("Server", "Licensing", "LastResellerInfo", DateTime.UtcNow.Date);
                        CurrentTechnicalContact.OnResellerInfoUpdated();
                    }
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("UploadUsage", "Failed with " + e.Message);
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// IpPbx only. Looks up tenant info with a wildcard local part on the given domain and,
        /// when a portal URL comes back, stores it as the portal base URL, clears the update flag
        /// and resets the control center configuration. Without a URL the flag stays set, so the
        /// next ApplyTenantDomain tries again.
        /// </summary>
        internal void DownloadTenantInfo(string domainName)
        {
            if (m_ServerType != ServerType.IpPbx)
            {
                return;
            }

            ClassTrace.Trace("DownloadTenantInfo", "()");
            try
            {
                using (var registerPbxApi = new PbxRegisterApi(false))
                {
                    var version = registerPbxApi.GetApiVersion();
                    ClassTrace.TraceInfo("DownloadTenantInfo", "Found license server version: {0}.{1}.{2}.{3}",
                        version.Major, version.Minor, version.Revision, version.Build);

                    var tenantInfo = registerPbxApi.GetUcTenantInfo("*@"+domainName);

                    if ((tenantInfo != null) && !String.IsNullOrEmpty(tenantInfo.AbsoluteUcPortalUrl))
                    {
                        ClassTrace.Trace("DownloadTenantInfo", "TenantInfo downloaded: New SCCPortal BaseUrl: "+tenantInfo.AbsoluteUcPortalUrl);
                        var dmGlobalConfig = new DMGlobalConfig();
                        dmGlobalConfig.WriteGlobalConfigItem("CDS", "SCCPortal", "BaseUrl", tenantInfo.AbsoluteUcPortalUrl);
                        dmGlobalConfig.WriteGlobalConfigItem("CDS", "SCCPortal", "BaseUrlNeedsUpdate", 0);

                        SLoginManager.ResetControlCenterConfiguration();
                    }
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceError("DownloadTenantInfo", "Failed with " + e.Message);
                ClassTrace.TraceException(e);
            }
        }

        /// <summary>
        /// Reads through the instance directly, so it must only be called while the manager is
        /// initialized.
        /// </summary>
        internal static DateTimeOffset? GetLastLicenseDocumentTimestamp()
        {
            return singelton._lastDocumentFrom;
        }

        /// <summary>
        /// Adds the local license details to a usage document. The names and serial come from the
        /// last AllInOne initialization. Enabled features and all licenses are loaded in two
        /// separate try blocks, so one failing keeps the other. A non-zero result code is traced,
        /// but iterating the returned array is still attempted.
        /// </summary>
        internal void AddEnterpriseLicenses(UsageDocument doc)
        {
            doc.LicenseCustomerName = _licenseCustomerName;
            doc.LicenseResellerName = _licenseResellerName;
            doc.LicenseServerSerial = _serverSerialNumber;
            doc.EnterpriseLicenses = new List<EnterpriseLicense>();
            doc.EnterpriseEnabledFeatures = new List<EnterpriseEnabledFeature>();

            try
            {
                var lic = new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);

                TSClEnabledFeature[] serverLicenses = null;
                var result = lic.GetEnabledFeaturesList(ref serverLicenses);

                if (result != 0)
                {
                    ClassTrace.TraceInfo("AddEnterpriseLicenses", "Cannot load enabled features: " + $"{result:X}");
                }

                foreach (var licenseItem in serverLicenses)
                {
                    doc.EnterpriseEnabledFeatures.Add(new EnterpriseEnabledFeature
                    {
                        FeatureId = Guid.Parse(licenseItem.m_GUID),
                        EntryId = licenseItem.m_EntryID,
                        ParentId = licenseItem.m_ParentID
                    });
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceInfo("AddEnterpriseLicenses", "Cannot load enabled features: " + e.Message);
            }

            try
            {
                var lic = new SClLicense(SWConfigDataSharedLib.Config.Config.IpPbxServerAddress);

                TSCl4LicenseInfo[] licenseList = null;
                var result = lic.GetAllLicenses(ref licenseList);

                if (result != 0)
                {
                    ClassTrace.TraceInfo("AddEnterpriseLicenses", "Cannot load license list: " + $"{result:X}");
                }

                foreach (var license in licenseList)
                {
                    doc.EnterpriseLicenses.Add(new EnterpriseLicense
                    {
                        ExpirationDate = license.m_ExpirationDate,
                        Type = (EnterpriseLicenseType)(int)license.m_Type,
                        SerialNumber = license.m_SerialNumber,
                        Evaluation = license.m_bEvaluation > 0,
                        ExpirationDays = license.m_ExpirationDays,
                        ExpiresOnDate = license.m_ExpiresOnDate,
                        FriendlyName = license.m_FriendlyName,
                        LicenseCount = license.m_LicenseCount,
                        LicenseId = license.m_LicenseId,
                        LimitationType = (EnterpriseLicenseLimitType)(int)license.m_LimitationType,
                        Oemid = license.m_OEMID,
                        ProductId = license.m_ProductID,
                        VersionNumber = license.m_VersionNumber
                    });
                }
            }
            catch (Exception e)
            {
                ClassTrace.TraceInfo("AddEnterpriseLicenses", "Cannot load license list: " + e.Message);
            }
        }

        /// <summary>
        /// Requests a new activation through the public activation API using the stored
        /// reactivation code. It is allowed only for IpPbx and AllInOne and needs a stored code. On
        /// success it validates and stores the document with the activation password, clears the
        /// reactivation code and returns the password, which TryLoadActivationDocument then uses to
        /// read the new document. Every other outcome returns null.
        /// </summary>
        public string SendReactivationRequest()
        {
            ClassTrace.Trace("SendReactivationRequest", "Start sending reactivation request");
            try
            {
                if (m_ServerType != ServerType.IpPbx && m_ServerType != ServerType.AllInOne)
                {
                    ClassTrace.TraceError("SendReactivationRequest", $"Wrong server type {m_ServerType}");
                    return null;
                }

                if (string.IsNullOrEmpty(RemoteStatus.GetReactivationCode()))
                {
                    ClassTrace.TraceError("SendReactivationRequest", "No reactivation code available");
                    return null;
                }

                var requestDocumentProvider = new RequestDocumentProvider(new TraceAdapter(ClassTrace));


                var velvodexInstanceId = Settings.Default.VelvodexWareInstanceId;
                if (string.IsNullOrEmpty(velvodexInstanceId))
                {
                    velvodexInstanceId = requestDocumentProvider.CreateLocalInstanceId();
                    Settings.Default.VelvodexWareInstanceId = velvodexInstanceId;
                    Settings.Default.Save();
                }

                var activationPassword = RemoteStatus.GetActivationPassword(ClassTrace, true);
                // The request binds the instance id, activation password, server serial number and
                // reactivation code together; ServerSerialNumber may read the serial from the
                // local license interface when the manager is not initialized.
                var activationRequest = requestDocumentProvider.CreateTrustedRelationActivationRequest(velvodexInstanceId,
                    activationPassword, ServerSerialNumber, RemoteStatus.GetReactivationCode(),
                    GetProductVersion());

                using (var publicActivationApi = new PublicActivationApi())
                {
                    string sourceData;
                    ActivationResultInfo resultInfo;
                    var activationDocument = publicActivationApi.GetActivationDocument(activationRequest, out sourceData, out resultInfo);
                    if (activationDocument != null)
                    {
                        activationDocument.Validate();

                        var licenseDataAdapter = new LicenseDataAdapter();
                        licenseDataAdapter.SetActivationDocument(sourceData, activationPassword);
                        // Clearing the code after a successful reactivation means
                        // TryLoadActivationDocument will not send another reactivation request on
                        // later loads.
                        licenseDataAdapter.SetReactivationCode(null);

                        ClassTrace.Trace("SendReactivationRequest", "Done. InstanceId: " + activationDocument.FenveDorInstanceId);
                        return activationPassword;
                    }
                    else
                    {
                        ClassTrace.TraceError("SendReactivationRequest", "Failed no activation document");
                        return null;
                    }
                }
            }
            catch (AggregateException exception)
            {
                var flatten = exception.Flatten();
                ClassTrace.TraceError("SendReactivationRequest", "Failed: " + flatten.Message);
                ClassTrace.TraceException(flatten);
            }
            catch (Exception exception)
            {
                ClassTrace.TraceError("SendReactivationRequest", "Failed: " + exception.Message);
                ClassTrace.TraceException(exception);
            }

            return null;
        }
    }
}
