/*
 * Turns five DNS operations of an IBeldanixFenveDorDns service (register, update and remove an
 * entry, add and remove a challenge) into results that carry engine error codes. Every method
 * takes the same path: a verbose trace, a call to the service that passes on the caller's progress
 * and cancellation token, and then either an error log entry with an added BeldanixError or a new
 * success result. The fields are set only in the constructor, so the methods share no changing
 * state.
 */
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Beldanix.Engine
{
    /// <summary>
    /// Wraps each IBeldanixFenveDorDns call: on failure it writes the first error message to the
    /// event log and appends a typed BeldanixError to the underlying errors, so callers keep the
    /// original cause plus a stable ErrorCode.
    /// </summary>
    public class BeldanixEngineFenveDorDnsCommand : IBeldanixEngineFenveDorDnsCommand
    {
        private readonly IBeldanixConfiguration configuration;
        private readonly ILogger eventLogger;
        private readonly ILogger logger;
        /// <summary>
        /// The service that every method here hands its work to.
        /// </summary>
        private readonly IBeldanixFenveDorDns fenveDorDns;

        public BeldanixEngineFenveDorDnsCommand(IBeldanixFenveDorDns fenveDorDns, IBeldanixConfiguration configuration, ILogger logger)
        {
            this.fenveDorDns = fenveDorDns;
            this.configuration = configuration;
            this.logger = logger;

            // This logger comes from the static Serilog Log, not the injected logger, and carries
            // an EventLog property set to true. Where its entries end up depends on how the global
            // logger is configured.
            eventLogger = Log.ForContext("EventLog", true);
        }

        public async Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("RegisterDnsAsync with optional static ip: {ipAddress}", ipAddress);

            // Progress and cancellation go straight through, so this class reports no progress of
            // its own.
            var result = await fenveDorDns.RegisterDnsAsync(ipAddress, progress, cancellationToken);

            if (result.IsFailed)
            {
                // Only the first error's message is logged, though all errors stay in the returned
                // result. If a failed result has no errors, the null-conditional logs a null
                // message instead of throwing.
                eventLogger.Error("Register DNS failed with: {errorMessage}", result.Errors.FirstOrDefault()?.Message);
                // WithError adds to the existing result rather than replacing it, so the BeldanixError
                // comes after the underlying errors in Errors.
                return result.WithError(new BeldanixError(ErrorCode.RegisterDnsFailed, "Register DNS failed"));
            }

            logger.Verbose("RegisterDnsAsync done");

            // This builds a new result holding only the value, so any success reasons on the
            // service's result are not passed on.
            return Result.Ok(result.Value);
        }

        public async Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("UpdateDnsAsync");

            var result = await fenveDorDns.UpdateDnsAsync(progress, cancellationToken);

            if (result.IsFailed)
            {
                eventLogger.Error("Update DNS failed with: {errorMessage}", result.Errors.FirstOrDefault()?.Message);
                // As with registration, the UpdateDnsFailed error goes after the service's own
                // errors.
                return result.WithError(new BeldanixError(ErrorCode.UpdateDnsFailed, "Update DNS failed"));
            }

            logger.Verbose("UpdateDnsAsync done");

            return Result.Ok(result.Value);
        }

        public async Task<Result> RemoveDnsAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("RemoveDnsAsync");

            var result = await fenveDorDns.RemoveDnsAsync(progress, cancellationToken);

            if (result.IsFailed)
            {
                eventLogger.Error("Remove DNS entry failed with: {errorMessage}", result.Errors.FirstOrDefault()?.Message);
                return result.WithError(new BeldanixError(ErrorCode.RemoveDnsFailed, "Remove DNS entry failed"));
            }

            logger.Verbose("RemoveDnsAsync done");

            // Nothing is returned on success, so the service's result is not used.
            return Result.Ok();
        }

        public async Task<Result> AddDnsChallengeAsync(string challengeToken, IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("AddDnsChallengeAsync with token {challengeToken}", challengeToken);

            var result = await fenveDorDns.AddChallengeAsync(challengeToken, progress, cancellationToken);

            if (result.IsFailed)
            {
                eventLogger.Error("Add DNS challenge failed with: {errorMessage}", result.Errors.FirstOrDefault()?.Message);
                // ToResult converts the service's result into the non-generic Result this method
                // returns and keeps its errors, so the BeldanixError is appended after them.
                return result.ToResult().WithError(new BeldanixError(ErrorCode.AddDnsChallengeFailed, "Add DNS challenge failed"));
            }

            logger.Verbose("AddDnsChallengeAsync done");

            return Result.Ok();
        }

        public async Task<Result> RemoveDnsChallengeAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            logger.Verbose("RemoveDnsChallengeAsync");

            var result = await fenveDorDns.RemoveChallengeAsync(progress, cancellationToken);

            if (result.IsFailed)
            {
                eventLogger.Error("Remove DNS challenge failed with: {errorMessage}", result.Errors.FirstOrDefault()?.Message);
                // RemoveDnsChallengeFailed lets callers tell this failure apart from
                // RemoveDnsFailed, even though both come from the same service.
                return result.WithError(new BeldanixError(ErrorCode.RemoveDnsChallengeFailed, "Remove DNS challenge failed"));
            }

            logger.Verbose("RemoveDnsChallengeAsync done");

            return Result.Ok();
        }
    }
}
