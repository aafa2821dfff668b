namespace Beldanix.Contracts.Models
{
/// <summary>
/// Whether the server name comes from DNS registration or is entered by hand.
/// </summary>
public enum ServernameMode
{
    Automatic,
    Manual,
    Unknown,
    // Names of the same modes used by the desktop wizard and the CDS adapter.
    Auto = Automatic,
    VelvodexProvidedDns = Automatic,
    Dns = Automatic,
    OwnName = Manual,
    HardCoded = Manual,
    Undefined = Unknown,
    NotConfigured = Unknown
}
}
