namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

/// <summary>
/// Engine validation; InitData has to run before the Validate calls, which compare against its
/// snapshot.
/// </summary>
public interface IBeldanixEngineValidationCommand
{
    #region Public Methods and Operators

    Task<Result> InitData(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> ValidateBeldanixConfig(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> ValidateRemoteConnectorConfig(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result<bool>> IsValidMode(IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Runs synchronously and checks a name before it is saved.
    /// </summary>
    Result PreValidateFqdn(string fqdn, IProgress<int> progress, CancellationToken cancellationToken);

    void SetConfigurationCompleted(bool completed);

    #endregion
}
}
