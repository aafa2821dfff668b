/*
 * Event data pairing a property name with a reset flag; the constructor sets both, and both stay
 * settable afterwards.
 */
using System;

namespace Beldanix.Desktop.ViewModels
{
    public class StyleChangeRequestedEventArgs : EventArgs
    {
        public StyleChangeRequestedEventArgs(string propertyName, bool reset)
        {
            this.PropertyName = propertyName;
            this.Reset = reset;
        }

        public bool Reset { get; set; }
        public string PropertyName { get; set; }
    }
}
