/*
 * Declares the client for the DNS registration service: registering an IP address, updating and
 * removing the registration, and adding or removing a challenge token. Register, update and
 * add-challenge return the resulting DnsRegistration, while the two removals return a plain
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
/// Client for the DNS registration service.
/// </summary>
public interface IBeldanixFenveDorDns
{
    #region Public Methods and Operators

    /// <summary>
    /// IBeldanixEngineFenveDorDnsCommand declares an identical RegisterDnsAsync signature, so the
    /// engine can pass its ipAddress straight through.
    /// </summary>
    Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a challenge token and returns the current registration.
    /// </summary>
    Task<Result<DnsRegistration>> AddChallengeAsync(string token, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no token, unlike AddChallengeAsync.
    /// </summary>
    Task<Result> RemoveChallengeAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
