/*
 * Code-behind that only loads the XAML of the dialog that App registers with
 * NotifyAndCloseDialogViewModel.
 */
using System.Windows.Controls;
using Beldanix.Desktop.Enums;

namespace Beldanix.Desktop.Views
{
    public partial class NotifyAndCloseDialog : UserControl
    {
        public NotifyAndCloseDialog()
        {
            InitializeComponent();
        }
    }
}
