/*
 * Drives the step that obtains an automatic certificate. When the view loads it fetches the
 * configured contact email, and every edit to that email is validated. On command it makes three
 * engine calls in strict order: store the email, generate and install a certificate, then read
 * back the certificate details. The sequence stops at the first failed Result, shows an error
 * alert and clears the busy flag. On success the details are shown by navigating a nested region
 * to the certificate display view, and only after that can the user move to the next step.
 */
using FluentResults;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Resources;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using Beldanix.Utility;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class AutoCertificateViewModel : BaseViewModel, INotifyDataErrorInfo,
        IAutoCertificateViewModel
    {
        private readonly IBeldanixCertificateCommand engineCertificateCommand;
        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private readonly IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand;

        /// <summary>
        /// Holds per-property validation errors; HasErrors and GetErrors delegate to it, and its
        /// ErrorsChanged is re-raised by OnErrorChanged as this object's event.
        /// </summary>
        private readonly ErrorsViewModel errorViewModel;

        private readonly IRegionManager regionManager;

        private bool canEnterEmail;
        /// <summary>
        /// Set only after a successful read-back in OnCreateCertificate, then passed to the display
        /// view as a navigation parameter.
        /// </summary>
        private CertificateInfo certificateInfo;
        private bool certificateSuccessfulCreated;
        private string emailAddress;
        private bool installCertificateInProgress;

        public AutoCertificateViewModel(IRegionManager regionManager, IEventAggregator eventAggregator,
            IBeldanixCertificateCommand engineCertificateCommand,
            IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand,
            IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand) : base(
            regionManager, eventAggregator)
        {
            this.regionManager = regionManager;
            this.engineCertificateCommand = engineCertificateCommand;
            this.engineSetConfigurationCommand = engineSetConfigurationCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;

            // Enablement comes from CanCreateCertificate, so every setter that changes its inputs
            // calls RaiseCanExecuteChanged on this command.
            this.CreateCertificateCommand =
                new DelegateCommand(this.OnCreateCertificate, this.CanCreateCertificate);
            this.errorViewModel = new ErrorsViewModel();
            this.errorViewModel.ErrorsChanged += this.OnErrorChanged;

            // Starts editable; the InstallCertificateInProgress setter later keeps this at the
            // opposite of the busy flag.
            this.CanEnterEmail = true;
        }

        public DelegateCommand CreateCertificateCommand { get; }
        /// <summary>
        /// Next leads to the remote connector access step.
        /// </summary>
        public override Views FollowUpView => Views.RemoteConnectorAccess;
        public override Views? CurrentNavigationView => Views.AutoCertificate;

        public bool CanEnterEmail
        {
            get => this.canEnterEmail;
            set => this.SetProperty(ref this.canEnterEmail, value);
        }

        public bool InstallCertificateInProgress
        {
            get => this.installCertificateInProgress;
            set
            {
                // Broadcasts the busy state through the event aggregator before the local value
                // changes.
                this.SendIsInProgress(value);
                this.SetProperty(ref this.installCertificateInProgress, value);
                this.CanEnterEmail = !value;
                // All three commands read this flag in their CanExecute checks, so each must
                // re-query; without these calls the buttons would keep their old enabled state.
                this.CreateCertificateCommand.RaiseCanExecuteChanged();
                this.MoveBackCommand.RaiseCanExecuteChanged();
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public string EmailAddress
        {
            get => this.emailAddress;
            set
            {
                // The old error is cleared first so a corrected address removes the message. An
                // invalid value is still stored, and CanCreateCertificate blocks its use.
                this.errorViewModel.ClearError(nameof(EmailAddress));
                if (!ValidationHelper.IsValidEmailAddress(value))
                    this.errorViewModel.AddError(nameof(EmailAddress),
                        Resource.Error_Validation_Email);
                this.SetProperty(ref this.emailAddress, value);
                this.CreateCertificateCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CertificateSuccessfulCreated
        {
            get => this.certificateSuccessfulCreated;
            set
            {
                // Assigns the field without raising PropertyChanged; the Next button refresh
                // depends on InstallCertificateInProgress being set afterwards.
                this.certificateSuccessfulCreated = value;
                // Only a true value requests the style change; setting false leaves the view's
                // styling untouched.
                if (value)
                    this.OnStyleChangeRequested(nameof(CertificateSuccessfulCreated));
            }
        }

        public bool HasErrors => this.errorViewModel.HasErrors;

        public event System.EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        public IEnumerable GetErrors(string propertyName) => this.errorViewModel.GetErrors(
            propertyName);

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            // Removes the nested certificate region from the region manager when this step is
            // left.
            this.regionManager.Regions.Remove(Regions.AutoCertRegion.ToString());
        }

        /// <summary>
        /// Next stays disabled until a certificate was created and while an installation is
        /// running.
        /// </summary>
        public override bool CanMoveNext() =>
            this.CertificateSuccessfulCreated && !this.InstallCertificateInProgress;

        public override bool CanMoveBack() => !this.InstallCertificateInProgress;

        public override async void OnViewLoaded()
        {
            // The help category is published after the fetch finishes, even when it failed,
            // because FetchConfiguration returns after showing its alert.
            await this.FetchConfiguration();
            this.EventAggregator.GetEvent<PubSub.HelpLinkCategoryEvent>()
                .Publish(HelpLinkCategory.AutoCert);
        }

        /// <summary>
        /// Reads the backing field, which holds the same value as the property; an invalid address
        /// keeps the command disabled.
        /// </summary>
        public bool CanCreateCertificate() =>
            !this.installCertificateInProgress && ValidationHelper.IsValidEmailAddress(
                this.EmailAddress);

        private void OnErrorChanged(object sender, DataErrorsChangedEventArgs e) =>
            this.ErrorsChanged?.Invoke(this, e);

        private async void OnCreateCertificate()
        {
            this.CloseAlert();
            // Clears any certificate display left from an earlier run before starting a new one.
            this.regionManager.Regions[Regions.AutoCertRegion.ToString()].RemoveAll();
            // Locks the email box and the navigation buttons for the whole sequence; each exit
            // path below sets the flag back to false.
            this.InstallCertificateInProgress = true;
            Result setConfigurationResult =
                await this.engineSetConfigurationCommand.SetLetsEncryptEmailAsync(this.EmailAddress);
            if (setConfigurationResult.IsFailed)
            {
                this.ShowErrorAlert(setConfigurationResult);
                this.InstallCertificateInProgress = false;
                return;
            }

            Result generateCertificateResult =
                await this.engineCertificateCommand.GenerateAndInstallCertificateAsync();
            if (generateCertificateResult.IsFailed)
            {
                this.ShowErrorAlert(generateCertificateResult);
                this.InstallCertificateInProgress = false;
                return;
            }

            Result<CertificateInfo> getCertificateInfoResult =
                await this.engineGetConfigurationCommand.GetCertificateInfoAsync();
            if (getCertificateInfoResult.IsFailed)
            {
                // ToResult drops the value so the generic result fits ShowErrorAlert's non-generic
                // parameter.
                this.ShowErrorAlert(getCertificateInfoResult.ToResult());
                this.InstallCertificateInProgress = false;
                return;
            }

            this.certificateInfo = getCertificateInfoResult.Value;
            // The key is the enum member name, which equals the literal that
            // CertificateDisplayViewModel reads.
            NavigationParameters parameters = new NavigationParameters
            {
                { NavigationParameterKey.CertificateInfo.ToString(), this.certificateInfo }
            };

            this.regionManager.RequestNavigate(Regions.AutoCertRegion.ToString(),
                Views.CertificateDisplay.ToString(), parameters);
            // Set before the busy flag clears, so the RaiseCanExecuteChanged in that setter
            // already sees a created certificate and enables Next.
            this.CertificateSuccessfulCreated = true;
            this.InstallCertificateInProgress = false;
        }

        private async Task FetchConfiguration()
        {
            this.CloseAlert();
            Result<BeldanixConfiguration> getConfigurationResult =
                await this.engineGetConfigurationCommand.GetConfigurationAsync();
            if (getConfigurationResult.IsFailed)
            {
                this.ShowErrorAlert(getConfigurationResult.ToResult());
                return;
            }

            // Goes through the setter, so the loaded address is validated and the create command
            // re-evaluated just like a typed one.
            this.EmailAddress = getConfigurationResult.Value.LetsEncryptEmailAddress;
        }
    }
}
