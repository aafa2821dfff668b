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

    Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetTlsModeAsync(CertificateMode certificateMode, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the stored configuration; the certificate info has a separate removal call.
    /// </summary>
    Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> SetSccUrlAsync(string sccBaseUrl, IProgress<int> progress, CancellationToken cancellationToken);

    #endregion
}
}
