namespace Beldanix.Contracts.Models
{
/// <summary>
/// Windows groups a task user account can be added to.
/// </summary>
public enum WindowsGroupType
{
    AdminGroup,
    IpPbxServiceGroup,
    // Names of the same groups used by the task scheduler adapter and the engine.
    LocalAdmin = AdminGroup,
    Administrators = AdminGroup,
    RemoteDesktopUsers = IpPbxServiceGroup,
}
}
