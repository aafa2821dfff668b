using System.Windows.Controls;

namespace Beldanix.Desktop.Views
{
    /// <summary>
    /// Interaktionslogik für Summary.xaml
    /// </summary>
    public partial class Summary
    {
        /// <summary>
        /// Only loads the XAML; this view has no code-behind logic.
        /// </summary>
        public Summary() => this.InitializeComponent();
    }
}
