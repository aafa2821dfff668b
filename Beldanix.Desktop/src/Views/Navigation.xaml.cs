/*
 * Code-behind that only loads the navigation view's XAML content.
 */
using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    public partial class Navigation : UserControl
    {
        public Navigation()
        {
            InitializeComponent();
        }
    }
}
