/*
 * Dialog that asks for the password of a certificate file and checks it before closing. The file
 * arrives in the dialog parameters when the dialog opens. Pressing close tries to read the
 * certificate with the entered password. Only a successful read closes the dialog with OK and the
 * password attached; a failure sets CertificatePasswordIsInvalid and keeps the dialog open. Cancel
 * closes with no parameters.
 */
using FluentResults;
using Prism.Commands;
using Prism.Services.Dialogs;
using Beldanix.Desktop.Enums;
using Beldanix.Desktop.Resources;
using Beldanix.Contracts.Interfaces;
using System.IO;
using System.Security;

namespace Beldanix.Desktop.ViewModels
{
    public class CertificatePasswordDialogViewModel : DialogBaseViewModel
    {
        private readonly IBeldanixCertificateCommand certificateCommand;

        /// <summary>
        /// Set in OnDialogOpened; CloseDialog relies on it being present.
        /// </summary>
        private FileInfo certificateFileInfo;
        private bool certificatePasswordIsInvalid;
        private SecureString password;

        public CertificatePasswordDialogViewModel(IBeldanixCertificateCommand certificateCommand)
        {
            this.Title = Resource.CertificatePasswordDialog_Title;
            this.Message = Resource.CertificatePasswordDialog_Description;
            this.certificateCommand = certificateCommand;
        }

        public SecureString Password
        {
            get => this.password;
            set
            {
                this.SetProperty(ref this.password, value);
                // Any edit hides the earlier invalid-password message until the next attempt.
                this.CertificatePasswordIsInvalid = false;
                // CanCloseDialog always returns true, so this only makes bound buttons re-query.
                this.CloseDialogCommand.RaiseCanExecuteChanged();
            }
        }

        public bool CertificatePasswordIsInvalid
        {
            get => this.certificatePasswordIsInvalid;
            set => this.SetProperty(ref this.certificatePasswordIsInvalid, value);
        }

        public override bool CanCloseDialog() => true;

        public override bool CanCancelDialog() => true;

        public override void OnDialogOpened(IDialogParameters parameters) =>
            this.certificateFileInfo =
                parameters.GetValue<FileInfo>(DialogParams.CertificateFile.ToString());

        protected override void CancelDialog()
        {
            DialogResult result = new DialogResult(ButtonResult.Cancel);
            this.RaiseRequestClose(result);
        }

        protected override void CloseDialog()
        {
            var getCertificateResult =
                this.certificateCommand.GetCertificateInfoFromFile(this.certificateFileInfo,
                    this.Password);
            if (getCertificateResult.IsSuccess)
            {
                this.CertificatePasswordIsInvalid = false;
                DialogParameters parameters = new DialogParameters
                    {{DialogParams.Password.ToString(), this.Password}};
                DialogResult result = new DialogResult(ButtonResult.OK, parameters);

                this.RaiseRequestClose(result);
                return;
            }

            // The dialog stays open so the user can retry.
            this.CertificatePasswordIsInvalid = true;
        }
    }
}
