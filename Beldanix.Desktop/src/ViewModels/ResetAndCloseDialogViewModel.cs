/*
 * A confirmation dialog for resetting the wizard's configuration. On open it shows either the
 * message mapped from a failed validation result passed in the dialog parameters, or the
 * manual-reset text. Confirming runs the reset steps in order and then closes with OK whether or
 * not every step succeeded, since failures are only logged; cancelling closes with Cancel. While
 * the reset runs, ResetInProgress disables both buttons.
 */
using FluentResults;

using Prism.Commands;
using Prism.Services.Dialogs;

using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Resources;

using Serilog;

using System.Threading.Tasks;

namespace Beldanix.Desktop.ViewModels
{
    public class ResetAndCloseDialogViewModel : DialogBaseViewModel
    {
        #region Commands and logger

        private readonly IBeldanixEngineSetConfigurationCommand setConfigurationCommand;
        private readonly IBeldanixEngineTaskCommand taskCommand;
        private readonly IBeldanixCertificateCommand certificateCommand;
        private readonly IBeldanixEngineRemoteConnectorCommand remoteConnectorCommand;
        private readonly ILogger logger;

        #endregion Commands and logger

        #region Constructor

        public ResetAndCloseDialogViewModel(IBeldanixEngineSetConfigurationCommand setConfigurationCommand, IBeldanixEngineTaskCommand taskCommand, IBeldanixCertificateCommand certificateCommand, IBeldanixEngineRemoteConnectorCommand remoteConnectorCommand, ILogger logger)
        {
            this.Title = Resource.CloseWizardDialog_Title;
            this.Message = string.Empty;
            this.setConfigurationCommand = setConfigurationCommand;
            this.taskCommand = taskCommand;
            this.certificateCommand = certificateCommand;
            this.remoteConnectorCommand = remoteConnectorCommand;
            this.logger = logger;
        }

        #endregion Constructor

        #region Public fields

        private bool resetInProgress;

        /// <summary>
        /// Refreshing both commands keeps the buttons in step with the flag, so the dialog cannot
        /// be closed or cancelled mid-reset.
        /// </summary>
        public bool ResetInProgress
        {
            get => this.resetInProgress;
            set
            {
                this.SetProperty(ref this.resetInProgress, value);
                this.CancelDialogCommand.RaiseCanExecuteChanged();
                this.CloseDialogCommand.RaiseCanExecuteChanged();
            }
        }

        #endregion Public fields

        #region Command related methods

        public override bool CanCancelDialog()
        {
            return !this.ResetInProgress;
        }

        public override bool CanCloseDialog()
        {
            return !this.ResetInProgress;
        }

        #endregion Command related methods

        #region Public methods

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // A Result is expected under the ValidationResult key; only a failed one changes the
            // message away from the manual-reset text.
            var validationResult = parameters.GetValue<Result>(DialogParams.ValidationResult.ToString());
            this.Message = validationResult.IsFailed ? ErrorMapper.MapErrorCodeToErrorMessage(validationResult) : Resource.Reset_Manual;
        }

        protected override void CancelDialog()
        {
            var dialogResult = new DialogResult(ButtonResult.Cancel);
            this.RaiseRequestClose(dialogResult);
        }

        /// <summary>
        /// Being async void, the flag is cleared and the OK result raised only after
        /// ResetConfiguration has finished or stopped early.
        /// </summary>
        protected override async void CloseDialog()
        {
            this.ResetInProgress = true;
            await this.ResetConfiguration();
            this.ResetInProgress = false;

            var dialogResult = new DialogResult(ButtonResult.OK);
            this.RaiseRequestClose(dialogResult);
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Removing scheduled tasks and the stored configuration are required steps: a failure of
        /// either logs an error and skips everything after it. Certificate removal and self-signed
        /// certificate regeneration come next; their failures are logged and the sequence
        /// continues.
        /// </summary>
        private async Task ResetConfiguration()
        {
            this.logger.Verbose($"{nameof(this.ResetConfiguration)}");

            var removeTask = await this.RemoveScheduledTasks();
            if (removeTask.IsFailed)
            {
                this.logger.Error("Removing the Scheduled Tasks failed.");
                return;
            }

            var removeConfig = await this.setConfigurationCommand.RemoveBeldanixConfigurationAsync();
            if (removeConfig.IsFailed)
            {
                this.logger.Error("Removing the BELDANIX configuration failed.");
                return;
            }

            var removeCert = await this.certificateCommand.RemoveCertificateAsync();
            if (removeCert.IsFailed)
            {
                this.logger.Error("Cleaning up certificate configuration failed due to misconfiguration but continue.");
            }

            var regenerateSelfSignedCert = await this.remoteConnectorCommand.GenerateCdsSelfSignedCertificatesAsync();
            if (regenerateSelfSignedCert.IsFailed)
            {
                this.logger.Error("Could not generate self-signed certificate but continue.");
            }
        }

        /// <summary>
        /// The cleanup task is removed first; if that fails its failed result is returned and the
        /// configuration-file task is left in place. Otherwise the second removal's failure, or Ok,
        /// is returned.
        /// </summary>
        private async Task<Result> RemoveScheduledTasks()
        {
            this.logger.Verbose($"{nameof(this.RemoveScheduledTasks)}");

            var removeCleanupTask = await this.taskCommand.RemoveTaskAsync(TaskType.CleanupDirs);
            if (removeCleanupTask.IsFailed)
            {
                return removeCleanupTask;
            }

            var removeSyncTask = await this.taskCommand.RemoveTaskAsync(TaskType.UpdateConfigurationFileTask);
            return removeSyncTask.IsFailed ? removeSyncTask : Result.Ok();
        }

        #endregion Private methods
    }
}
