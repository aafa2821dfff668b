using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// The view the wizard shows now, for the step indicator.
    /// </summary>
    public class NavigateToViewEvent : PubSubEvent<Enums.Views>
    {
    }
}
