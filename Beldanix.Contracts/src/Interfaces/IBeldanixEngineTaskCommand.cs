/*
 * Declares installing and removing scheduled tasks by TaskType. TaskType aliases share values, so
 * LetsEncrypt and IpPbxLetsEncrypt select the same task.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IBeldanixEngineTaskCommand
{
    #region Public Methods and Operators

    Task<Result> InstallTaskAsync(TaskType taskType, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveTaskAsync(TaskType taskType, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
