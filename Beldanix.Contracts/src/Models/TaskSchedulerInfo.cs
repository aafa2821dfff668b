/*
 * Holds the task name, elevation flag, author and description used when installing a task.
 */
namespace Beldanix.Contracts.Models
{
public class TaskSchedulerInfo
{
    #region Properties

    public string TaskName { get; set; }

    public bool RunElevated { get; set; }

    public string TaskAuthor { get; set; }

    public string TaskDescription { get; set; }

    #endregion
}
}
