using System;

namespace Beldanix.Desktop.ViewModels
{
    /// <summary>
    /// A view model that asks its view to restyle a control, named by the property it concerns.
    /// </summary>
    public interface IRequestStyleChange
    {
        event EventHandler<StyleChangeRequestedEventArgs> StyleChangeRequested;
    }
}
