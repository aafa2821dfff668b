/*
 * Declares per-service certificate provisioning. Each adapter names its IpPbxServices value
 * through GetService, provisions a certificate and reports an InstallationState, and can read back
 * or remove a certificate by thumbprint.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface ICertificateProvisioning
{
    #region Public Methods and Operators

    Task<Result<InstallationState>> ProvisionAsync(
        X509Certificate2 certificate,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deprovisioning and store removal both take only a thumbprint, not the certificate itself.
    /// </summary>
    Task<Result> DeprovisionAsync(string certificateThumbprint, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    IpPbxServices GetService();

    Task<Result> RemoveCertificateFromStore(string thumbprint, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<string>> GetProvisionedCertificateThumbprintAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
