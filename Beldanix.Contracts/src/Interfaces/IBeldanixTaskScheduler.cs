/*
 * Declares scheduled task management: installing a task for a user account, removing it by name,
 * resolving the account for a TaskType, granting a named privilege and adding a user to a Windows
 * group. Every call except the synchronous ones reports progress and honours cancellation.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IBeldanixTaskScheduler
{
    #region Public Methods and Operators

    /// <summary>
    /// TaskAction gives what runs and when, TaskSchedulerInfo the name and elevation, and UserInfo
    /// the account.
    /// </summary>
    Task<Result> InstallTaskAsync(
        TaskSchedulerInfo taskSchedulerInfo,
        UserInfo userInfo,
        TaskAction taskAction,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes only the name, which matches the TaskSchedulerInfo.TaskName given at install.
    /// </summary>
    Task<Result> RemoveTaskAsync(string taskName, IProgress<int> progress = null, CancellationToken cancellationToken = default);
    
    Task<Result<UserInfo>> GetTaskUserAccountAsync(TaskType taskType, string securePassword, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> GrantUserRightsAsync(string username, string privilegeName, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result's WindowsGroupEvent tells a new membership apart from an existing one.
    /// </summary>
    Task<Result<AddToGroupResult>> AddUserToWindowsGroupAsync(WindowsGroupType groupType, UserInfo userInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
