using Beldanix.Desktop.CustomControls;
using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Shows an alert in the main window's banner.
    /// </summary>
    public class AlertRaisedEvent : PubSubEvent<AlertPayload>
    {
    }
}
