using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Whether a step is busy; the main window refuses to close meanwhile.
    /// </summary>
    public class InProgressEvent : PubSubEvent<bool>
    {
    }
}
