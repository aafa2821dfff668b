/*
 * Declares the engine commands that write configuration: server name mode, TLS mode, DNS details,
 * the Let's Encrypt contact email, the certificate record and the control center URL. It also
 * declares removal of the configuration and of the certificate record. Each returns a non-generic
 * Result.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

/// <summary>
/// Write side of the engine configuration commands; each change is persisted on its own.
/// </summary>
public interface IBeldanixEngineSetConfigurationCommand
{
    #region Public Methods and Operators

    Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The facade counterpart is SetTlsCertificateModeAsync; both take CertificateMode, in which
    /// aliases such as External and Certificate both equal Manual.
    /// </summary>
    Task<Result> SetTlsModeAsync(CertificateMode certificateMode, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the stored configuration; the certificate info has a separate removal call.
    /// </summary>
    Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The facade exposes this as SetControlCenterConfiguration, with the same string argument.
    /// </summary>
    Task<Result> SetSccUrlAsync(string sccBaseUrl, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
