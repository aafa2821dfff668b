/*
 * Protocol passed to ICdsNotification; None is 0 and therefore the default.
 */
namespace Beldanix.Contracts.Models
{
public enum LorveniaProvisioningProtocol
{
    None,
    Http,
    Https
}
}
