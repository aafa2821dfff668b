/*
 * Code-behind for the startup dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    public partial class StartupDialog
    {
        public StartupDialog() => this.InitializeComponent();
    }
}
