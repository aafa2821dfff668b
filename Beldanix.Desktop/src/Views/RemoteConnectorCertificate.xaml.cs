/*
 * Code-behind for the certificate page. It copies the password box's SecureString into the view
 * model on every change. Once loaded, it subscribes to the view model's style change requests and
 * switches the generate button between its RequestButton and RequestButtonExecuted styles.
 */
using System.Windows;
using System.Windows.Controls;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    /// <summary>
    ///     Interaction logic for RemoteConnectorCertificate.xaml
    /// </summary>
    public partial class RemoteConnectorCertificate : UserControl
    {
        public RemoteConnectorCertificate()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // With no view model attached yet, the password change is dropped.
            if (DataContext == null) return;

            ((RemoteConnectorCertificateViewModel) DataContext).OwnPassword = ((PasswordBox) sender).SecurePassword;
        }

        private void RemoteConnectorCertificate_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((IRequestStyleChange) DataContext).StyleChangeRequested += StyleChange_StyleChangeRequested;
        }

        private void StyleChange_StyleChangeRequested(object sender, StyleChangeRequestedEventArgs e)
        {
            var certificateModel = (IRemoteConnectorCertificateViewModel) DataContext;
            if (certificateModel == null) return;

            // Reset restores the request style and anything else applies the executed style.
            // Requests for other property names are ignored.
            if (e.Reset)
            {
                if (e.PropertyName == nameof(certificateModel.CertificateGenerationNecessary))
                    GenerateCertificates.Style = (Style) FindResource("RequestButton");
            }
            else
            {
                if (e.PropertyName == nameof(certificateModel.CertificateGenerationNecessary))
                    GenerateCertificates.Style = (Style) FindResource("RequestButtonExecuted");
            }
        }
    }
}
