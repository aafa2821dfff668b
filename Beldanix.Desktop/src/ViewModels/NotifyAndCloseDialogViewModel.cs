/*
 * Backs a dialog that shows the message for a validation result and then closes. When the dialog
 * opens, the Result passed under the ValidationResult key is turned into text by ErrorMapper. The
 * two close methods differ only in the ButtonResult they hand back to the dialog's caller.
 */
using Prism.Services.Dialogs;
using Beldanix.Contracts.Interfaces;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Resources;
using FluentResults;
using Serilog;

namespace Beldanix.Desktop.ViewModels
{
    public class NotifyAndCloseDialogViewModel : DialogBaseViewModel
    {
        public NotifyAndCloseDialogViewModel(IBeldanixEngineSetConfigurationCommand setConfigurationCommand,
                                             IBeldanixEngineTaskCommand taskCommand,
                                             IBeldanixCertificateCommand certificateCommand,
                                             IBeldanixEngineRemoteConnectorCommand remoteConnectorCommand,
                                             ILogger logger)
        {
            Title = Resource.CloseWizardDialog_Title;
            // Message stays empty until OnDialogOpened fills it from the parameters.
            Message = string.Empty;
            this.logger = logger;
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // The parameter key is the enum member's name, so whoever opens the dialog must store
            // the Result under that same string.
            var validationResult = parameters.GetValue<Result>(DialogParams.ValidationResult.ToString());
            Message = ErrorMapper.MapErrorCodeToErrorMessage(validationResult);
        }

        protected override void CancelDialog()
        {
            var dialogResult = new DialogResult(ButtonResult.Cancel);
            RaiseRequestClose(dialogResult);
        }

        protected override void CloseDialog()
        {
            var dialogResult = new DialogResult(ButtonResult.OK);
            RaiseRequestClose(dialogResult);
        }

        #region Privates

        private readonly ILogger logger;

        #endregion Privates
    }
}
