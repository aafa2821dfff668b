/*
 * Drives the DNS registration step of the wizard. The user may enter an own IPv4 address, which is
 * validated through an ErrorsViewModel and exposed via INotifyDataErrorInfo. Requesting an FQDN
 * sets the engine to Auto server naming and Let's Encrypt TLS, registers DNS, saves the returned
 * name and IP, and pre-validates the name. Moving next removes both scheduled tasks and reinstalls
 * the needed ones before navigating on. Two in-progress flags gate the commands and are merged
 * into one busy signal. On load, a stored registration sets DnsRegistrationAvailable, but moving
 * on also needs FqdnSuccessfulRequested, which only a successful request in this view sets.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.CustomControls;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.PubSub;
using Beldanix.Desktop.Resources;
using Beldanix.Utility;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class VelvodexDNSViewModel : BaseViewModel, INotifyDataErrorInfo, IVelvodexDNSViewModel
    {
        private readonly IBeldanixEngineFenveDorDnsCommand engineFenveDorDnsCommand;
        private readonly IBeldanixEngineTaskCommand engineTaskCommand;
        private readonly IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand;
        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private readonly IBeldanixEngineValidationCommand engineValidationCommand;
        /// <summary>
        /// Keeps the per-property validation errors. Its ErrorsChanged event is forwarded with this
        /// view model as the sender, so the bound view sees the errors.
        /// </summary>
        private readonly ErrorsViewModel errorViewModel;
        private bool canCheckUseOwnIp;
        private bool dnsRegistrationAvailable;
        private bool fqdnRequestInProgress;
        private bool fqdnSuccessfulRequested;
        private string ownIP;
        /// <summary>
        /// Starts empty rather than null, so CanCopyFqdn is false until a name is loaded or
        /// registered.
        /// </summary>
        private string registeredFqdn = string.Empty;
        private string registeredIP;
        private bool updateConfigurationInProgress;
        private bool useOwnIP;

        public VelvodexDNSViewModel(
            IRegionManager regionManager,
            IEventAggregator eventAggregator,
            IBeldanixEngineFenveDorDnsCommand engineFenveDorDnsCommand,
            IBeldanixEngineTaskCommand engineTaskCommand,
            IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand,
            IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand,
            IBeldanixEngineValidationCommand engineValidationCommand)
            : base(regionManager, eventAggregator)
        {
            this.engineFenveDorDnsCommand = engineFenveDorDnsCommand;
            this.engineTaskCommand = engineTaskCommand;
            this.engineSetConfigurationCommand = engineSetConfigurationCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            this.engineValidationCommand = engineValidationCommand;
            // Both commands use can-execute predicates. The property setters below call
            // RaiseCanExecuteChanged so the buttons re-evaluate whenever their inputs change.
            RequestFqdnCommand = new DelegateCommand(OnRequestFqdn, CanRequestFqdn);
            CopyFqdnCommand = new DelegateCommand(OnCopyFqdn, CanCopyFqdn);
            errorViewModel = new ErrorsViewModel();
            errorViewModel.ErrorsChanged += OnErrorChanged;
            CanCheckUseOwnIp = true;
        }

        public string RegisteredFqdn
        {
            get => registeredFqdn;
            set
            {
                SetProperty(ref registeredFqdn, value);
                MoveNextCommand.RaiseCanExecuteChanged();
                CopyFqdnCommand.RaiseCanExecuteChanged();
            }
        }

        public bool FqdnRequestInProgress
        {
            get => fqdnRequestInProgress;
            set
            {
                // Sends the OR of both flags, so finishing one operation does not report idle
                // while the other still runs. For example, with UpdateConfigurationInProgress
                // true, setting this to false still sends true. It runs before SetProperty, so it
                // uses the incoming value for this flag.
                SendIsInProgress(value || UpdateConfigurationInProgress);
                SetProperty(ref fqdnRequestInProgress, value);
                // The own-IP checkbox is locked while a request runs, so the option cannot change
                // in the middle of a registration.
                CanCheckUseOwnIp = !value;
                MoveNextCommand.RaiseCanExecuteChanged();
                MoveBackCommand.RaiseCanExecuteChanged();
                RequestFqdnCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CanCheckUseOwnIp
        {
            get => canCheckUseOwnIp;
            set => SetProperty(ref canCheckUseOwnIp, value);
        }

        public bool UseOwnIP
        {
            get => useOwnIP;
            set
            {
                SetProperty(ref useOwnIP, value);
                // Unchecking empties OwnIP through its setter, which re-validates. The ClearError
                // after it removes any error the empty value raised, so a hidden field leaves no
                // error behind.
                if (!value)
                {
                    OwnIP = string.Empty;
                    errorViewModel.ClearError(nameof(OwnIP));
                }

                RequestFqdnCommand.RaiseCanExecuteChanged();
            }
        }

        public string OwnIP
        {
            get => ownIP;
            set
            {
                // The error is cleared and then re-added, so OwnIP carries at most this one IPv4
                // error. The value is stored even when invalid, and CanRequestFqdn checks validity
                // again itself.
                errorViewModel.ClearError(nameof(OwnIP));
                if (!ValidationHelper.IsValidIpV4Address(value))
                {
                    errorViewModel.AddError(nameof(OwnIP), Resource.Error_Validation_IpV4);
                }

                SetProperty(ref ownIP, value);
                RequestFqdnCommand.RaiseCanExecuteChanged();
            }
        }

        public string RegisteredIP
        {
            get => registeredIP;
            set
            {
                SetProperty(ref registeredIP, value);
                RequestFqdnCommand.RaiseCanExecuteChanged();
            }
        }

        public bool UpdateConfigurationInProgress
        {
            get => updateConfigurationInProgress;
            set
            {
                // Mirrors FqdnRequestInProgress: the busy signal combines the incoming value with
                // the other flag.
                SendIsInProgress(value || FqdnRequestInProgress);
                SetProperty(ref updateConfigurationInProgress, value);
                MoveBackCommand.RaiseCanExecuteChanged();
                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        public override Views FollowUpView => Views.AutoCertificate;

        public override Views? CurrentNavigationView => Views.VelvodexDNS;

        public DelegateCommand RequestFqdnCommand { get; }

        public DelegateCommand CopyFqdnCommand { get; }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            return errorViewModel.GetErrors(propertyName);
        }

        public bool HasErrors => errorViewModel.HasErrors;

        public bool FqdnSuccessfulRequested
        {
            get => fqdnSuccessfulRequested;
            set
            {
                // When set to true, the base view model is asked to update the style keyed by this
                // property's name.
                fqdnSuccessfulRequested = value;
                if (value)
                {
                    OnStyleChangeRequested(nameof(FqdnSuccessfulRequested), false);
                }
            }
        }

        public bool DnsRegistrationAvailable
        {
            get => dnsRegistrationAvailable;
            set
            {
                SetProperty(ref dnsRegistrationAvailable, value);
                if (value)
                {
                    OnStyleChangeRequested(nameof(DnsRegistrationAvailable), false);
                }
            }
        }

        public override bool CanMoveNext()
        {
            // All four must hold. For example, after a successful request (registration available,
            // request succeeded), next stays disabled while the scheduled-task update in MoveNext
            // runs.
            return DnsRegistrationAvailable && FqdnSuccessfulRequested && !FqdnRequestInProgress && !UpdateConfigurationInProgress;
        }

        public override bool CanMoveBack()
        {
            return !FqdnRequestInProgress && !UpdateConfigurationInProgress;
        }

        public bool CanRequestFqdn()
        {
            // With UseOwnIP false, only a running request disables the command. With UseOwnIP
            // true, an OwnIP that fails IsValidIpV4Address also disables it.
            return (!UseOwnIP || ValidationHelper.IsValidIpV4Address(OwnIP)) && !FqdnRequestInProgress;
        }

        public bool CanCopyFqdn()
        {
            return !string.IsNullOrWhiteSpace(RegisteredFqdn);
        }

        public override async void MoveNext()
        {
            // Tasks are removed first and then recreated. Any failure resets the flag and stays on
            // this view, and base.MoveNext runs only after both steps succeed.
            UpdateConfigurationInProgress = true;
            var result = await RemoveScheduledTasks();
            if (!result)
            {
                UpdateConfigurationInProgress = false;
                return;
            }

            result = await CreateScheduledTask();
            if (!result)
            {
                UpdateConfigurationInProgress = false;
                return;
            }

            UpdateConfigurationInProgress = false;
            base.MoveNext();
        }

        public override async void OnViewLoaded()
        {
            await FetchConfiguration();
            EventAggregator.GetEvent<HelpLinkCategoryEvent>().Publish(HelpLinkCategory.VelvodexDNS);
        }

        private void OnErrorChanged(object sender, DataErrorsChangedEventArgs e)
        {
            ErrorsChanged?.Invoke(this, e);
        }

        private async void OnRequestFqdn()
        {
            // Clears any earlier alert so only errors from this request are shown.
            CloseAlert();

            FqdnRequestInProgress = true;
            // Reset at the start, so CanMoveNext is false during the request and stays false after
            // any failure below.
            FqdnSuccessfulRequested = false;

            // The steps run in order, and each failure resets the in-progress flag and returns.
            // Settings already applied stay applied; for example, server name mode may be Auto
            // even though the TLS step failed.
            var setServernameResult =
                await engineSetConfigurationCommand.SetServernameModeAsync(ServernameMode.Auto);

            if (setServernameResult.IsFailed)
            {
                ShowErrorAlert(setServernameResult);

                FqdnRequestInProgress = false;
                return;
            }

            var setTlsResult =
                await engineSetConfigurationCommand.SetTlsModeAsync(CertificateMode.Letsencrypt);

            if (setTlsResult.IsFailed)
            {
                ShowErrorAlert(setTlsResult);

                FqdnRequestInProgress = false;
                return;
            }

            // An empty string is passed when no own IP is used.
            var option = UseOwnIP ? OwnIP : string.Empty;
            var requestResult = await engineFenveDorDnsCommand.RegisterDnsAsync(option);
            if (requestResult.IsFailed)
            {
                ShowErrorAlert(requestResult.ToResult());
                FqdnRequestInProgress = false;
                return;
            }

            var setDnsResult =
                await engineSetConfigurationCommand.SetDnsInfoAsync(requestResult.Value.Servername, requestResult.Value.PublicIpAddress);

            if (setDnsResult.IsFailed)
            {
                ShowErrorAlert(setDnsResult);
                FqdnRequestInProgress = false;
                return;
            }

            // The displayed name and IP are updated only after the engine has saved them.
            RegisteredFqdn = requestResult.Value.Servername;
            RegisteredIP = requestResult.Value.PublicIpAddress;

            // There are scenarios when Let's Encrypt will cache error info. New FQDN will not work in such cases.
            var prevalidationResult = engineValidationCommand.PreValidateFqdn(RegisteredFqdn);

            // A failed pre-validation only shows an alert. The request still counts as successful
            // below, so moving next stays possible.
            if (prevalidationResult.IsFailed)
            {
                ShowErrorAlert(prevalidationResult);
            }

            FqdnSuccessfulRequested = true;
            DnsRegistrationAvailable = true;
            FqdnRequestInProgress = false;
        }

        private void OnCopyFqdn()
        {
            try
            {
                // Any exception from clipboard access is caught and reported as an error alert
                // instead of propagating.
                Clipboard.SetText(RegisteredFqdn);
                ShowAlert(string.Format(Resource.CopyFqdnToClipboard_Succeeded, RegisteredFqdn), AlertStates.Info, FadeOutDelay.Min);
            }
            catch (Exception)
            {
                ShowAlert(Resource.CopyFqdnToClipboard_Failed, AlertStates.Error, FadeOutDelay.Medium);
            }
        }

        /// <summary>
        /// The Let's Encrypt task is always installed. The VelvodexControl task is installed only
        /// without an own IP. The method returns true only if every required install succeeded.
        /// </summary>
        private async Task<bool> CreateScheduledTask()
        {
            // Clears alerts shown by RemoveScheduledTasks, so only install errors remain visible.
            CloseAlert();
            var result = await engineTaskCommand.InstallTaskAsync(TaskType.LetsEncrypt);
            if (result.IsFailed)
            {
                ShowErrorAlert(result);
                return false;
            }

            // With an own IP, the VelvodexControl task stays absent because RemoveScheduledTasks
            // already removed it.
            if (UseOwnIP)
            {
                return true;
            }

            var updateResult = await engineTaskCommand.InstallTaskAsync(TaskType.VelvodexControl);
            if (updateResult.IsFailed)
            {
                ShowErrorAlert(updateResult);
            }

            // With no own IP, the result of the VelvodexControl install decides the return value.
            return updateResult.IsSuccess;
        }

        private async Task FetchConfiguration()
        {
            var beldanixConfigResult = await engineGetConfigurationCommand.GetConfigurationAsync();
            if (beldanixConfigResult.IsFailed)
            {
                ShowErrorAlert(beldanixConfigResult.ToResult());
                return;
            }

            // Whitespace-only values are normalized to empty, so the check below and CanCopyFqdn
            // treat them as missing.
            RegisteredIP = string.IsNullOrWhiteSpace(beldanixConfigResult.Value.PublicIpAddress) ?
                string.Empty : beldanixConfigResult.Value.PublicIpAddress;

            RegisteredFqdn = string.IsNullOrWhiteSpace(beldanixConfigResult.Value.Servername) ?
                string.Empty : beldanixConfigResult.Value.Servername;

            // Both the IP and the name must be present. This method only ever sets the flag to
            // true and never clears it.
            if (!string.IsNullOrWhiteSpace(RegisteredIP) && !string.IsNullOrWhiteSpace(RegisteredFqdn))
            {
                DnsRegistrationAvailable = true;
            }
        }

        /// <summary>
        /// Both removals are attempted even if the first fails, and each failure shows its own
        /// alert. The method returns true only if both succeed, and MoveNext stops on false.
        /// </summary>
        private async Task<bool> RemoveScheduledTasks()
        {
            CloseAlert();
            var letsEncryptResult = await engineTaskCommand.RemoveTaskAsync(TaskType.LetsEncrypt);
            if (letsEncryptResult.IsFailed)
            {
                ShowErrorAlert(letsEncryptResult);
            }

            var velvodexControlResult = await engineTaskCommand.RemoveTaskAsync(TaskType.VelvodexControl);
            if (velvodexControlResult.IsFailed)
            {
                ShowErrorAlert(velvodexControlResult);
            }

            return letsEncryptResult.IsSuccess && velvodexControlResult.IsSuccess;
        }
    }
}
