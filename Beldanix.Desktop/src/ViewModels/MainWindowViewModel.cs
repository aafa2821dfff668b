/*
 * Drives the main window: shows and auto-hides the alert banner, opens online help, and decides
 * whether the app may shut down. Most behavior is triggered by Prism events from other view
 * models, all handled on the UI thread. AppInitializedEvent opens the startup dialog,
 * AlertRaisedEvent shows an alert, and InProgressEvent sets the flag that blocks closing. Closing
 * runs configuration validation; on failure it opens a dialog whose OK result shuts the app down
 * through CloseWizardDialogCallback.
 */
namespace Beldanix.Desktop.ViewModels;

using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Contracts.Interfaces;
using Contracts.Models;
using CustomControls;
using FluentResults;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using PubSub;
using Serilog;
using Utility;

public class MainWindowViewModel : BindableBase
{
    private readonly IAppSettings appSettings;

    private readonly SubscriptionToken closeMainWindowSubscriptionToken;

    private readonly IDialogService dialogService;

    private readonly ILogger logger;

    private readonly MainWindowCloseEvent mainWindowCloseEvent;

    private readonly IBeldanixEngineValidationCommand beldanixEngineValidationCommand;

    private bool alertIsVisible;

    private string alertMessage;

    private AlertStates alertState;

    private HelpLinkCategory helpLinkCategory = HelpLinkCategory.Default;

    /// <summary>
    /// Each alert gets a fresh timer and the previous one is only disabled, so hiding follows the
    /// latest alert's delay.
    /// </summary>
    private DispatcherTimer hideAlertTimer;

    /// <summary>
    /// Stays null until OnAppInitialized fills it, so help opened before then passes a null
    /// version.
    /// </summary>
    private string productVersion;

    private string title = "Velvodex Connectivity Setup Tool";

    public MainWindowViewModel(
        IBeldanixEngineValidationCommand beldanixEngineValidationCommand,
        IAppSettings appSettings,
        IEventAggregator eventAggregator,
        IDialogService dialogService,
        ILogger logger )
    {
        this.logger = logger;
        this.beldanixEngineValidationCommand = beldanixEngineValidationCommand;
        this.appSettings = appSettings;

        this.CloseAlertCommand = new DelegateCommand( this.CloseAlert );
        this.OnlineHelpCommand = new DelegateCommand( this.OnOpenOnlineHelp );

        this.dialogService = dialogService;

        this.mainWindowCloseEvent = eventAggregator.GetEvent<MainWindowCloseEvent>();
        // Subscribed with a weak reference and its token kept, so CloseWizardDialogCallback can
        // detach this handler before shutting down. The other subscriptions below keep the view
        // model alive.
        this.closeMainWindowSubscriptionToken = this.mainWindowCloseEvent.Subscribe( this.OnMainWindowClosing, ThreadOption.UIThread, false );

        eventAggregator.GetEvent<ResetAndCloseCloseEvent>().Subscribe( this.OnResetAndClose, ThreadOption.UIThread, true );
        eventAggregator.GetEvent<AppInitializedEvent>().Subscribe( this.OnAppInitialized, ThreadOption.UIThread, true );
        eventAggregator.GetEvent<AlertRaisedEvent>().Subscribe( this.OnDisplayAlert, ThreadOption.UIThread, true );
        eventAggregator.GetEvent<CloseAlertEvent>().Subscribe( this.CloseAlert, ThreadOption.UIThread, true );
        eventAggregator.GetEvent<InProgressEvent>().Subscribe( this.OnInProgress, ThreadOption.UIThread, true );
        eventAggregator.GetEvent<HelpLinkCategoryEvent>().Subscribe( this.OnHelpLinkCategory, ThreadOption.UIThread, true );
    }

    /// <summary>
    /// Plain property without change notification. Only OnMainWindowClosing reads it, to refuse
    /// closing while work is in progress.
    /// </summary>
    public bool IsInProgress { get; set; }

    public DelegateCommand CloseAlertCommand { get; }

    public DelegateCommand OnlineHelpCommand { get; }

    public string Title
    {
        get => this.title;
        set => this.SetProperty( ref this.title, value );
    }

    public AlertStates AlertState
    {
        get => this.alertState;
        set => this.SetProperty( ref this.alertState, value );
    }

    public string AlertMessage
    {
        get => this.alertMessage;
        set => this.SetProperty( ref this.alertMessage, value );
    }

    public bool AlertIsVisible
    {
        get => this.alertIsVisible;
        set => this.SetProperty( ref this.alertIsVisible, value );
    }

    private void OnHelpLinkCategory( HelpLinkCategory category )
    {
        this.helpLinkCategory = category;
    }

    private void OnOpenOnlineHelp()
    {
        // Uses the category last published by a view, or Default if none has been published.
        var helpLink = HelpLinkGenerator.GetHelpLink( this.productVersion, this.appSettings.GetConfiguration( ), this.helpLinkCategory );
        this.logger.Verbose( "Open help link: {0}", helpLink );
        Process.Start( helpLink );
    }

    private void OnInProgress( bool isInProgress )
    {
        this.IsInProgress = isInProgress;
    }

