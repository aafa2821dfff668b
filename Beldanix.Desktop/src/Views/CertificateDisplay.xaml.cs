/*
 * Code-behind that only loads the certificate display view's XAML.
 */
using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    public partial class CertificateDisplay : UserControl
    {
        public CertificateDisplay()
        {
            InitializeComponent();
        }
    }
}
