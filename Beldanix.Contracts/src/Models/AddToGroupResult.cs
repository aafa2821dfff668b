/*
 * AlreadyMember is an alias of AlreadyInGroup (both 1), and a new result defaults to Added (0).
 */
namespace Beldanix.Contracts.Models
{
#region Enums

public enum WindowsGroupEvent
{
    Added,
    AlreadyInGroup,
    AlreadyMember = AlreadyInGroup
}

#endregion
public class AddToGroupResult
{
    #region public Properties

    public string GroupName { get; set; }

    public WindowsGroupEvent WindowsGroupEvent { get; set; }

    #endregion
}
}
