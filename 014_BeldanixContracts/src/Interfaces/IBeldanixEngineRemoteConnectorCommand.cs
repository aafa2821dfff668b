namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

/// <summary>
/// Engine commands for remote connector access, enabling and certificates.
/// </summary>
public interface IBeldanixEngineRemoteConnectorCommand
{
    #region Public Methods and Operators

    Task<Result> SetRemoteConnectorAccessAsync(RemoteConnectorAccessInfo remoteConnectorAccessInfo, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> GenerateRemoteConnectorCertificatesAsync(
        RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo,
        IProgress<int> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Creates self-signed certificates for the config data store.
    /// </summary>
    Task<Result> GenerateCdsSelfSignedCertificatesAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool autoGenerateClientCertificates, IProgress<int> progress, CancellationToken cancellationToken);

    #endregion
}
}
