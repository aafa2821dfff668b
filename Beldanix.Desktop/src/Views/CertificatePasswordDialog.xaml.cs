/*
 * Code-behind for the certificate password dialog. It focuses the password box on load, copies
 * each password change to the view model as a SecureString, and runs the view model's close
 * command when Return is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    public partial class CertificatePasswordDialog : UserControl
    {
        public CertificatePasswordDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// PasswordBox.SecurePassword cannot be data-bound, so the value is copied here on every
        /// change.
        /// </summary>
        private void CertificatePasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is null)
                return;

            ((CertificatePasswordDialogViewModel)DataContext).Password = ((PasswordBox)sender).SecurePassword;
        }

        private void CertificatePasswordDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            CertificatePasswordBox.Focus();
        }

        private void CertificatePasswordBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            if (DataContext is null)
                return;

            ((CertificatePasswordDialogViewModel)DataContext).CloseDialogCommand.Execute();
        }
    }
}
