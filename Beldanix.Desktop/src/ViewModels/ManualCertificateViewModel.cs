/*
 * Wizard step for installing a client certificate from a .pfx file chosen by the user. Selecting a
 * file checks whether it needs a password, asks for one through a dialog if so, reads and
 * validates the certificate, and shows its details in the nested ManualCertRegion. Installation
 * then runs asynchronously. While it runs, selecting, installing and moving back or forward are
 * refused by their checks, and moving on to RemoteConnectorAccess is allowed only after a
 * successful install. Failures are reported through ShowErrorAlert and, during selection, clear
 * the previous choice.
 */
namespace Beldanix.Desktop.ViewModels;

using System.IO;
using System.Security;
using Contracts.Interfaces;
using Contracts.Models;
using Enums;
using FluentResults;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using PubSub;
using Utility;

public sealed class ManualCertificateViewModel : BaseViewModel, IManualCertificateViewModel
{
    private readonly IBeldanixCertificateCommand certificateCommand;

    private readonly IDialogService dialogService;

    private readonly IRegionManager regionManager;

    private readonly IWindowsApi windowsApi;

    /// <summary>
    /// Set only by SelectCertificateFile and cleared by ResetCertificateProperties. The password
    /// check, reading, validation and installation all use this file.
    /// </summary>
    private FileInfo certificateFile;

    private CertificateInfo certificateInfo;

    private bool certificateSuccessfullyInstalled;

    private bool certificateSuccessfulSelected;

    private bool installCertificateInProgress;

    public ManualCertificateViewModel(
        IRegionManager regionManager,
        IEventAggregator eventAggregator,
        IBeldanixCertificateCommand certificateCommand,
        IWindowsApi windowsApi,
        IDialogService dialogService ):
        base( regionManager, eventAggregator )
    {
        this.regionManager = regionManager;
        this.certificateCommand = certificateCommand;
        this.windowsApi = windowsApi;
        this.dialogService = dialogService;

        this.SelectCertCommand = new DelegateCommand( this.SelectCertificate, this.CanSelectCertificate );
        this.InstallCertificateCommand = new DelegateCommand( this.OnInstallCertificate, this.CanInstallCertificate );
    }

    /// <summary>
    /// Null both for a file without a password and after the password dialog is cancelled.
    /// SelectCertificate treats null after the dialog as the cancel signal.
    /// </summary>
    public SecureString CertPassword { get; set; }

    public override Views FollowUpView => Views.RemoteConnectorAccess;

    public override Views? CurrentNavigationView => Views.ManualCertificate;

    public DelegateCommand SelectCertCommand { get; }

    public DelegateCommand InstallCertificateCommand { get; }

