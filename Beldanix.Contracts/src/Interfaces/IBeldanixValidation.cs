/*
 * Declares validation over ValidationData snapshots. InitData takes the initial data, and each
 * Validate method receives the current data from the database and returns its outcome as an enum
 * inside a Result.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IBeldanixValidation
{
    #region Public Methods and Operators

    /// <summary>
    /// Returns void, so it reports no failure to the caller.
    /// </summary>
    void InitData(ValidationData initialData, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    void SetConfigurationCompleted(bool completed);

    Result<BeldanixValidationResult> ValidateBeldanixConfig(ValidationData currentDataFromDb);

    Result<RemoteConnectorValidationResult> ValidateRemoteConnectorConfig(ValidationData currentDataFromDb);

    Result<BeldanixFqdnValidationResult> PreValidateFqdn(string fqdn, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
