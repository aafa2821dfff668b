/*
 * Windows service host that connects to the configuration database, opens the SOAP and REST
 * endpoints and starts the background managers. OnStart tunes the thread pool, resolves the
 * connection and ports, and calls StartServices. StartServices has to set the database, the static
 * validators, the timeouts and the authentication managers of WCFHosting before it builds the
 * binding list, because each binding copies the receive timeout when it is created. StopServices
 * stops the hosting and then the managers. Main runs the class under the service control manager
 * or, with a console switch, in the foreground.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using IpPbx.Configuration.Controller.Common;
using IpPbxCDSSharedServiceLib.Services;
using SWConfigDataSharedLib.Config;
using SWConfigDataSharedLib.Tracing;
using RenviLix.ChangeManagement.Interfaces;
using RenviLix.RestServices;
using RenviLix.RestServices.Interfaces;
using RenviLix.Security;
using RenviLix.Security.WCF;
using RenviLix.Server;
using RenviLix.WebServices;
using RenviLix.WebServices.Interfaces;
using RenviLix.WebSockets;
using ServiceBindConfig = IpPbxCDSSharedServiceLib.Services.WCFHosting.ServiceBindConfig;
using AuthentificationType = IpPbxCDSSharedServiceLib.Services.WCFHosting.AuthentificationType;

namespace ConfigDataStoreService
{
    /// <summary>
    /// The configuration data store service: connects to the configuration database, hosts the SOAP facades
    /// (net.tcp, named pipes) and the REST services of RenviLix and starts its background managers.
    /// Ports: TCP and HTTP from the data store's registry key (DBConfig), else 9094 and 9100; the phones' mutual
    /// TLS and plain HTTP ports from the settings HttpPublicPort (9101) and HttpLorveniaPort (9200).
    /// </summary>
    public class ConfigDataStore : ServiceBase
    {
        public const string HostingName = "ConfigDatastore";

        /// <summary>
        /// The key name handed to SDBConnection.FromRegistry when the configuration file has no
        /// connection string.
        /// </summary>
        private const string ConnectionAdditionalKey = "Ippbx ConfigDataStore Configuration";
        /// <summary>
        /// The prefix of every REST path built by Rest, so "login" becomes
        /// "ippbx/client/v1.0/login".
        /// </summary>
        private const string RestPath = "ippbx/client/v1.0/";

        private static readonly STraceInfo ClassTrace = new STraceInfo(TraceModules.CDS_SERVICE, typeof(ConfigDataStore));

        /// <summary>
        /// Null until StartServices builds it. StopServices uses ?. so a stop without a completed
        /// start does not throw here.
        /// </summary>
        private WCFHosting m_WCFHosting;

        public ConfigDataStore()
        {
            // Also passed to FederatedIdentityImporter.Reset at the end of StartServices.
            ServiceName = "IpPbxCDS";
        }

        #region Service bindings

        /// <summary>The Windows login facade (callers authenticated by their Windows account); bHttp also serves it over SOAP/HTTP.</summary>
        public static void AddWcfWindowsLoginServices(List<ServiceBindConfig> bindConfigs, bool bHttp)
        {
            // The receive timeout is read from WCFHosting at call time, so it must be set first,
            // as StartServices does.
            bindConfigs.Add(new ServiceBindConfig(typeof(CLoginWindowsImpl), typeof(ILoginWindows), false, true, bHttp, WCFHosting.tTcpReceiveTimeout)
            {
                AuthentificationType = AuthentificationType.Windows
            });
        }

        /// <summary>The SOAP facades over net.tcp; bHttp also serves them over SOAP/HTTP.</summary>
        public static void AddWCFServices(List<ServiceBindConfig> bindConfigs, bool bHttp)
        {
            // Only the admin facade takes tTcpAdminReceiveTimeout. Both timeouts are set to 30
            // minutes in StartServices.
            bindConfigs.Add(new ServiceBindConfig(typeof(CAdminFacadeImpl), typeof(IAdminFacade), false, true, bHttp, WCFHosting.tTcpAdminReceiveTimeout));
            // Each pair is an implementation type and its contract. All of them share the same
            // flags and the standard receive timeout, so adding a facade needs only one more pair.
            var facades = new[]
            {
                (typeof(CAccessProfileEnumImpl), typeof(IAccessProfileEnum)),
                (typeof(CCallbackFacadeImpl), typeof(ICallbackFacade)),
                (typeof(CEditablePhonebookEnumImpl), typeof(IEditablePhonebookEnum)),
                (typeof(CFaxAdminFacadeImpl), typeof(IFaxAdminFacade)),
                (typeof(CFaxClientFacadeImpl), typeof(IFaxClientFacade)),
                (typeof(CFaxJobEnumImpl), typeof(IFaxJobEnum)),
                (typeof(CFaxPrinterGatewayFacadeImpl), typeof(IFaxPrinterGatewayFacade)),
                (typeof(CFaxServerFacadeImpl), typeof(IFaxServerFacade)),
                (typeof(CFeatureProfileEnumImpl), typeof(IFeatureProfileEnum)),
                (typeof(CFilesFacadeImpl), typeof(IFilesFacade)),
                (typeof(CFirmwareEnumImpl), typeof(IFirmwareEnum)),
                (typeof(CGlobalConfigEnumImpl), typeof(IGlobalConfigEnum)),
                (typeof(CGroupEnumImpl), typeof(IGroupEnum)),
                (typeof(CInternalNumberEnumImpl), typeof(IInternalNumberEnum)),
                (typeof(CIppbxServerFacadeImpl), typeof(IIppbxServerFacade)),
                (typeof(CLocationEnumImpl), typeof(ILocationEnum)),
                (typeof(CLorveniaFacadeImpl), typeof(ILorveniaFacade)),
                (typeof(CPhoneClientFacadeImpl), typeof(IPhoneClientFacade)),
                (typeof(CPortBundleEnumImpl), typeof(IPortBundleEnum)),
                (typeof(CPortManagerFacadeImpl), typeof(IPortManagerFacade)),
                (typeof(CPublicNumberEnumImpl), typeof(IPublicNumberEnum)),
                (typeof(CReportingFacadeImpl), typeof(IReportingFacade)),
                (typeof(CRoleEnumImpl), typeof(IRoleEnum)),
                (typeof(CServerRegistrationFacadeImpl), typeof(IServerRegistrationFacade)),
                (typeof(CUserEnumImpl), typeof(IUserEnum)),
                (typeof(CUserPhoneBookEnumImpl), typeof(IUserPhoneBookEnum)),
            };
            foreach (var (service, contract) in facades)
            {
                bindConfigs.Add(new ServiceBindConfig(service, contract, false, true, bHttp, WCFHosting.tTcpReceiveTimeout));
            }
        }

        /// <summary>
        /// The REST services under ippbx/client/v1.0/ and the push notification socket on httpPort, HTTPS unless
        /// bPlainHttp; the phones' provisioning also over mutual TLS on httpPublicPort and over HTTP on httpLorveniaPort.
        /// </summary>
        public static void AddRestServices(List<ServiceBindConfig> bindConfigs, bool bPlainHttp, int httpPort, int httpPublicPort, int httpLorveniaPort)
        {
            // bHttps applies only to the endpoints on httpPort. The mutual TLS endpoint is always
            // HTTPS and the one on httpLorveniaPort never is.
            bool bHttps = !bPlainHttp;
            bindConfigs.Add(Rest(typeof(LoginService), typeof(ILoginService), "login", httpPort, bHttps, AuthentificationType.Anonymous));
            bindConfigs.Add(Rest(typeof(WindowsLoginService), typeof(IWindowsLoginService), "windowslogin", httpPort, bHttps, AuthentificationType.Windows));
            bindConfigs.Add(Rest(typeof(UserService), typeof(IUserService), "user", httpPort, bHttps, AuthentificationType.Default));
            bindConfigs.Add(Rest(typeof(FileService), typeof(IFileService), "files", httpPort, bHttps, AuthentificationType.Default));
            bindConfigs.Add(Rest(typeof(PhonebookService), typeof(IPhonebookService), "phonebook", httpPort, bHttps, AuthentificationType.Default));
            // Its employees routes at the root (employees/...), where the presence sync (008) reads them.
            bindConfigs.Add(Rest(typeof(PhonebookService), typeof(IPhonebookService), "", httpPort, bHttps, AuthentificationType.Default));
            bindConfigs.Add(Rest(typeof(ConnectorService), typeof(IConnectorService), "connector", httpPort, bHttps, AuthentificationType.Default));
            bindConfigs.Add(Rest(typeof(ServiceConfigService), typeof(IServiceSettingsService), "servicesettings", httpPort, bHttps, AuthentificationType.Default));
            bindConfigs.Add(Rest(typeof(InstanceService), typeof(IInstanceService), "instance", httpPort, bHttps, AuthentificationType.Default));
            // WebSocket is set after Rest builds the config, which makes push notification the
            // only endpoint served as a socket.
            ServiceBindConfig push = Rest(typeof(PushNotificationSubscription), typeof(IPushNotification), "pushnotification", httpPort, bHttps, AuthentificationType.Anonymous);
            push.WebSocket = true;
            bindConfigs.Add(push);
            bindConfigs.Add(Rest(typeof(DeviceLoginService), typeof(IDeviceLogonService), "device/logon", httpPort, bHttps, AuthentificationType.LorveniaInternalWithUserPin));
            bindConfigs.Add(Rest(typeof(DeviceLogoffService), typeof(IDeviceLogoffService), "device/logoff", httpPort, bHttps, AuthentificationType.LorveniaAddressWithPin));
            bindConfigs.Add(Rest(typeof(ProvisioningService), typeof(IProvisioningService), "device", httpPort, bHttps, AuthentificationType.LorveniaAddressWithPin));
            // One provisioning service is reachable three ways. With the defaults these are
            // "device" on 9100 with address and PIN, "device/mtls" on 9101 with the device
            // certificate, and "device" over plain HTTP on 9200 with address and PIN.
            bindConfigs.Add(Rest(typeof(ProvisioningService), typeof(IProvisioningService), "device/mtls", httpPublicPort, true, AuthentificationType.LorveniaCertificate));
            bindConfigs.Add(Rest(typeof(ProvisioningService), typeof(IProvisioningService), "device", httpLorveniaPort, false, AuthentificationType.LorveniaAddressWithPin));
        }

        private static ServiceBindConfig Rest(Type service, Type contract, string path, int port, bool bHttps, AuthentificationType authentication)
        {
            // An empty path gives exactly "ippbx/client/v1.0/", which is the root binding used by
            // the second phonebook endpoint.
            return new ServiceBindConfig(service, contract, RestPath + path, port, bHttps, WCFHosting.tTcpReceiveTimeout) { AuthentificationType = authentication };
        }

        #endregion

        #region Service methods

        protected override void OnStart(string[] args)
        {
            var settings = Properties.Settings.Default;
            ThreadPool.GetMinThreads(out int minWorker, out int minPort);
            // Math.Max only ever raises the minimums. A runtime minimum of 8 with a setting of 50
            // gives 50, and a setting of 4 keeps 8.
            ThreadPool.SetMinThreads(Math.Max(minWorker, settings.MinWorkerThreads), Math.Max(minPort, settings.MinPortCompletionThreads));
            ThreadPool.GetMaxThreads(out int maxWorker, out int maxPort);
            // A maximum setting of zero or below keeps the current maximum. A rejected value
            // leaves the pool unchanged, since SetMaxThreads returns false instead of throwing.
            ThreadPool.SetMaxThreads(settings.MaxWorkerThreads > 0 ? settings.MaxWorkerThreads : maxWorker, settings.MaxPortCompletionThreads > 0 ? settings.MaxPortCompletionThreads : maxPort);

            // Arguments are evaluated left to right, so a connection error throws before any port
            // is read. Registry ports of zero or below fall back, so a TCP port of 0 becomes 9094.
            StartServices(GetConnection(), PortOrDefault(SWConfigDataLib.Config.DBConfig.getTCPPort(), 9094), PortOrDefault(SWConfigDataLib.Config.DBConfig.getHTTPPort(), 9100),
                Setting("HttpPublicPort", 9101), Setting("HttpLorveniaPort", 9200), Setting("RestOverHttp", false));
        }

        protected override void OnStop()
        {
            StopServices();
        }

        /// <summary>Connects to the database, opens the services on the ports and starts the background managers.</summary>
        public void StartServices(SDBConnection connection, int tcpPort, int httpPort, int httpPublicPort, int httpLorveniaPort, bool bRestOverHttp)
        {
            ClassTrace.Trace("Start", "Database {0} on {1}", connection.DBName, connection.DBInstance);
            UseDatabase(connection.ConnectionString(true));
            WCFHosting.ServiceCertificate = EncryptionCertificateProvider.GetDefault();
            WCFHosting.UserNameValidator = new SWCFUserNameValidator();
            WCFHosting.JasonWebTokenValidator = new JasonWebTokenValidator();
            WCFHosting.LorveniaDeviceCertificateValidator = new LorveniaDeviceCertificateValidator();
            // Both timeouts must be set before the bindings below are built, because each
            // ServiceBindConfig copies the value when it is constructed.
            WCFHosting.tTcpAdminReceiveTimeout = TimeSpan.FromMinutes(30);
            WCFHosting.tTcpReceiveTimeout = TimeSpan.FromMinutes(30);
            // SetAuthenticationManagers is kept as a separate non-inlined method. This way the JIT
            // resolves the types it names only when that branch actually runs it. Otherwise only
            // the device authentication delegate is set.
            if (WCFHosting.HasServiceAuthenticationManager)
            {
                SetAuthenticationManagers();
            }
            else
            {
                WCFHosting.DeviceAuthentication = LorveniaAuthentication.Authenticate;
            }

            LoadSettingsSync.GetWSLibSettings();

            SPerformanceCounterManager.Setup(SPerformanceCounterManager.PerformanceCounterCategory.Global);
            SPerformanceCounterManager.Setup(SPerformanceCounterManager.PerformanceCounterCategory.Local);

            // The 47 bindings added below fit within this initial capacity, and the list grows
            // past it if more are added.
            var bindConfigs = new List<ServiceBindConfig>(60);
            // With bHttp false here, none of the SOAP facades is also served over SOAP/HTTP.
            AddWcfWindowsLoginServices(bindConfigs, false);
            bindConfigs.Add(new ServiceBindConfig(typeof(CSetupFacadeImpl), typeof(ISetupFacade), false, true, false, WCFHosting.tTcpReceiveTimeout));
            bindConfigs.Add(new ServiceBindConfig(typeof(CLoginImpl), typeof(ILogin), false, true, false, WCFHosting.tTcpReceiveTimeout));
            // ILogin is bound a second time with named-pipe authentication, so one implementation
            // serves both kinds of caller.
            bindConfigs.Add(new ServiceBindConfig(typeof(CLoginImpl), typeof(ILogin), false, true, false, WCFHosting.tTcpReceiveTimeout) { AuthentificationType = AuthentificationType.NamedPipes });
            bindConfigs.Add(new ServiceBindConfig(typeof(RenviLix.PresMgr.WCFPresenceManagerFacadeImpl), typeof(IpPbxCDSSharedServiceLib.CDS.IWCFPresenceManagerFacade), true, false, false, WCFHosting.tTcpReceiveTimeout));
            AddWCFServices(bindConfigs, false);
            AddRestServices(bindConfigs, bRestOverHttp, httpPort, httpPublicPort, httpLorveniaPort);

            // The hosting is built from an array copied out of the list, so bindings added to the
            // list afterwards would not be served.
            m_WCFHosting = new WCFHosting(bindConfigs.ToArray(), HostingName, tcpPort, 8084);
            m_WCFHosting.Start(false);

            try
            {
                // A failure here is logged and startup goes on. An exception from any other step
                // ends StartServices and so OnStart.
                PushNotificationEndpoint.Start();
            }
            catch (Exception ex)
            {
                ClassTrace.TraceError("Starting PushNotificationEndpoint failed!");
                ClassTrace.TraceException(ex);
            }

            RenviLix.ChangeManagement.ChangeManager.Start();
            // Hands what the services queue for the presence manager (e.g. reg-less presence publications) on to it.
            RenviLix.Server.SyncManager.SyncManager.Start();
            RenviLix.Server.PresMgrManager.PresMgrAPIManager.Start();
            CallDetailRecords.Start();
            FileUploadManager.Start();
            BlobManager.Start(Properties.Settings.Default.UseMigratedBlob);
            UserFileQuotas.Get().LoadAll();
            RenviLix.Async.CallEntryManager.Start();
            RenviLix.Server.SystemPhones.Provisioning.OnServiceStart();
            BlobManager.OnServiceStart();
            RenviLix.Security.Certificates.RemoteConnectorCertificates.Start(false);
            DBMaintenanceManager.Init(RenviLix.WSConfig.GetMaintenanceConnection());
            RenviLix.Server.VoiceTranscriptions.VoiceTranscriptions.Instance.OnStart();
            RenviLix.Server.UserSync.FederatedIdentityImporter.Reset(ServiceName, true, false);
            ClassTrace.Trace("Start", "Started");
        }

        /// <summary>
        /// No step is guarded, so an exception from one Stop call skips every call after it.
        /// </summary>
        public void StopServices()
        {
            // ?. also covers a start that failed before the hosting was built.
            m_WCFHosting?.Stop();
            FileUploadManager.Stop();
            BlobManager.Stop();
            RenviLix.Async.CallEntryManager.Stop();
            CallDetailRecords.Stop();
            RenviLix.Server.PresMgrManager.PresMgrAPIManager.Stop();
            RenviLix.Server.SystemPhones.OpnVpnProvisioning.Stop();
            RenviLix.Security.Certificates.RemoteConnectorCertificates.OnStop();
            DBMaintenanceManager.Deinit();
            RenviLix.Server.VoiceTranscriptions.VoiceTranscriptions.Instance.OnStop();
            RenviLix.ChangeManagement.ChangeManager.Stop();
            RenviLix.Server.SyncManager.SyncManager.Stop();
            PushNotificationEndpoint.Stop();
            ClassTrace.Trace("Stop", "Stopped");
        }

        /// <summary>Points the data managers and controllers at the database (a .db file selects the SQLite stand-in).</summary>
        private static void UseDatabase(string connectionString)
        {
            // For any connection string not selected here, the DBConfig provider factory and
            // identity SQL are left unchanged.
            if (SqlServerOnSqlite.SqliteDatabase.Selects(connectionString))
            {
                SqlServerOnSqlite.SqliteDatabase.Install(connectionString);
                SWConfigDataLib.Config.DBConfig.ProviderFactory = SqlServerOnSqlite.Factory.Instance;
                SWConfigDataLib.Config.DBConfig.IdentitySql = SqlServerOnSqlite.SqliteDatabase.IdentitySql;
            }
            // Three separate holders keep the connection string, and each one is set from the same
            // value.
            ConnectionManager.SetConnectionString(connectionString);
            IpPbx.Web.Controller.Common.ConnectionManager.SetConnectionString(connectionString);
            SWConfigDataLib.Config.DBConfig.setDBConnectionString(connectionString);
        }

        /// <summary>The authentication managers, where WCF has them (not on Mono: this method would not compile there).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetAuthenticationManagers()
        {
            WCFHosting.ServiceAuthenticationManager = new WebServiceAuthenticationManager();
            WCFHosting.LorveniaAddressWithPinAuthenticationManager = new LorveniaProvisioningAuthenticationManager();
            WCFHosting.LorveniaCertificateAuthenticationManager = new LorveniaProvisioningCertificateAuthenticationManager();
            WCFHosting.LorveniaInternalWithUserPinAuthenticationManager = new LorveniaDeviceAuthenticationManager();
            WCFHosting.NamedPipesAuthenticationManager = new NamedPipesAuthenticationManager();
        }

        /// <summary>The connection string "ConfigDataStore" of the configuration file, else the one the setup stored in the registry.</summary>
        private static SDBConnection GetConnection()
        {
            // A missing entry gives null through ?., and null or empty both fall back to the
            // registry.
            string configured = ConfigurationManager.ConnectionStrings["ConfigDataStore"]?.ConnectionString;
            return string.IsNullOrEmpty(configured)
                ? SDBConnection.FromRegistry(ConnectionAdditionalKey, SDBConnection.ConnectionType.Sql)
                : new SDBConnection(configured);
        }

        /// <summary>
        /// Zero and negative values select the default, so -1 for the HTTP port gives 9100.
        /// </summary>
        private static int PortOrDefault(int value, int defaultValue) => value > 0 ? value : defaultValue;

        private static T Setting<T>(string name, T defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            // The value is converted with Convert.ChangeType, so "9101" becomes the int 9101 and
            // "true" becomes true. A value that cannot be parsed, such as "abc" for a port, throws
            // and ends OnStart.
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }

        #endregion

        /// <summary>
        /// Runs the service; with /console (or -console) it runs in the console until Ctrl+C, as the
        /// service control manager would start and stop it.
        /// </summary>
        public static int Main(string[] args)
        {
            var service = new ConfigDataStore();
            // The switch is matched case-insensitively in either spelling. Without it,
            // ServiceBase.Run is used, which only works when the service control manager starts
            // the process.
            if (Array.Exists(args, a => a.Equals("/console", StringComparison.OrdinalIgnoreCase) || a.Equals("-console", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    service.OnStart(args);
                }
                catch (Exception ex)
                {
                    ClassTrace.TraceError("Main", "Start failed: {0}", ex.Message);
                    ClassTrace.TraceException(ex);
                    Console.Error.WriteLine("Start failed: " + ex);
                    Environment.Exit(1); // the services opened before the failure would keep the process running
                    return 1;
                }
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the event keeps Ctrl+C from ending the process, so the main
                    // thread can return from WaitOne and run OnStop.
                    e.Cancel = true;
                    stop.Set();
                };
                Console.WriteLine("The configuration data store runs; Ctrl+C stops it.");
                stop.WaitOne();
                // OnStop runs StopServices, the same shutdown the service control manager would
                // trigger.
                service.OnStop();
                return 0;
            }
            // Run blocks until the service control manager stops the service.
            Run(service);
            return 0;
        }
    }
}
