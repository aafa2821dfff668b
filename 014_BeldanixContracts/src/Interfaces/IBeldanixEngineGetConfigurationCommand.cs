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

    Task<Result<BeldanixConfiguration>> GetConfigurationAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result<CertificateInfo>> GetCertificateInfoAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result<bool>> IsTrustEstablished(IProgress<int> progress, CancellationToken cancellationToken);

    #endregion
}
}
