/*
 * Code-behind for the welcome view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    public partial class Welcome
    {
        public Welcome() => this.InitializeComponent();
    }
}
