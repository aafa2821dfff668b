/*
 * Declares the read-only engine queries for the full configuration, the certificate record, remote
 * connector details and the trust state, each returning its value inside a FluentResults Result.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

/// <summary>
/// Read side of the engine configuration commands.
/// </summary>
public interface IBeldanixEngineGetConfigurationCommand
{
    #region Public Methods and Operators

    Task<Result<BeldanixConfiguration>> GetConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<CertificateInfo>> GetCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the facade's IsTrustEstablishedAsync, this name has no Async suffix, though it still
    /// returns a Task.
    /// </summary>
    Task<Result<bool>> IsTrustEstablished(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
