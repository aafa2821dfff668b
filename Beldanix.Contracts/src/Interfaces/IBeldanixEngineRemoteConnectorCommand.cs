/*
 * Declares the engine commands that change remote connector state: access settings, enable and
 * disable, certificate generation for the connector and the config data store, and automatic
 * client certificates. Each returns a non-generic Result, so callers learn only success or
 * failure.
 */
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

    Task<Result> SetRemoteConnectorAccessAsync(RemoteConnectorAccessInfo remoteConnectorAccessInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same RemoteConnectorGeneratorInfo type as the facade's
    /// GenerateRemoteConnectorCertificatesAsync, so the facade can forward its argument unchanged.
    /// </summary>
    Task<Result> GenerateRemoteConnectorCertificatesAsync(
        RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates self-signed certificates for the config data store.
    /// </summary>
    Task<Result> GenerateCdsSelfSignedCertificatesAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool autoGenerateClientCertificates, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
