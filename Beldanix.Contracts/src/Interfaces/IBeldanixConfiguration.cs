/*
 * Declares the facade the setup tool uses to read and change the stored configuration, DNS
 * details, the TLS certificate record and remote connector settings. Every asynchronous member
 * takes an optional progress reporter and cancellation token, and reports failure through the
 * FluentResults Result it returns. Several members share their name and parameters with the engine
 * command interfaces, so a caller can pass the same arguments at either layer. GetRandomPassword
 * is the only synchronous member.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

/// <summary>
/// Facade over configuration storage, DNS info, certificates and remote connector settings.
/// </summary>
public interface IBeldanixConfiguration
{
    #region Public Methods and Operators

    /// <summary>
    /// Read the bool only after checking IsSuccess; on a failed Result, FluentResults throws when
    /// Value is accessed.
    /// </summary>
    Task<Result<bool>> IsTrustEstablishedAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> AddFenveDorDnsAdminUser(string windowsUserIdentity, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<BeldanixConfiguration>> GetBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Any alias passes the same value: ServernameMode.Dns and VelvodexProvidedDns both equal
    /// Automatic, so the callee cannot tell which name the caller used.
    /// </summary>
    Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// This signature enforces no format on either string;
    /// IBeldanixEngineValidationCommand.PreValidateFqdn is the declared way to check a name before
    /// it is stored.
    /// </summary>
    Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Named differently from the engine's SetTlsModeAsync but takes the same CertificateMode,
    /// where LetsEncrypt, Auto and Velvodex all equal Automatic.
    /// </summary>
    Task<Result> SetTlsCertificateModeAsync(CertificateMode certificateMode, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<CertificateInfo>> GetBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Produces a password that callers can pass to task account setup and certificate generation.
    /// </summary>
    string GetRandomPassword();

    Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorAccessAsync(
        RemoteConnectorAccessInfo remoteConnectorAccessInfo,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> GenerateRemoteConnectorCertificatesAsync(
        RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the generator options without generating any certificates.
    /// </summary>
    Task<Result> SetRemoteConnectorGeneratorConfiguration(
        RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool autoGenerateClientCertificates, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetControlCenterConfiguration(string sccBaseUrl, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
