/*
 * Code-behind for the manual certificate view. After loading, it listens for the view model's
 * StyleChangeRequested event and restyles the select or install button. It picks
 * RequestButtonExecuted, or the plain RequestButton style when the event's Reset flag is set.
 */
using System.Windows;
using System.Windows.Controls;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    public partial class ManualCertificate : UserControl
    {
        public ManualCertificate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Requires a DataContext that implements IRequestStyleChange by the time the view loads.
        /// </summary>
        private void ManualCertificate_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((IRequestStyleChange)DataContext).StyleChangeRequested += StyleChange_StyleChangeRequested;
        }

        #region Special Message Interaction

        private void StyleChange_StyleChangeRequested(object sender, StyleChangeRequestedEventArgs e)
        {
            if ((IManualCertificateViewModel)DataContext == null)
                return;

            // Example: PropertyName CertificateSuccessfullyInstalled with Reset false gives the
            // install button RequestButtonExecuted, and the same name with Reset true restores
            // RequestButton. Any property name other than these two leaves both buttons unchanged.
            if (!e.Reset)
            {
                switch (e.PropertyName)
                {
                    case (nameof(IManualCertificateViewModel.CertificateSuccessfulSelected)):
                        SelectCertificateButton.Style = (Style)FindResource("RequestButtonExecuted");
                        break;
                    case (nameof(IManualCertificateViewModel.CertificateSuccessfullyInstalled)):
                        InstallCertificateButton.Style = (Style)FindResource("RequestButtonExecuted");
                        break;
                }
            }
            else
            {
                switch (e.PropertyName)
                {
                    case (nameof(IManualCertificateViewModel.CertificateSuccessfulSelected)):
                        SelectCertificateButton.Style = (Style)FindResource("RequestButton");
                        break;
                    case (nameof(IManualCertificateViewModel.CertificateSuccessfullyInstalled)):
                        InstallCertificateButton.Style = (Style)FindResource("RequestButton");
                        break;
                }
            }
        }

        #endregion
    }
}
