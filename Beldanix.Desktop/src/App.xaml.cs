/*
 * Starts the Prism/DryIoc desktop application and allows only one running instance. OnStartup
 * first checks a named mutex. A later process signals a named auto-reset event and exits. The
 * first process starts a background thread that waits on that event and brings the main window
 * forward on the UI thread. The first instance then sets the resource culture and the Serilog
 * logger before base.OnStartup, from which Prism calls RegisterTypes, CreateShell and finally
 * OnInitialized, where AppInitializedEvent is published; OnExit flushes the logger.
 */
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Beldanix.Adapter.CDSAccess;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Beldanix.Adapter.TaskScheduler;
using Beldanix.Adapter.WindowsApi;
using Beldanix.Contracts.Interfaces;
using Beldanix.Engine;
using Beldanix.Desktop.PubSub;
using Beldanix.Desktop.Resources;
using Beldanix.Desktop.ViewModels;
using Beldanix.Desktop.Views;
using Beldanix.Utility;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using Serilog;
using Serilog.Filters;

namespace Beldanix.Desktop
{
    public partial class App : PrismApplication
    {
        private const string ServiceKeyPhoneBook = "GlobalPhonebook";
        private const string ServiceKeyCds = "CDS";
        private const string ServiceKeyManagementApi = "MgmtApi";
        private const string ServiceKeyScc = "SCC";
        private const string ServiceKeyEmailService = "EmailService";
        /// <summary>
        /// These two strings name system objects shared by every process that opens the same name,
        /// so all instances meant to recognise each other must use identical values.
        /// </summary>
        private const string SingleInstanceMutexGuid = "AB64B751-177B-4416-9B98-1537D15D4DFC";
        private const string FocusEventGuid = "493C2C1C-7083-4DFE-B0F1-F5E2CCBD4F88";

        /// <summary>
        /// Opened under the same name by every instance: later instances set it, and the first
        /// instance waits on it.
        /// </summary>
        private EventWaitHandle focusEventHandle;
        /// <summary>
        /// Kept in a field so the mutex owned by the first instance stays referenced while the
        /// application runs. If it were collected, its handle would close and the next launch would
        /// again count as the first instance.
        /// </summary>
        private Mutex singleInstanceMutex;
        
        /// <summary>
        /// Prism calls this after RegisterTypes, so MainWindow's constructor dependencies (region
        /// manager, event aggregator, IAppSettings) come from the registrations below.
        /// </summary>
        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The engine commands and adapters the command line uses, one instance each.
            containerRegistry.RegisterInstance(Log.Logger);
            containerRegistry.RegisterSingleton<IAppSettings, AppSettingsDesktop>();
            containerRegistry.RegisterSingleton<ILibManagerAccess, LibManagerAccess>();
            containerRegistry.RegisterSingleton<IBeldanixConfiguration, BeldanixConfigurationAdapter>();
            containerRegistry.RegisterSingleton<IWindowsApi, WindowsApi>();
            containerRegistry.RegisterSingleton<IBeldanixTaskScheduler, TaskSchedulerAdapter>();
            containerRegistry.RegisterSingleton<IBeldanixFenveDorDns, FenveDorDnsAdapter>();
            containerRegistry.RegisterSingleton<ICdsNotification, CdsNotificationAdapter>();
            containerRegistry.RegisterSingleton<ICertificateProvisioningProvider, CertificateProvisioningProvider>();
            containerRegistry.RegisterSingleton<IBeldanixValidation, BeldanixValidation>();
            // A relative path from configuration is anchored at the executable's folder; for
            // example, a setting of tools\client.exe becomes <base>\tools\client.exe. An empty or
            // whitespace setting passes null instead, and the second path always points to
            // Beldanix.Cli.exe next to the application.
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var letsEncryptClient = ConfigurationManager.AppSettings["LetsEncryptClientPath"];
            containerRegistry.RegisterInstance<IBeldanixCertificateGenerator>(new LetsEncryptCertificateGenerator(Log.Logger,
                string.IsNullOrWhiteSpace(letsEncryptClient) ? null : Path.Combine(baseDirectory, letsEncryptClient),
                Path.Combine(baseDirectory, "Beldanix.Cli.exe")));
            containerRegistry.RegisterSingleton<IBeldanixEngineGetConfigurationCommand, BeldanixEngineGetConfigurationCommand>();
            containerRegistry.RegisterSingleton<IBeldanixEngineSetConfigurationCommand, BeldanixEngineSetConfigurationCommand>();
            containerRegistry.RegisterSingleton<IBeldanixEngineTaskCommand, BeldanixEngineTaskCommand>();
            containerRegistry.RegisterSingleton<IBeldanixEngineFenveDorDnsCommand, BeldanixEngineFenveDorDnsCommand>();
            containerRegistry.RegisterSingleton<IBeldanixEngineValidationCommand, BeldanixEngineValidationCommand>();
            containerRegistry.RegisterSingleton<IBeldanixEngineRemoteConnectorCommand, BeldanixEngineRemoteConnectorCommand>();
            containerRegistry.RegisterSingleton<IBeldanixCertificateCommand, BeldanixCertificateCommand>();

