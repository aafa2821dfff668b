/*
 * Declares the certificate operations offered to callers: installing from a password-protected
 * file, generating and installing, renewing, removing, and reading a file's details. The
 * asynchronous operations take an optional progress sink and cancellation token, and report their
 * outcome through FluentResults Result values.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IBeldanixCertificateCommand
{
    #region Public Methods and Operators

    Task<Result<CertificateInfo>> InstallCertificateAsync(
        FileInfo certificateFilePath,
        SecureString certificateFilePassword,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> GenerateAndInstallCertificateAsync(
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> RenewCertificateAsync(
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> RemoveCertificateAsync(
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same file and password as InstallCertificateAsync but runs synchronously, with no
    /// progress or cancellation.
    /// </summary>
    Result<CertificateInfo> GetCertificateInfoFromFile(
        FileInfo certificateFilePath,
        SecureString certificateFilePassword);

    #endregion
}
}
