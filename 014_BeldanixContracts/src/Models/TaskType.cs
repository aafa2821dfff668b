namespace Beldanix.Contracts.Models
{
/// <summary>
/// Selects which scheduled task to install or remove.
/// </summary>
public enum TaskType
{
    IpPbxFenveDorDns,
    IpPbxLetsEncrypt
}
}
