/*
 * Code-behind that only loads the XAML of the dialog that App registers with
 * ResetAndCloseDialogViewModel.
 */
using System.Windows.Controls;
using Beldanix.Desktop.Enums;

namespace Beldanix.Desktop.Views
{
    public partial class ResetAndCloseDialog : UserControl
    {
        public ResetAndCloseDialog()
        {
            InitializeComponent();
        }
    }
}
