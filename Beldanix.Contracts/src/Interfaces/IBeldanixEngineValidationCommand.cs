/*
 * Declares the engine's validation steps: loading initial data, validating the Beldanix and remote
 * connector configuration, checking the mode, pre-checking an FQDN and marking configuration as
 * completed. Unlike IBeldanixValidation, these calls take no ValidationData and return plain or
 * boolean Results.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

public interface IBeldanixEngineValidationCommand
{
    #region Public Methods and Operators

    Task<Result> InitData(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> ValidateBeldanixConfig(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> ValidateRemoteConnectorConfig(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<bool>> IsValidMode(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Result PreValidateFqdn(string fqdn, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    void SetConfigurationCompleted(bool completed);

    #endregion
}
}
