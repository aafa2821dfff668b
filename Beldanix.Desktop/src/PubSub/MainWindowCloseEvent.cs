using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// The user asked to close the main window.
    /// </summary>
    public class MainWindowCloseEvent : PubSubEvent
    {
    }
}
