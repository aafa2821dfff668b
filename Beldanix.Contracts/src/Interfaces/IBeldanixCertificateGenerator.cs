/*
 * Declares generating and installing a certificate for a server name and contact email, and
 * renewing it later. RenewCertificate takes neither the name nor the address.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

public interface IBeldanixCertificateGenerator
{
    #region Public Methods and Operators

    Task<Result> GenerateAndInstallCertificate(
        string servername, 
        string emailAddress,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    Task<Result> RenewCertificate(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