            // These views are registered for region navigation under their type names, so
            // navigation requests must use those names.
            containerRegistry.RegisterForNavigation<ServerName>();
            containerRegistry.RegisterForNavigation<RemoteConnectorAccess>();
            containerRegistry.RegisterForNavigation<OwnServer>();
            containerRegistry.RegisterForNavigation<VelvodexDNS>();
            containerRegistry.RegisterForNavigation<AutoCertificate>();
            containerRegistry.RegisterForNavigation<ManualCertificate>();
            containerRegistry.RegisterForNavigation<CertificateDisplay>();
            containerRegistry.RegisterForNavigation<Summary>();

            // Each dialog is keyed by the string form of its DialogNames value, so code that shows
            // a dialog must pass that same enum value's ToString().
            containerRegistry.RegisterDialog<ResetAndCloseDialog, ResetAndCloseDialogViewModel>(Enums.DialogNames.ShowResetAndCloseDialog.ToString());
            containerRegistry.RegisterDialog<NotifyAndCloseDialog, NotifyAndCloseDialogViewModel>(Enums.DialogNames.ShowNotifyAndCloseDialog.ToString());
            containerRegistry.RegisterDialog<CertificatePasswordDialog, CertificatePasswordDialogViewModel>(Enums.DialogNames.CertificatePasswordDialog.ToString());
            containerRegistry.RegisterDialog<StartupDialog, StartupDialogViewmodel>(Enums.DialogNames.StartupDialog.ToString());
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            //Die zweite Instanz bringt die erste nach vorn und beendet sich
            if (!IsFirstInstance())
            {
                // This wakes the first instance's listener thread. Returning before base.OnStartup
                // means this process never builds the container or the shell and never configures
                // the logger.
                focusEventHandle.Set();
                Shutdown();
                return;
            }

            //Im Hintergrund die Events zum Bringen dieser Instanz in den Vordergrund überwachen
            StartFocusListener();

            //Standardkultur aus den Einstellungen setzen.
            Resource.Culture = new CultureInfo(Desktop.Properties.Settings.Default.Culture);

            //Serilog RollingFileLogger Konfiguration
            var productName = Desktop.Properties.Settings.Default.ProductName;
            // The logger is configured before base.OnStartup because Prism runs RegisterTypes from
            // there, and RegisterTypes registers whatever Log.Logger holds at that moment.
            // Settings are read from appSettings twice, the second time under the filelogger
            // prefix. Only events that carry an EventLog property also go to the Windows Event Log
            // sink.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.AppSettings()
                .ReadFrom.AppSettings("filelogger")
                .Enrich.WithIpPbxContext()
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(Matching.WithProperty("EventLog"))
                    .WriteTo.EventLog("BELDANIX", productName))
                .CreateLogger();
            //https://github.com/serilog/serilog-sinks-eventlog
            //https://stackoverflow.com/questions/43598529/cant-create-eventlog-on-windows10-for-serilog-eventlog-sink

            base.OnStartup(e);
        }

        /// <summary>
        /// Prism calls this after creating the shell. Publishing after base.OnInitialized lets
        /// anything that subscribed while the shell was built receive the event.
        /// </summary>
        protected override void OnInitialized()
        { 
            base.OnInitialized();
            
            //Neues Event am Event Aggregator fuer Initialization setzen
            Container.Resolve<IEventAggregator>().GetEvent<AppInitializedEvent>().Publish();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.ForContext(GetType()).Information("OnExit");
            // The exit entry is written before CloseAndFlush so it is flushed along with buffered
            // events; after the flush the static logger no longer writes anywhere.
            Log.CloseAndFlush();

            base.OnExit(e);
        }

        private void StartFocusListener()
        {
            // A dedicated thread is used because WaitOne blocks with no timeout; all window work
            // is passed to the dispatcher.
            var listener = new Thread(() =>
            {
                // Without a timeout, WaitOne returns true on each signal, so the loop lasts as
                // long as the process. The auto-reset event releases this thread once per Set and
                // then rearms itself.
                while (focusEventHandle.WaitOne())
                {
                    // BeginInvoke queues the focus work without waiting for it, so the listener
                    // goes back to waiting at once.
                    Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        //Instanz in den Vordergrund bringen
                        var mainWindow = (MainWindow)Current.MainWindow;
                        // MainWindow is still null if a signal arrives before Prism has created
                        // the shell; in that case the request is logged and dropped, not retried.
                        if (mainWindow == null)
                        {
                            Log.ForContext(GetType()).Warning("Failed to focus MainWindow");
                            return;
                        }
                        Log.ForContext(GetType()).Verbose("Focus MainWindow");
                        mainWindow.BringToForeground();
                    }));
                }
            })
            {
                // A background thread does not keep the process alive, so exiting the application
                // ends this otherwise endless loop.
                IsBackground = true
            };
            listener.Start();
        }

        private bool IsFirstInstance()
        {
            // With initiallyOwned true, only the process that actually creates the mutex owns it
            // and gets isFirstInstance true. Later processes open the existing mutex without
            // owning it.
            singleInstanceMutex = new Mutex(true, SingleInstanceMutexGuid, out var isFirstInstance);
            // The event starts unsignalled, so the first instance's listener blocks until a later
            // launch sets it.
            focusEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, FocusEventGuid);

            //Disables the garbage collect which prevents "mutex" from being released in background
            //after garbage collection for mutex and frees it when ill be needed.
            GC.KeepAlive(singleInstanceMutex);

            return isFirstInstance;
        }
    }
}
