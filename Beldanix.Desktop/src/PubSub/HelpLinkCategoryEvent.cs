using Beldanix.Utility;
using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// The help page category of the step on screen, for the online help button.
    /// </summary>
    public class HelpLinkCategoryEvent : PubSubEvent<HelpLinkCategory>
    {
    }
}
