/*
 * Drives the wizard step where the user enters their own server's host name for a manually managed
 * certificate. On load, the stored server name is fetched into OwnServername. Every edit
 * revalidates the name, clears the last lookup and blocks moving on until a new test resolves the
 * name through DNS. A test resolves the name, then asks the engine to prevalidate it. Moving next
 * removes the scheduled tasks, switches the server name and TLS modes to manual, stores the name,
 * and goes on only if every step succeeds. Two in-progress flags lock the commands while async
 * work runs.
 */
using FluentResults;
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
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace Beldanix.Desktop.ViewModels
{
    using Views = Beldanix.Desktop.Enums.Views;

    public class OwnServerViewModel : BaseViewModel, INotifyDataErrorInfo, IOwnServerViewModel
    {
        public OwnServerViewModel(IRegionManager regionManager,
                                  IEventAggregator eventAggregator,
                                  IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand,
                                  IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand,
                                  IBeldanixEngineValidationCommand engineValidationCommand,
                                  IBeldanixEngineTaskCommand engineTaskCommand) : base(regionManager, eventAggregator)
        {
            errorViewModel = new ErrorsViewModel();
            errorViewModel.ErrorsChanged += OnErrorChanged;

            this.engineSetConfigurationCommand = engineSetConfigurationCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            this.engineValidationCommand = engineValidationCommand;
            this.engineTaskCommand = engineTaskCommand;

            TestServernameCommand = new DelegateCommand(OnTestServername, CanTestServername);
            CopyFqdnCommand = new DelegateCommand(OnCopyFqdn, CanCopyFqdn);
        }

        public bool TestServernameInProgress
        {
            get
            {
                return testServernameInProgress;
            }
            set
            {
                // SendIsInProgress receives the OR of both flags, so one operation finishing does
                // not report idle while the other still runs. For example, a test ending (false)
                // during an update (true) still sends true.
                SendIsInProgress(value || UpdateConfigurationInProgress);
                SetProperty(ref testServernameInProgress, value);
                // The commands are re-queried after SetProperty, so their can-execute checks read
                // the new value.
                TestServernameCommand.RaiseCanExecuteChanged();
                MoveNextCommand.RaiseCanExecuteChanged();
                MoveBackCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ResolveIpFailed
        {
            get { return resolveIpFailed; }
            set { SetProperty(ref resolveIpFailed, value); }
        }

        public string ResolvedIP
        {
            get { return resolvedIP; }
            set
            {
                SetProperty(ref resolvedIP, value);
                // Any non-blank address counts as a successful test. An empty string therefore
                // resets the test state.
                ServernameSuccessfullyTested = !string.IsNullOrWhiteSpace(value);
            }
        }

        public bool UpdateConfigurationInProgress
        {
            get
            {
                return updateConfigurationInProgress;
            }
            set
            {
                SendIsInProgress(value || TestServernameInProgress);
                SetProperty(ref updateConfigurationInProgress, value);
                MoveBackCommand.RaiseCanExecuteChanged();
                MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// After this step the wizard moves on to the manual certificate view.
        /// </summary>
        public override Views FollowUpView
        {
            get { return Views.ManualCertificate; }
        }

        public override Views? CurrentNavigationView
        {
            get { return Views.OwnServer; }
        }

        public DelegateCommand TestServernameCommand { get; }

        public DelegateCommand CopyFqdnCommand { get; }

        /// <summary>
        /// The error is cleared before the new value is checked, so the name never carries more
        /// than one FQDN error. An invalid value is still stored so the user can see and edit it.
        /// </summary>
        public string OwnServername
        {
            get
            {
                return ownServername;
            }
            set
            {
                errorViewModel.ClearError(nameof(OwnServername));

                if (!ValidationHelper.IsValidHost(value))
                {
                    errorViewModel.AddError(nameof(OwnServername), Resource.Error_Validation_Fqdn);
                }

                SetProperty(ref ownServername, value);
                TestServernameCommand.RaiseCanExecuteChanged();
                CopyFqdnCommand.RaiseCanExecuteChanged();

                // Any change to the name discards the last DNS result, so the new name must be
                // tested before moving next is allowed.
                ResolvedIP = string.Empty;
                ResolveIpFailed = false;
                ServernameSuccessfullyTested = false;
            }
        }

        /// <summary>
        /// Error reporting is handed to errorViewModel; OnErrorChanged re-raises its ErrorsChanged
        /// event with this object as the sender.
        /// </summary>
        public bool HasErrors => errorViewModel.HasErrors;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            return errorViewModel.GetErrors(propertyName);
        }

        public bool ServernameSuccessfullyTested
        {
            get
            {
                return servernameSuccessfullyTested;
            }
            set
            {
                SetProperty(ref servernameSuccessfullyTested, value);

                if (value)
                    OnStyleChangeRequested(nameof(ServernameSuccessfullyTested), false);
                else
                    OnStyleChangeRequested(nameof(ServernameSuccessfullyTested), true);

                MoveNextCommand.RaiseCanExecuteChanged();
                MoveBackCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The in-progress flag is set before the await, so both navigation commands are disabled
        /// while the configuration is written. On failure the view stays put, because
        /// UpdateConfiguration has already shown an alert.
        /// </summary>
        public async override void MoveNext()
        {
            UpdateConfigurationInProgress = true;

            var result = await UpdateConfiguration();

            UpdateConfigurationInProgress = false;

            if (!result)
            {
                return;
            }

            base.MoveNext();
        }

        public bool CanCopyFqdn()
        {
            return !string.IsNullOrWhiteSpace(OwnServername);
        }

        public override bool CanMoveNext()
        {
            // Moving next needs a successful test and no async work in flight.
            return ServernameSuccessfullyTested && !TestServernameInProgress && !UpdateConfigurationInProgress;
        }

        public override bool CanMoveBack()
        {
            return !TestServernameInProgress && !UpdateConfigurationInProgress;
        }

        /// <summary>
        /// The view publishes its help link category only after the configuration fetch completes.
        /// </summary>
        public async override void OnViewLoaded()
        {
            await FetchConfiguration();
            EventAggregator.GetEvent<HelpLinkCategoryEvent>().Publish(HelpLinkCategory.AfterCertFileEntered___AfterCertFileFilled);
        }

        #region Privates

        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private readonly IBeldanixEngineSetConfigurationCommand engineSetConfigurationCommand;
        private readonly IBeldanixEngineTaskCommand engineTaskCommand;
        private readonly IBeldanixEngineValidationCommand engineValidationCommand;
        private readonly ErrorsViewModel errorViewModel;

        private string ownServername = string.Empty;
        private string resolvedIP = string.Empty;
        private bool resolveIpFailed;
        private bool servernameSuccessfullyTested;
        private bool testServernameInProgress;
        private bool updateConfigurationInProgress;

        /// <summary>
        /// The test is only offered for a name ValidationHelper accepts, and never while a test is
        /// already running.
        /// </summary>
        public bool CanTestServername()
        {
            return ValidationHelper.IsValidHost(OwnServername) && !TestServernameInProgress;
        }

        private void OnErrorChanged(object sender, DataErrorsChangedEventArgs e)
        {
            ErrorsChanged?.Invoke(this, e);
        }

        private async void OnTestServername()
        {
            CloseAlert();

            TestServernameInProgress = true;

            var ipResult = await DnsHelper.ResolveServernameAsync(OwnServername);

            // A failed lookup ends the test with an error alert and leaves the name untested, so
            // moving next stays disabled.
            if (ipResult.IsFailed)
            {
                ServernameSuccessfullyTested = false;
                ShowAlert(string.Format(Resource.OwnServer_ResolveIpFailed, OwnServername), AlertStates.Error, FadeOutDelay.Medium);
                TestServernameInProgress = false;
                return;
            }

            ResolvedIP = ipResult.Value;
            ServernameSuccessfullyTested = true;

            //prevalidate manual fqdn if cert is already stored
            var validationResult = engineValidationCommand.PreValidateFqdn(OwnServername);

            if (validationResult.IsFailed)
            {
                ShowErrorAlert(validationResult);
            }

            TestServernameInProgress = false;
        }

        private async Task FetchConfiguration()
        {
            var getConfigurationResult = await engineGetConfigurationCommand.GetConfigurationAsync();
            if (getConfigurationResult.IsFailed)
            {
                ShowErrorAlert(getConfigurationResult.ToResult());
                return;
            }

            // A blank or missing stored name becomes an empty string, which goes through the same
            // validation as a user edit.
            OwnServername = string.IsNullOrWhiteSpace(getConfigurationResult.Value.Servername) ? string.Empty : getConfigurationResult.Value.Servername;

            // Leaves the loaded name untested, so the user has to run the test again after the
            // view loads.
            ResolvedIP = string.Empty;
        }

        private void OnCopyFqdn()
        {
            // Clipboard access can throw, for example while another process holds the clipboard.
            // Any exception becomes an error alert instead of escaping the command.
            try
            {
                Clipboard.SetText(OwnServername);
                ShowAlert(string.Format(Resource.CopyFqdnToClipboard_Succeeded, OwnServername), AlertStates.Info, FadeOutDelay.Min);
            }
            catch (Exception)
            {
                ShowAlert(Resource.CopyFqdnToClipboard_Failed, AlertStates.Error, FadeOutDelay.Medium);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: remove the tasks, set the server name mode, set the TLS
        /// mode, then store the name. The first failure shows its alert and returns false, so later
        /// steps never run.
        /// </summary>
        private async Task<bool> UpdateConfiguration()
        {
            CloseAlert();

            var removeScheduledTasksResult = await RemoveScheduledTasks();
            if (!removeScheduledTasksResult)
            {
                return false;
            }

            // A failure of any mode setting raises an alert and stops the update. Success needs
            // every step to succeed.
            var servernameModeResult = await engineSetConfigurationCommand.SetServernameModeAsync(ServernameMode.Manual);
            if (servernameModeResult.IsFailed)
            {
                ShowErrorAlert(servernameModeResult);
                return false;
            }

            var tlsModeResult = await engineSetConfigurationCommand.SetTlsModeAsync(CertificateMode.Manual);
            if (tlsModeResult.IsFailed)
            {
                ShowErrorAlert(tlsModeResult);
                return false;
            }

            // This is the last step, so its success decides the result on its own.
            var fqdnResult = await engineSetConfigurationCommand.SetDnsInfoAsync(OwnServername, string.Empty);
            if (fqdnResult.IsFailed)
            {
                ShowErrorAlert(fqdnResult);
            }

            return fqdnResult.IsSuccess;
        }

        /// <summary>
        /// Both removals are always attempted, even if the first one fails, and each failure shows
        /// its own alert. The result is true only when both succeed.
        /// </summary>
        private async Task<bool> RemoveScheduledTasks()
        {
            var letsEncryptResult = await engineTaskCommand.RemoveTaskAsync(TaskType.LetsEncrypt);
            if (letsEncryptResult.IsFailed)
            {
                ShowErrorAlert(letsEncryptResult);
            }

            var remoteConnectorResult = await engineTaskCommand.RemoveTaskAsync(TaskType.RemoteConnector);
            if (remoteConnectorResult.IsFailed)
            {
                ShowErrorAlert(remoteConnectorResult);
            }

            return letsEncryptResult.IsSuccess && remoteConnectorResult.IsSuccess;
        }

        #endregion Privates
    }
}
