using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Published once the shell is shown; the main window then runs the startup checks.
    /// </summary>
    public class AppInitializedEvent : PubSubEvent
    {
    }
}
