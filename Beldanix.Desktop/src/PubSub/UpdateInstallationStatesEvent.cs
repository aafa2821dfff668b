using System.Collections.Generic;
using Beldanix.Contracts.Models;
using Prism.Events;

namespace Beldanix.Desktop.PubSub
{
    /// <summary>
    /// Installation states of the certificate per server component, after an install.
    /// </summary>
    public class UpdateInstallationStatesEvent : PubSubEvent<IDictionary<string, InstallationState>>
    {
    }
}