    public bool InstallCertificateInProgress
    {
        get => this.installCertificateInProgress;
        // CanInstallCertificate, CanSelectCertificate, CanMoveNext and CanMoveBack all read this
        // flag, so each command's state is refreshed after every change.
        set
        {
            this.SendIsInProgress( value );
            this.SetProperty( ref this.installCertificateInProgress, value );
            this.MoveNextCommand.RaiseCanExecuteChanged();
            this.MoveBackCommand.RaiseCanExecuteChanged();
            this.InstallCertificateCommand.RaiseCanExecuteChanged();
            this.SelectCertCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CertificateSuccessfullyInstalled
    {
        get => this.certificateSuccessfullyInstalled;
        // CanMoveNext depends on this value, so MoveNextCommand is refreshed on each set.
        set
        {
            this.SetProperty( ref this.certificateSuccessfullyInstalled, value );
            this.MoveNextCommand.RaiseCanExecuteChanged();

            if ( value )
            {
                this.OnStyleChangeRequested( nameof(this.CertificateSuccessfullyInstalled), false );
            }
            else
            {
                this.OnStyleChangeRequested( nameof(this.CertificateSuccessfullyInstalled) );
            }
        }
    }

    public bool CertificateSuccessfulSelected
    {
        get => this.certificateSuccessfulSelected;
        // Enables InstallCertificateCommand through CanInstallCertificate once a certificate has
        // been read and accepted.
        set
        {
            this.SetProperty( ref this.certificateSuccessfulSelected, value );
            this.InstallCertificateCommand.RaiseCanExecuteChanged();

            if ( value )
            {
                this.OnStyleChangeRequested( nameof(this.CertificateSuccessfulSelected), false );
            }
            else
            {
                this.OnStyleChangeRequested( nameof(this.CertificateSuccessfulSelected) );
            }
        }
    }

    public override void OnViewLoaded( )
    {
        this.EventAggregator.GetEvent<HelpLinkCategoryEvent>().Publish( HelpLinkCategory.CertificateConfiguration );
    }

    public override void OnNavigatedFrom( NavigationContext navigationContext )
    {
        base.OnNavigatedFrom( navigationContext );
        // Removes the nested certificate region when leaving this step, after the base handling.
        this.regionManager.Regions.Remove( Regions.ManualCertRegion.ToString() );
    }

    public override bool CanMoveNext()
    {
        return this.CertificateSuccessfullyInstalled && !this.InstallCertificateInProgress;
    }

    public override bool CanMoveBack()
    {
        return !this.InstallCertificateInProgress;
    }

    /// <summary>
    /// Resetting first means a cancelled or failed new selection never leaves an earlier
    /// certificate installable.
    /// </summary>
    private void SelectCertificate( )
    {
        this.ResetCertificateProperties();

        if ( !this.SelectCertificateFile( ) )
        {
            this.ResetCertificateProperties();
            return;
        }

        // Properties were reset above, so on failure here nothing is selected and only the error
        // is reported.
        var isCertificatePasswordProtected = this.windowsApi.IsCertificatePasswordProtected( this.certificateFile );
        if ( isCertificatePasswordProtected.IsFailed )
        {
            this.ShowErrorAlert( isCertificatePasswordProtected.ToResult() );
            return;
        }

        if ( isCertificatePasswordProtected.Value )
        {
            this.ShowPasswordDialog();
            // Relies on PasswordDialogCallback having run by the time ShowPasswordDialog returns.
            // A cancelled dialog leaves the password null and stops selection here.
            if ( this.CertPassword is null )
            {
                return;
            }
        }

        // Reached with a null password for files that need none.
        if ( !this.RetrieveCertificate() )
        {
            this.ResetCertificateProperties();
        }
        else
        {
            this.CertificateSuccessfulSelected = true;
            this.DisplayCertificateInRegion();
        }
    }

    private void ShowPasswordDialog()
    {
        this.dialogService.ShowPasswordDialog( this.certificateFile, this.PasswordDialogCallback );
    }

    /// <summary>
    /// Any result other than OK clears the whole selection, not just the password.
    /// </summary>
    private void PasswordDialogCallback( IDialogResult dialogResult )
    {
        if ( dialogResult.Result != ButtonResult.OK )
        {
            this.ResetCertificateProperties();
            return;
        }

        this.CertPassword = dialogResult.Parameters.GetValue<SecureString>( Enums.DialogParams.Password.ToString() );
    }

    /// <summary>
    /// Returns true for a valid certificate and also for one that is almost expired, which is
    /// accepted after a warning. Example: an expired certificate maps to CertificateExpired,
    /// reports an error and returns false, so SelectCertificate resets everything. A failed
    /// validation call also returns false, with its own errors reported.
    /// </summary>
    private bool RetrieveCertificate()
    {
        this.CloseAlert();

        var getCertificateResult = this.certificateCommand.GetCertificateInfoFromFile( this.certificateFile, this.CertPassword );
        if ( getCertificateResult.IsFailed )
        {
            this.ShowErrorAlert( getCertificateResult.ToResult() );
            return false;
        }

        // Stored before validation, so a certificate that fails validation is still held until
        // SelectCertificate resets it.
        this.certificateInfo = getCertificateResult.Value;

        var res = this.windowsApi.IsCertificateValid( this.certificateFile, this.CertPassword );

        if ( res.IsSuccess && res.Value == CertificateValidationResult.Ok )
        {
            return true;
        }

        var almostExpired = res.IsSuccess && res.Value == CertificateValidationResult.CertificateAlmostExpired;
        var errorResult = ErrorMapper.MapValidationResultToError( res );
        this.ShowErrorAlert( errorResult );
        return almostExpired;
    }

    private void DisplayCertificateInRegion()
    {
        var parameters = new NavigationParameters
        {
            { NavigationParameterKey.CertificateInfo.ToString(), this.certificateInfo },
        };
        // Passes the parsed CertificateInfo to the CertificateDisplay view inside
        // ManualCertRegion.
        this.regionManager.RequestNavigate( Regions.ManualCertRegion.ToString(), Views.CertificateDisplay.ToString(), parameters );
    }

    private void ResetCertificateProperties()
    {
        // The region indexer requires ManualCertRegion to be registered whenever selection runs.
        this.regionManager.Regions[Regions.ManualCertRegion.ToString()].RemoveAll();

        this.certificateFile = null;
        this.certificateInfo = null;
        this.CertPassword = null;
        this.CertificateSuccessfulSelected = false;
        this.CertificateSuccessfullyInstalled = false;
    }

    private bool SelectCertificateFile()
    {
        var openFileDialog = new OpenFileDialog();
        openFileDialog.Multiselect = false;
        openFileDialog.Filter = "Certificates|*.pfx";

        // ShowDialog returns a nullable bool, and the pattern treats both false and null as
        // cancel.
        if ( openFileDialog.ShowDialog() is not true )
        {
            return false;
        }

        var fileName = openFileDialog.FileName;
        if ( string.IsNullOrWhiteSpace( fileName ) )
        {
            return false;
        }

        this.certificateFile = new FileInfo( fileName );
        return true;
    }

    private bool CanInstallCertificate()
    {
        return this.CertificateSuccessfulSelected && !this.InstallCertificateInProgress;
    }

    private bool CanSelectCertificate()
    {
        return !this.InstallCertificateInProgress;
    }

    /// <summary>
    /// Sets the installed flag before clearing the in-progress flag. CanMoveNext needs both, so
    /// Next becomes available only after both setters run. On success the new installation states
    /// are published to other listeners; on failure the result's errors go to ShowErrorAlert.
    /// </summary>
    private async void OnInstallCertificate()
    {
        this.CloseAlert();

        this.InstallCertificateInProgress = true;
        var result = await this.certificateCommand.InstallCertificateAsync( this.certificateFile, this.CertPassword );
        this.CertificateSuccessfullyInstalled = result.IsSuccess;
        this.InstallCertificateInProgress = false;

        var updateInstallationStatesEvent = this.EventAggregator.GetEvent<UpdateInstallationStatesEvent>();

        if ( result.IsSuccess )
        {
            updateInstallationStatesEvent.Publish( result.Value.InstallationStates );
        }
        else
        {
            this.ShowErrorAlert( result.ToResult() );
        }
    }
}
