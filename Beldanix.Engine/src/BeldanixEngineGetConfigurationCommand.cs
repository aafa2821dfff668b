/*
 * Reads values from the configuration store for callers. Each method passes the store's result
 * through Check, which leaves successes untouched; on failure, Check logs to the event-log logger
 * and appends a BeldanixError with the method's code and message. The first three methods share
 * the code GetBeldanixConfigFailed and differ only in message; the trust check has its own code.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Reads the BELDANIX configuration, certificate info and remote connector info from the
    /// configuration store.
    /// </summary>
    public class BeldanixEngineGetConfigurationCommand : IBeldanixEngineGetConfigurationCommand
    {
        private readonly IBeldanixConfiguration configuration;
        private readonly ILogger eventLogger;
        private readonly ILogger logger;

        public BeldanixEngineGetConfigurationCommand(ILogger logger, IBeldanixConfiguration configuration)
        {
            this.logger = logger;
            this.configuration = configuration;
            // Events written through eventLogger carry EventLog=true; the Verbose calls go through
            // the plain logger.
            eventLogger = logger.ForContext("EventLog", true);
        }

        public async Task<Result<BeldanixConfiguration>> GetConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GetConfigurationAsync");
            var result = await configuration.GetBeldanixConfigurationAsync(progress, cancellationToken);
            return Check(result, ErrorCode.GetBeldanixConfigFailed, "Get BELDANIX configuration failed");
        }

        public async Task<Result<CertificateInfo>> GetCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GetCertificateInfoAsync");
            var result = await configuration.GetBeldanixCertificateInfoAsync(progress, cancellationToken);
            return Check(result, ErrorCode.GetBeldanixConfigFailed, "Get certificate info failed");
        }

        public async Task<Result<RemoteConnectorInfo>> GetRemoteConnectorInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GetRemoteConnectorInfoAsync");
            var result = await configuration.GetRemoteConnectorInfoAsync(progress, cancellationToken);
            return Check(result, ErrorCode.GetBeldanixConfigFailed, "Get remote connector info failed");
        }

        public async Task<Result<bool>> IsTrustEstablished(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("IsTrustEstablished");
            var result = await configuration.IsTrustEstablishedAsync(progress, cancellationToken);
            // A success carries the stored true or false. A failure means the check could not be
            // made, which is distinct from Ok(false).
            return Check(result, ErrorCode.IsTrustEstablishedFailed, "Could not check the trust to the licensing service");
        }

        /// <summary>
        /// Generic so the typed value stays intact. A success is returned as is, and a failure
        /// keeps its original errors with the coded one added last. Only the first error's message
        /// is logged.
        /// </summary>
        private Result<T> Check<T>(Result<T> result, ErrorCode errorCode, string message)
        {
            if (result.IsSuccess)
            {
                return result;
            }

            eventLogger.Error("{message:l} with: {errorMessage:l}", message, result.Errors.FirstOrDefault()?.Message);
            return result.WithError(new BeldanixError(errorCode, message));
        }
    }
}
