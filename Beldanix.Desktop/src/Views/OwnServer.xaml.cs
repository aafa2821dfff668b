/*
 * Code-behind for the own-server view. On load, it focuses the server name input and selects its
 * text, then subscribes to the view model's StyleChangeRequested event to switch the test button's
 * style.
 */
using System.Windows;
using System.Windows.Controls;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    public partial class OwnServer : UserControl
    {

        public OwnServer()
        {
            InitializeComponent();
        }

        private void OwnServer_OnLoaded(object sender, RoutedEventArgs e)
        {
            OwnServerNameInput.Focus();
            // Selecting all of the text lets the first keystroke replace the existing name.
            OwnServerNameInput.SelectAll();
            ((IRequestStyleChange)DataContext).StyleChangeRequested += StyleChange_StyleChangeRequested;
        }

        #region Special Message Interaction

        private void StyleChange_StyleChangeRequested(object sender, StyleChangeRequestedEventArgs e)
        {
            if ((IOwnServerViewModel)DataContext == null)
                return;

            // Only ServernameSuccessfullyTested is acted on. A reset restores RequestButton;
            // otherwise the button gets RequestButtonExecuted.
            if (e.Reset)
            {
                if (e.PropertyName == nameof(IOwnServerViewModel.ServernameSuccessfullyTested))
                {
                    TestServerNameButton.Style = (Style)FindResource("RequestButton");
                }
            }
            else
            {
                if (e.PropertyName == nameof(IOwnServerViewModel.ServernameSuccessfullyTested))
                {
                    TestServerNameButton.Style = (Style)FindResource("RequestButtonExecuted");
                }
            }
        }

        #endregion
    }
}
