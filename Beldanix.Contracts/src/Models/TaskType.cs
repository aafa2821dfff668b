namespace Beldanix.Contracts.Models
{
/// <summary>
/// Selects which scheduled task to install or remove.
/// </summary>
public enum TaskType
{
    IpPbxFenveDorDns,
    IpPbxLetsEncrypt,
    CleanupDirs,
    UpdateConfigurationFileTask,
    // Names of the same tasks used by the engine and the desktop wizard.
    MonitorDynamicIp = IpPbxFenveDorDns,
    VelvodexControl = IpPbxFenveDorDns,
    RemoteConnector = IpPbxFenveDorDns,
    LetsEncrypt = IpPbxLetsEncrypt
}
}
