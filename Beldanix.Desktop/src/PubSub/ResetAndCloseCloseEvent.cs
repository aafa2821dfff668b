using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Asks the main window to offer the reset-and-close dialog.
    /// </summary>
    public class ResetAndCloseCloseEvent : PubSubEvent
    {
    }
}
