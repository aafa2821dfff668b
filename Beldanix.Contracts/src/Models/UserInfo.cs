/*
 * Holds the path, username, Windows identity and password of an account used by the task scheduler
 * calls.
 */
namespace Beldanix.Contracts.Models
{
public class UserInfo
{
    #region Public Properties

    public string Path { get; set; }

    public string Username { get; set; }

    public string WindowsIdentity { get; set; }

    public string Password { get; set; }

    #endregion
}
}
