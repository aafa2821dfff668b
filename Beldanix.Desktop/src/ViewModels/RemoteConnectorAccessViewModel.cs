/*
 * Drives a wizard page where remote connector access is switched on or off and its two host/port
 * pairs are edited, validated and saved. On load it reads the stored remote connector settings and
 * the general configuration through the get-configuration command, then fills the bindable
 * properties through their setters, so loaded values are validated like typed ones. Setters record
 * validation errors in a private ErrorsViewModel, whose notifications are re-raised as this
 * class's ErrorsChanged, and they refresh the navigation and copy commands. Moving next writes the
 * settings through the remote connector command and navigates only when that succeeds. The stored
 * TLS certificate mode decides whether the authentication host is editable or prefilled, and which
 * help link category is published.
 */
using FluentResults;

using Prism.Commands;
using Prism.Events;
using Prism.Regions;

using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.CustomControls;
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
    /// <summary>
    /// Errors are collected for all four fields at all times, but GetErrors hides them while remote
    /// access is off; ShowErrors re-announces them when it is switched on.
    /// </summary>
    public class RemoteConnectorAccessViewModel : BaseViewModel, INotifyDataErrorInfo
    {
        #region Commands

        private readonly IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand;
        private readonly IBeldanixEngineRemoteConnectorCommand engineRemoteConnectorCommand;

        #endregion Commands

        /// <summary>
        /// Holds the per-property validation errors; its ErrorsChanged event is forwarded by
        /// OnErrorChanged so bindings see this instance as the sender.
        /// </summary>
        private readonly ErrorsViewModel errorViewModel;

        #region Constructor

        public RemoteConnectorAccessViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IBeldanixEngineGetConfigurationCommand engineGetConfigurationCommand, IBeldanixEngineRemoteConnectorCommand engineRemoteConnectorCommand)
            : base(regionManager, eventAggregator)
        {
            this.errorViewModel = new ErrorsViewModel();
            this.CopyAuthenticationEndpointCommand = new DelegateCommand(this.OnCopyAuthenticationEndpoint, this.CanCopyAuthenticationEndpoint);
            this.CopyRemoteConnectorEndpointCommand = new DelegateCommand(this.OnCopyRemoteConnectorEndpoint, this.CanCopyRemoteConnectorEndpoint);

            // Subscribed in the constructor, so errors that the setters add during
            // FetchConfiguration already reach the view.
            this.errorViewModel.ErrorsChanged += this.OnErrorChanged;

            this.engineRemoteConnectorCommand = engineRemoteConnectorCommand;
            this.engineGetConfigurationCommand = engineGetConfigurationCommand;
            // The enable checkbox starts usable and is turned off only while
            // UpdateConfigurationInProgress is true.
            this.CanCheckEnableRemoteConnector = true;
        }

        #endregion Constructor

        #region Interface implementations and public events

        public override Enums.Views FollowUpView => Enums.Views.Summary;
        public override Enums.Views? CurrentNavigationView => Enums.Views.RemoteConnectorAccess;

        public DelegateCommand CopyAuthenticationEndpointCommand { get; }

        public DelegateCommand CopyRemoteConnectorEndpointCommand { get; }

        #endregion Interface implementations and public events

        #region Public fields

        private bool remoteConnectorIsEnabled;

        /// <summary>
        /// The setter runs its side effects on every assignment, not only when the value changes,
        /// because the result of SetProperty is not checked. Enabling prefills hosts for
        /// non-editable certificate modes and re-announces errors that GetErrors was hiding.
        /// Disabling restores the values last read from storage, discarding edits.
        /// </summary>
        public bool RemoteConnectorIsEnabled
        {
            get => this.remoteConnectorIsEnabled;
            set
            {
                this.SetProperty(ref this.remoteConnectorIsEnabled, value);
                if (value)
                {
                    this.PrefillHostnames();
                    this.ShowErrors();
                }
                else
                {
                    this.ResetConfig();
                }

                // Dependent command states are refreshed after the fields change, so CanMoveNext
                // and the copy checks see the prefilled or restored values.
                this.MoveNextCommand.RaiseCanExecuteChanged();
                this.UpdateCanSetAuthenticationEndpoint();
                this.CopyAuthenticationEndpointCommand.RaiseCanExecuteChanged();
                this.CopyRemoteConnectorEndpointCommand.RaiseCanExecuteChanged();
            }
        }

        private bool canCheckEnableRemoteConnector;

        public bool CanCheckEnableRemoteConnector
        {
            get => this.canCheckEnableRemoteConnector;
            set => this.SetProperty(ref this.canCheckEnableRemoteConnector, value);
        }

        private bool canSetAuthenticationEndpoint;

        public bool CanSetAuthenticationEndpoint
        {
            get => this.canSetAuthenticationEndpoint;
            set => this.SetProperty(ref this.canSetAuthenticationEndpoint, value);
        }

        private string authenticationEndpoint;

        /// <summary>
        /// The old error is cleared before validating, so a corrected host loses its message. An
        /// invalid host is still stored so the user can keep editing it, and MoveNext stays blocked
        /// through CanMoveNext.
        /// </summary>
        public string AuthenticationEndpoint
        {
            get => this.authenticationEndpoint;
            set
            {
                this.errorViewModel.ClearError(nameof(this.AuthenticationEndpoint));
                if (!ValidationHelper.IsValidHost(value))
                {
                    this.errorViewModel.AddError(nameof(this.AuthenticationEndpoint), Resource.Error_Validation_Fqdn);
                }

                this.SetProperty(ref this.authenticationEndpoint, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
                this.CopyAuthenticationEndpointCommand.RaiseCanExecuteChanged();
            }
        }

        private string remoteConnectorEndpoint;

        public string RemoteConnectorEndpoint
        {
            get => this.remoteConnectorEndpoint;
            set
            {
                this.errorViewModel.ClearError(nameof(this.RemoteConnectorEndpoint));
                if (!ValidationHelper.IsValidHost(value))
                {
                    this.errorViewModel.AddError(nameof(this.RemoteConnectorEndpoint), Resource.Error_Validation_Fqdn);
                }

                this.SetProperty(ref this.remoteConnectorEndpoint, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
                this.CopyRemoteConnectorEndpointCommand.RaiseCanExecuteChanged();
            }
        }

        private string authenticationEndpointPort;

        /// <summary>
        /// The port is kept as text so any input can be shown: "abc" fails int.TryParse and gets
        /// the port error, while "443" parses and is then checked by IsValidPort.
        /// </summary>
        public string AuthenticationEndpointPort
        {
            get => this.authenticationEndpointPort;
            set
            {
                this.errorViewModel.ClearError(nameof(this.AuthenticationEndpointPort));

                if (!int.TryParse(value, out var parsedValue) || !ValidationHelper.IsValidPort(parsedValue))
                {
                    this.errorViewModel.AddError(nameof(this.AuthenticationEndpointPort), Resource.Error_Validation_Port);
                }

                this.SetProperty(ref this.authenticationEndpointPort, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        private string remoteConnectorEndpointPort;

        /// <summary>
        /// Follows the same rule as AuthenticationEndpointPort. Only MoveNext is refreshed, since
        /// neither copy command depends on a port.
        /// </summary>
        public string RemoteConnectorEndpointPort
        {
            get => this.remoteConnectorEndpointPort;
            set
            {
                this.errorViewModel.ClearError(nameof(this.RemoteConnectorEndpointPort));

                if (!int.TryParse(value, out var parsedValue) || !ValidationHelper.IsValidPort(parsedValue))
                {
                    this.errorViewModel.AddError(nameof(this.RemoteConnectorEndpointPort), Resource.Error_Validation_Port);
                }

                this.SetProperty(ref this.remoteConnectorEndpointPort, value);
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        private bool updateConfigurationInProgress;

        /// <summary>
        /// In-progress is reported through SendIsInProgress before the flag is stored. The enable
        /// checkbox is then locked, and back and next are refreshed so CanMoveBack and CanMoveNext
        /// see the new state.
        /// </summary>
        public bool UpdateConfigurationInProgress
        {
            get => this.updateConfigurationInProgress;
            set
            {
                this.SendIsInProgress(value);
                this.SetProperty(ref this.updateConfigurationInProgress, value);
                this.CanCheckEnableRemoteConnector = !value;
                this.MoveBackCommand.RaiseCanExecuteChanged();
                this.MoveNextCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// General configuration read on load. It stays null unless both reads in
        /// FetchConfiguration succeed, and null sends the help link, prefill and editability checks
        /// down their fallback paths.
        /// </summary>
        private BeldanixConfiguration beldanixConfigFromDb;

        /// <summary>
        /// Remote connector settings as read on load; ResetConfig restores the fields from this
        /// snapshot when remote access is turned off.
        /// </summary>
        private RemoteConnectorInfo remoteConnectorConfigFromDb;

        #endregion Public fields

        #region Interface implementations
        /// <summary>
        /// Reports the collected errors whether or not remote access is enabled, unlike GetErrors.
        /// </summary>
        public bool HasErrors => this.errorViewModel.HasErrors;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public IEnumerable GetErrors(string propertyName)
        {
            // Returning null while disabled keeps error templates off fields that do not apply;
            // the errors themselves are not removed.
            return !this.RemoteConnectorIsEnabled ? null : this.errorViewModel.GetErrors(propertyName);
        }

        #endregion Interface implementations

        #region Command related methods

        /// <summary>
        /// Copying needs remote access on and a non-blank host; host validity is not checked here.
        /// </summary>
        public bool CanCopyAuthenticationEndpoint()
        {
            return this.RemoteConnectorIsEnabled && !string.IsNullOrWhiteSpace(this.AuthenticationEndpoint);
        }

        public bool CanCopyRemoteConnectorEndpoint()
        {
            return this.RemoteConnectorIsEnabled && !string.IsNullOrWhiteSpace(this.RemoteConnectorEndpoint);
        }

        public override bool CanMoveBack()
        {
            return !this.UpdateConfigurationInProgress;
        }

        /// <summary>
        /// With remote access off nothing needs validating, so the page can always move on.
        /// Otherwise both ports must parse as integers and the assembled host/port set must pass
        /// IsValidRemoteConnectorConfig. A save in progress also blocks it.
        /// </summary>
        public override bool CanMoveNext()
        {
            if (!this.RemoteConnectorIsEnabled)
            {
                return true;
            }

            if (!int.TryParse(this.AuthenticationEndpointPort, out int authenticationEndpointPort))
            {
                return false;
            }

            if (!int.TryParse(this.RemoteConnectorEndpointPort, out int remoteConnectorEndpointPort))
            {
                return false;
            }

            var remoteConnectorAccessInfo = new RemoteConnectorAccessInfo()
            {
                AuthenticationEndpointHost = this.AuthenticationEndpoint,
                AuthenticationEndpointPort = authenticationEndpointPort,
                ConnectorEndpointHost = this.RemoteConnectorEndpoint,
                ConnectorEndpointPort = remoteConnectorEndpointPort
            };

            return ValidationHelper.IsValidRemoteConnectorConfig(remoteConnectorAccessInfo) && !this.UpdateConfigurationInProgress;
        }

        /// <summary>
        /// Being async void, callers cannot await it. The in-progress flag brackets the save, and
        /// base.MoveNext runs only when UpdateConfiguration returned true, so any failure keeps the
        /// user on this page.
        /// </summary>
        public override async void MoveNext()
        {
            this.UpdateConfigurationInProgress = true;
            var result = await this.UpdateConfiguration();
            this.UpdateConfigurationInProgress = false;

            if (!result)
            {
                return;
            }

            base.MoveNext();
        }

        #endregion Command related methods

        /// <summary>
        /// The help link is published after the fetch so its category reflects the loaded
        /// certificate mode; after a failed fetch it falls back to None.
        /// </summary>
        public override async void OnViewLoaded()
        {
            await this.FetchConfiguration();
            this.PublishHelpLinkCategory();
        }

        private void PublishHelpLinkCategory()
        {
            var helpLinkEvent = this.EventAggregator.GetEvent<HelpLinkCategoryEvent>();
            var helpLinkCategory = HelpLinkCategory.None;

            if (this.beldanixConfigFromDb == null)
            {
                helpLinkEvent.Publish(helpLinkCategory);
                return;
            }

            // Undefined and any mode not listed share the self-signed help category.
            switch (this.beldanixConfigFromDb.TlsCertificateMode)
            {
                case CertificateMode.Velvodex:
                    helpLinkCategory = HelpLinkCategory.RemoteConnectorAccessVelvodex;
                    break;

                case CertificateMode.External:
                    helpLinkCategory = HelpLinkCategory.RemoteConnectorAccessExternal;
                    break;

                case CertificateMode.SelfSigned:
                default:
                    helpLinkCategory = HelpLinkCategory.RemoteConnectorAccessSelfSigned;
                    break;
            }

            helpLinkEvent.Publish(helpLinkCategory);
        }

        /// <summary>
        /// Clipboard.SetText can throw; success and failure are each reported as a short alert.
        /// </summary>
        private void OnCopyAuthenticationEndpoint()
        {
            try
            {
                Clipboard.SetText(this.AuthenticationEndpoint);
                this.ShowAlert(string.Format(Resource.CopyFqdnToClipboard_Succeeded, this.AuthenticationEndpoint), AlertStates.Info, FadeOutDelay.Min);
            }
            catch (System.Exception)
            {
                this.ShowAlert(Resource.CopyFqdnToClipboard_Failed, AlertStates.Error, FadeOutDelay.Medium);
            }
        }

        private void OnCopyRemoteConnectorEndpoint()
        {
            try
            {
                Clipboard.SetText(this.RemoteConnectorEndpoint);
                this.ShowAlert(string.Format(Resource.CopyFqdnToClipboard_Succeeded, this.RemoteConnectorEndpoint), AlertStates.Info, FadeOutDelay.Min);
            }
            catch (System.Exception)
            {
                this.ShowAlert(Resource.CopyFqdnToClipboard_Failed, AlertStates.Error, FadeOutDelay.Medium);
            }
        }

        private void OnErrorChanged(object sender, DataErrorsChangedEventArgs e)
        {
            this.ErrorsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raising ErrorsChanged for each field makes bindings call GetErrors again, which now
        /// returns the errors hidden while remote access was off.
        /// </summary>
        private void ShowErrors()
        {
            this.errorViewModel.OnErrorsChanged(nameof(this.AuthenticationEndpoint));
            this.errorViewModel.OnErrorsChanged(nameof(this.AuthenticationEndpointPort));
            this.errorViewModel.OnErrorsChanged(nameof(this.RemoteConnectorEndpoint));
            this.errorViewModel.OnErrorsChanged(nameof(this.RemoteConnectorEndpointPort));
        }

        /// <summary>
        /// The authentication host is editable only with remote access on and a certificate mode of
        /// Undefined or SelfSigned. Without loaded configuration the flag keeps its last value.
        /// </summary>
        private void UpdateCanSetAuthenticationEndpoint()
        {
            if (this.beldanixConfigFromDb == null)
            {
                return;
            }

            var isEditableMode = this.beldanixConfigFromDb.TlsCertificateMode == CertificateMode.Undefined || this.beldanixConfigFromDb.TlsCertificateMode == CertificateMode.SelfSigned;
            this.CanSetAuthenticationEndpoint = this.RemoteConnectorIsEnabled && isEditableMode;
        }

        /// <summary>
        /// Both configurations are read before any property is touched, so the property setters run
        /// against complete state.
        /// </summary>
        private async Task FetchConfiguration()
        {
            var remoteConnectorConfig = await this.engineGetConfigurationCommand.GetRemoteConnectorInfoAsync();
            // On either failure the method returns before any property is set, and
            // beldanixConfigFromDb stays null. Help-link selection and host prefill then fall back to
            // their null branches.
            if (remoteConnectorConfig.IsFailed)
            {
                this.ShowErrorAlert(remoteConnectorConfig.ToResult());
                return;
            }

            var remoteConnectorInfo = remoteConnectorConfig.Value;
            // Stored before the second read, so ResetConfig has values even if reading the general
            // configuration fails.
            this.remoteConnectorConfigFromDb = remoteConnectorConfig.Value;

            var beldanixConfig = await this.engineGetConfigurationCommand.GetConfigurationAsync();
            if (beldanixConfig.IsFailed)
            {
                this.ShowErrorAlert(beldanixConfig.ToResult());
                return;
            }

            // Assigned before RemoteConnectorIsEnabled so that setter's prefill and editability
            // check already see the certificate mode.
            this.beldanixConfigFromDb = beldanixConfig.Value;

            // Setting the flag first runs its side effects (prefill or ResetConfig); the lines
            // below then overwrite hosts and ports with the stored values. Ports go through
            // ToString so they pass the same validation as typed input.
            this.RemoteConnectorIsEnabled = remoteConnectorInfo.EnableRemoteAccess;
            this.AuthenticationEndpoint = remoteConnectorInfo.AuthenticationEndpointHost;
            this.AuthenticationEndpointPort = remoteConnectorInfo.AuthenticationEndpointPort.ToString();
            this.RemoteConnectorEndpoint = remoteConnectorInfo.ConnectorEndpointHost;
            this.RemoteConnectorEndpointPort = remoteConnectorInfo.ConnectorEndpointPort.ToString();

            if (!this.RemoteConnectorIsEnabled)
            {
                return;
            }

            // Prefill runs again because the assignments above replaced any hosts that the flag's
            // setter had prefilled.
            this.PrefillHostnames();
        }

        /// <summary>
        /// In any mode other than Undefined or SelfSigned, the authentication host is always
        /// replaced by the configured server name. The remote connector host is filled only when
        /// blank: a blank value becomes the server name, while a non-blank one is kept.
        /// </summary>
        private void PrefillHostnames()
        {
            if (this.beldanixConfigFromDb == null)
            {
                return;
            }

            var isEditableMode = this.beldanixConfigFromDb.TlsCertificateMode == CertificateMode.Undefined || this.beldanixConfigFromDb.TlsCertificateMode == CertificateMode.SelfSigned;

            if (isEditableMode)
            {
                return;
            }

            this.AuthenticationEndpoint = this.beldanixConfigFromDb.Servername;
            this.RemoteConnectorEndpoint = string.IsNullOrWhiteSpace(this.RemoteConnectorEndpoint) ? this.beldanixConfigFromDb.Servername : this.RemoteConnectorEndpoint;
        }

        /// <summary>
        /// Alerts from earlier attempts are closed first. With remote access off only the disable
        /// call is made, and its failure returns false without an alert. Otherwise, ports that fail
        /// to parse return false silently. Then the access settings, enabling and self-signed
        /// certificate generation run in that order, stopping at the first failure after showing
        /// its error.
        /// </summary>
        private async Task<bool> UpdateConfiguration()
        {
            this.CloseAlert();

            if (!this.RemoteConnectorIsEnabled)
            {
                var disableRemoteConn = await this.engineRemoteConnectorCommand.SetRemoteConnectorDisableAsync();
                return disableRemoteConn.IsSuccess;
            }

            if (!int.TryParse(this.AuthenticationEndpointPort, out var authEndpointPort))
            {
                return false;
            }

            if (!int.TryParse(this.RemoteConnectorEndpointPort, out var remoteConnectorEndpointPort))
            {
                return false;
            }

            var remoteConnectorAccessInfo = new RemoteConnectorAccessInfo()
            {
                AuthenticationEndpointHost = this.AuthenticationEndpoint,
                AuthenticationEndpointPort = authEndpointPort,
                ConnectorEndpointHost = this.RemoteConnectorEndpoint,
                ConnectorEndpointPort = remoteConnectorEndpointPort
            };

            var setRemoteConnResult = await this.engineRemoteConnectorCommand.SetRemoteConnectorAccessAsync(remoteConnectorAccessInfo);
            if (setRemoteConnResult.IsFailed)
            {
                this.ShowErrorAlert(setRemoteConnResult);
                return false;
            }

            var setEnableRemoteConnResult = await this.engineRemoteConnectorCommand.SetRemoteConnectorEnableAsync();
            if (setEnableRemoteConnResult.IsFailed)
            {
                this.ShowErrorAlert(setEnableRemoteConnResult);
                return false;
            }

            var generatedCertResult = await this.engineRemoteConnectorCommand.GenerateCdsSelfSignedCertificatesAsync();
            if (generatedCertResult.IsFailed)
            {
                this.ShowErrorAlert(generatedCertResult);
            }

            // Certificate generation is the last step, so its success decides the overall result,
            // although the earlier steps have already stored the settings.
            return generatedCertResult.IsSuccess;
        }

        /// <summary>
        /// Restores all four fields through their setters, so errors are re-evaluated against the
        /// stored values; without a stored snapshot nothing changes.
        /// </summary>
        private void ResetConfig()
        {
            if (this.remoteConnectorConfigFromDb == null)
            {
                return;
            }

            this.RemoteConnectorEndpoint = this.remoteConnectorConfigFromDb.ConnectorEndpointHost;
            this.RemoteConnectorEndpointPort = this.remoteConnectorConfigFromDb.ConnectorEndpointPort.ToString();
            this.AuthenticationEndpoint = this.remoteConnectorConfigFromDb.AuthenticationEndpointHost;
            this.AuthenticationEndpointPort = this.remoteConnectorConfigFromDb.AuthenticationEndpointPort.ToString();
        }
    }
}