    /// <summary>
    /// Closing is refused while work is in progress. Otherwise the BELDANIX configuration is checked
    /// before the remote connector configuration, and the app shuts down only if both pass.
    /// </summary>
    private async void OnMainWindowClosing( )
    {
        this.logger.Information( "OnMainWindowClosing" );

        if ( this.IsInProgress )
        {
            // Uses the short Min delay, so the refusal disappears after 5 seconds (see
            // GetTimespan).
            var payload = new AlertPayload( Resources.Resource.IsInProgress, AlertStates.Error, FadeOutDelay.Min );
            this.OnDisplayAlert( payload );
            return;
        }

        var resultBeldanixConfig = await this.beldanixEngineValidationCommand.ValidateBeldanixConfig( );
        if ( resultBeldanixConfig.IsFailed )
        {
            // BELDANIX failures offer reset-and-close, while remote connector failures only notify. In
            // both cases the app stays open unless the dialog returns OK.
            this.dialogService.ShowResetAndCloseDialog( resultBeldanixConfig, this.CloseWizardDialogCallback );
            return;
        }

        var resultRcConfig = await this.beldanixEngineValidationCommand.ValidateRemoteConnectorConfig( );
        if ( resultRcConfig.IsFailed )
        {
            this.dialogService.ShowNotifyAndCloseDialog( resultRcConfig, this.CloseWizardDialogCallback );
            return;
        }

        this.logger.Information( "Validation succeeded -> CloseWindow" );
        Application.Current.Shutdown( );
    }

    private void OnResetAndClose()
    {
        // Passes a successful result, so the dialog receives no errors.
        this.dialogService.ShowResetAndCloseDialog( Result.Ok(), this.CloseWizardDialogCallback );
    }

    private void OnAppInitialized( )
    {
        this.logger.Information( "OnAppInitialized" );

        var location = Assembly.GetExecutingAssembly().Location;
        var fileVersionInfo = FileVersionInfo.GetVersionInfo( location );
        // Read from the executing assembly's file version info and used later for help links.
        this.productVersion = HelpLinkGenerator.GetProductVersion( fileVersionInfo );

        this.dialogService.ShowStartupDialog( this.StartupDialogCallback );
    }

    /// <summary>
    /// Shared by the reset and notify dialogs. Any result other than OK, such as Cancel, keeps the
    /// app open.
    /// </summary>
    private void CloseWizardDialogCallback( IDialogResult dialogResult )
    {
        if ( dialogResult.Result != ButtonResult.OK )
        {
            return;
        }

        // Unsubscribing before Shutdown keeps OnMainWindowClosing from running validation and
        // opening another dialog for a close event published after the user confirmed.
        this.mainWindowCloseEvent.Unsubscribe( this.closeMainWindowSubscriptionToken );
        Application.Current.Shutdown( );
    }

    private void StartupDialogCallback( IDialogResult dialogResult )
    {
        // The startup dialog signals failure through its InitFailed parameter, and the app shuts
        // down only when that value is true.
        if ( !dialogResult.Parameters.GetValue<bool>( Enums.DialogParams.InitFailed.ToString( ) ) )
        {
            return;
        }

        this.logger.Information( "Could not initialize app -> Shutdown" );
        Application.Current.Shutdown( );
    }

    private async void OnDisplayAlert( AlertPayload errorPayload )
    {
        // An alert already on screen is hidden and the new one waits 500 ms, so the view sees
        // visibility go false and then true instead of an in-place text swap.
        if ( this.AlertIsVisible )
        {
            this.logger.Warning( "Alert already visible -> Skip" );
            this.CloseAlert( );
            await Task.Delay( new TimeSpan( 0, 0, 0, 0, 500 ) );
        }

        this.AlertMessage = errorPayload.Message;
        this.AlertState = errorPayload.AlertState;
        this.AlertIsVisible = true;

        // Stops the previous timer so its Tick cannot hide the new alert early.
        if ( this.hideAlertTimer != null && this.hideAlertTimer.IsEnabled )
        {
            this.hideAlertTimer.IsEnabled = false;
        }

        this.hideAlertTimer = new DispatcherTimer();
        this.hideAlertTimer.Interval = this.GetTimespan( errorPayload.FadeOutDelay );
        this.hideAlertTimer.Tick += this.OnTimerElapsed;
        this.hideAlertTimer.IsEnabled = true;
    }

    /// <summary>
    /// Maps the fade-out delay to 5, 10 or 15 seconds, and unknown values get 10. Every payload
    /// from ErrorMapper uses Medium, so those alerts hide after 10 seconds.
    /// </summary>
    private TimeSpan GetTimespan( FadeOutDelay errorPayloadFadeOutDelay )
    {
        switch ( errorPayloadFadeOutDelay )
        {
            case FadeOutDelay.Min:
                return new TimeSpan( 0, 0, 0, 5 );
            case FadeOutDelay.Medium:
                return new TimeSpan( 0, 0, 0, 10 );
            case FadeOutDelay.Max:
                return new TimeSpan( 0, 0, 0, 15 );
            default:
                return new TimeSpan( 0, 0, 0, 10 );
        }
    }

    /// <summary>
    /// Reached from the close command, CloseAlertEvent, the timer's Tick and OnDisplayAlert. The
    /// timer is stopped so it does not tick again after the alert is gone.
    /// </summary>
    private void CloseAlert()
    {
        if ( this.hideAlertTimer != null && this.hideAlertTimer.IsEnabled )
        {
            this.hideAlertTimer.IsEnabled = false;
        }

        this.AlertIsVisible = false;
    }

    private void OnTimerElapsed( object sender, EventArgs eventArgs )
    {
        this.CloseAlert( );
    }
}
