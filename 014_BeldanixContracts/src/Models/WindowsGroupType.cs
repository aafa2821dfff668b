namespace Beldanix.Contracts.Models
{
/// <summary>
/// Windows groups a task user account can be added to.
/// </summary>
public enum WindowsGroupType
{
    AdminGroup,
    IpPbxServiceGroup,
}
}
