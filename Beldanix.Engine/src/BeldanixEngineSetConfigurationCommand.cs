/*
 * Stores BELDANIX settings chosen by the caller, one method per setting. Each method passes the
 * store's result through Check, which logs failures to the event log and appends a coded
 * BeldanixError. Two methods also touch the registry through windowsApi: SetDnsInfoAsync writes
 * the server name there after the store, and RemoveBeldanixConfigurationAsync clears the registry
 * entries after the store. In both, the registry step runs only if the store step succeeded, so a
 * failed store write leaves the registry as it was.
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
    /// Writes the BELDANIX configuration to the configuration store; the server name is also kept
    /// in the registry for the local services.
    /// </summary>
    public class BeldanixEngineSetConfigurationCommand : IBeldanixEngineSetConfigurationCommand
    {
        private readonly IBeldanixConfiguration configuration;
        private readonly ILogger eventLogger;
        private readonly ILogger logger;
        private readonly IWindowsApi windowsApi;

        public BeldanixEngineSetConfigurationCommand(ILogger logger, IBeldanixConfiguration configuration, IWindowsApi windowsApi)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.windowsApi = windowsApi;
            // eventLogger tags its events with EventLog=true. Check writes through it; the Verbose
            // traces don't.
            eventLogger = logger.ForContext("EventLog", true);
        }

        public async Task<Result> SetServernameModeAsync(ServernameMode mode, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetServernameModeAsync {mode}", mode.FirstName());
            return Check(await configuration.SetServernameModeAsync(mode, progress, cancellationToken),
                ErrorCode.SetServernameModeFailed, "Set server name mode failed");
        }

        public async Task<Result> SetTlsModeAsync(CertificateMode certificateMode, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetTlsModeAsync {mode}", certificateMode.FirstName());
            return Check(await configuration.SetTlsCertificateModeAsync(certificateMode, progress, cancellationToken),
                ErrorCode.SetTlsModeFailed, "Set TLS certificate mode failed");
        }

        public async Task<Result> SetDnsInfoAsync(string servername, string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetDnsInfoAsync {servername} {ipAddress}", servername, ipAddress);
            // The IP address goes to the store only. Just the server name is written to the
            // registry, and only once the store accepted both values.
            var result = Check(await configuration.SetDnsInfoAsync(servername, ipAddress, progress, cancellationToken),
                ErrorCode.SetDnsInfoFailed, "Set DNS info failed");
            if (result.IsFailed)
            {
                return result;
            }

            return Check(windowsApi.WriteFqdnToRegistry(servername), ErrorCode.SetDnsInfoFailed, "Set DNS info failed");
        }

        public async Task<Result> SetLetsEncryptEmailAsync(string emailAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetLetsEncryptEmailAsync {emailAddress}", emailAddress);
            return Check(await configuration.SetLetsEncryptEmailAsync(emailAddress, progress, cancellationToken),
                ErrorCode.SetLetsEncryptEmailFailed, "Set Let's Encrypt e-mail address failed");
        }

        public async Task<Result> SetCertificateInfoAsync(CertificateInfo certificateInfo, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // certificateInfo must not be null, because its thumbprint is read for this log line
            // before the store is called.
            logger.Verbose("SetCertificateInfoAsync {thumbprint}", certificateInfo.Thumbprint);
            return Check(await configuration.SetCertificateInfoAsync(certificateInfo, progress, cancellationToken),
                ErrorCode.SetCertificateInfoFailed, "Set certificate info failed");
        }

        public async Task<Result> RemoveBeldanixConfigurationAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RemoveBeldanixConfigurationAsync");
            // The store is cleared first. If that fails the registry entries stay, so the registry
            // is never emptied while the store still holds the configuration.
            var result = Check(await configuration.RemoveBeldanixConfigurationAsync(progress, cancellationToken),
                ErrorCode.RemoveBeldanixConfigurationFailed, "Remove BELDANIX configuration failed");
            if (result.IsFailed)
            {
                return result;
            }

            return Check(windowsApi.RemoveRegistryEntries(), ErrorCode.RemoveBeldanixConfigurationFailed, "Remove BELDANIX configuration failed");
        }

        public async Task<Result> RemoveBeldanixCertificateInfoAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RemoveBeldanixCertificateInfoAsync");
            // Clears only the certificate record; no registry call is made here.
            return Check(await configuration.RemoveBeldanixCertificateInfoAsync(progress, cancellationToken),
                ErrorCode.RemoveBeldanixCertificateInfoFailed, "Remove certificate info failed");
        }

        public async Task<Result> SetSccUrlAsync(string sccBaseUrl, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetSccUrlAsync {sccBaseUrl}", sccBaseUrl);
            // Failures are reported with ErrorCode.Unknown rather than a code of their own.
            return Check(await configuration.SetControlCenterConfiguration(sccBaseUrl, progress, cancellationToken),
                ErrorCode.Unknown, "Set control center URL failed");
        }

        /// <summary>
        /// Returns a success as is. A failure is logged with its first error message and gets the
        /// coded error appended after its own.
        /// </summary>
        private Result Check(Result result, ErrorCode errorCode, string message)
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
