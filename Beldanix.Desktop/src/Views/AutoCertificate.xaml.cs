/*
 * Code-behind for the automatic certificate view. Once loaded, it subscribes to the view model's
 * StyleChangeRequested event and switches the request-and-install button to the
 * RequestButtonExecuted style when the event names CertificateSuccessfulCreated.
 */
using System.Windows;
using System.Windows.Controls;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    public partial class AutoCertificate : UserControl
    {
        public AutoCertificate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext must already implement IRequestStyleChange when the view loads,
        /// otherwise this cast throws.
        /// </summary>
        private void AutoCertificate_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((IRequestStyleChange)DataContext).StyleChangeRequested += StyleChange_StyleChangeRequested;

        }

        #region Special Message Interaction

        private void StyleChange_StyleChangeRequested(object sender, StyleChangeRequestedEventArgs e)
        {
            if ((IAutoCertificateViewModel)DataContext == null)
                return;

            if (e.PropertyName == nameof(IAutoCertificateViewModel.CertificateSuccessfulCreated))
            {
                RequestAndInstallCertButton.Style = (Style)FindResource("RequestButtonExecuted");
            }
        }

        #endregion
    }
}
