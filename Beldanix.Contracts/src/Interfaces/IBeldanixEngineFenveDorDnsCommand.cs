/*
 * Declares the engine's DNS operations: registering a server name for an IP address, updating and
 * removing that registration, and adding or removing a challenge token record. Only registration
 * and challenge addition take input.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface IBeldanixEngineFenveDorDnsCommand
{
    #region Public Methods and Operators

    /// <summary>
    /// The returned DnsRegistration pairs the public IP address with the server name.
    /// </summary>
    Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> AddDnsChallengeAsync(string challengeToken, IProgress<int> progress = null, CancellationToken cancellationToken = default);

    Task<Result> RemoveDnsChallengeAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default);

    #endregion
}
}
