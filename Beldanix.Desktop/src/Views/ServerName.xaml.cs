/*
 * Code-behind for the server name view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    public partial class ServerName
    {
        public ServerName() => InitializeComponent();
    }
}
