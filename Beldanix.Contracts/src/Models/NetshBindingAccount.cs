namespace Beldanix.Contracts.Models
{
/// <summary>
/// Account that a URL reservation made for a certificate binding is granted to.
/// </summary>
public enum NetshBindingAccount
{
    None,
    NetworkService,
    LocalService,
    LocalSystem
}
}
