namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

/// <summary>
/// Client for the DNS registration service.
/// </summary>
public interface IBeldanixFenveDorDns
{
    #region Public Methods and Operators

    Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> RemoveDnsAsync(IProgress<int> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Adds a challenge token and returns the current registration.
    /// </summary>
    Task<Result<DnsRegistration>> AddChallengeAsync(string token, IProgress<int> progress, CancellationToken cancellationToken);

    Task<Result> RemoveChallengeAsync(IProgress<int> progress, CancellationToken cancellationToken);

    #endregion
}
}
