using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Hides the main window's alert banner.
    /// </summary>
    public class CloseAlertEvent : PubSubEvent
    {
    }
}
