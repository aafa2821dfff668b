/*
 * Holds the executable, its arguments and the daily trigger start time for a scheduled task.
 */
namespace Beldanix.Contracts.Models
{
using System;

public class TaskAction
{
    #region Public Properties

    public string ExecutablePath { get; set; }

    public string Arguments { get; set; }

    public DateTime DailyTriggerStartTime { get; set; }

    #endregion
}
}
