/*
 * Code-behind that lets only digits through text input in the remote connector access view.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace Beldanix.Desktop.Views
{
    public partial class RemoteConnectorAccess : UserControl
    {
        private static readonly Regex IsNumberOnly = new Regex("^[0-9]$");

        public RemoteConnectorAccess()
        {
            InitializeComponent();
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The pattern matches exactly one digit, so 7 is accepted. Input such as a, or a
            // two-character composition such as 12, is marked handled and dropped.
            var isMatch = IsNumberOnly.IsMatch(e.Text);
            e.Handled = !isMatch;
        }
    }
}
