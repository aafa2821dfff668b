namespace Beldanix.Contracts.Models
{
/// <summary>
/// Whether the server name comes from DNS registration or is entered by hand.
/// </summary>
public enum ServernameMode
{
    Automatic,
    Manual,
    Unknown
}
}
