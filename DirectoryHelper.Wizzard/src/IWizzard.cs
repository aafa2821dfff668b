using System.Drawing;
using System.Windows.Forms;

namespace DirectoryHelper.Wizzard
{
    /// <summary>The wizard frame as its sheets see it: the header and the state of its buttons.</summary>
    public interface IWizzard
    {
        string SheetHeader { get; set; }
        bool closeEnabled { get; set; }
        DialogResult closeResult { get; set; }
        string closeText { get; set; }
        bool finishEnabled { get; set; }
        bool nextEnabled { get; set; }
        bool previousEnabled { get; set; }
        Icon WizardIcon { get; }

        /// <summary>Sets the frame's cursor and returns the one it had.</summary>
        Cursor SetCursor(Cursor cursor);

        /// <summary>Enlarges the frame to the screen (true) or back to its normal size.</summary>
        void SetMaxSize(bool maximize);
    }
}
