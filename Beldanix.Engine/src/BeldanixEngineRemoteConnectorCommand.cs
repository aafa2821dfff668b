/*
 * Changes the remote connector settings in the configuration store and creates certificates for
 * it. Most methods hand a call to the configuration store and pass its result through Check, which
 * logs failures to the event log and appends a coded BeldanixError. Access settings are validated
 * first, and certificate generation stores its input before generating.
 * GenerateCdsSelfSignedCertificatesAsync works locally instead: it gets the host name and own
 * address from DnsHelper, builds a self-signed certificate through windowsApi, adds it to the
 * machine store and provisions every service with it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Beldanix.Utility;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Remote connector settings: endpoints, enable state, the connector certificates of the
    /// configuration store and the self-signed certificate the services use without BELDANIX.
    /// </summary>
    public class BeldanixEngineRemoteConnectorCommand : IBeldanixEngineRemoteConnectorCommand
    {
        private readonly IBeldanixConfiguration configuration;
        private readonly ICertificateProvisioningProvider provisioningProvider;
        private readonly ILogger eventLogger;
        private readonly ILogger logger;
        private readonly IWindowsApi windowsApi;

        public BeldanixEngineRemoteConnectorCommand(ILogger logger, IBeldanixConfiguration configuration, IWindowsApi windowsApi,
            ICertificateProvisioningProvider provisioningProvider)
        {
            this.logger = logger;
            this.configuration = configuration;
            this.windowsApi = windowsApi;
            this.provisioningProvider = provisioningProvider;
            eventLogger = logger.ForContext("EventLog", true);
        }

        public async Task<Result> SetRemoteConnectorAccessAsync(RemoteConnectorAccessInfo remoteConnectorAccessInfo, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetRemoteConnectorAccessAsync");
            // Checked before any write, so an invalid host or a port outside 1 to 65535 never
            // reaches the store. This failure is returned without being written to the event log.
            if (!ValidationHelper.IsValidRemoteConnectorConfig(remoteConnectorAccessInfo))
            {
                return Result.Fail(new BeldanixError(ErrorCode.RemoteConnectorValidation,
                    "Remote connector hosts must be valid host names or IPv4 addresses and ports must be between 1 and 65535"));
            }

            return Check(await configuration.SetRemoteConnectorAccessAsync(remoteConnectorAccessInfo, progress, cancellationToken),
                ErrorCode.SetRemoteConnectorAccessFailed, "Set remote connector access failed");
        }

        public async Task<Result> SetRemoteConnectorEnableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetRemoteConnectorEnableAsync");
            return Check(await configuration.SetRemoteConnectorEnableAsync(progress, cancellationToken),
                ErrorCode.SetRemoteConnectorEnableFailed, "Enable remote connector failed");
        }

        public async Task<Result> SetRemoteConnectorDisableAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetRemoteConnectorDisableAsync");
            return Check(await configuration.SetRemoteConnectorDisableAsync(progress, cancellationToken),
                ErrorCode.SetRemoteConnectorDisableFailed, "Disable remote connector failed");
        }

        public async Task<Result> GenerateRemoteConnectorCertificatesAsync(RemoteConnectorGeneratorInfo remoteConnectorGeneratorInfo,
            IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GenerateRemoteConnectorCertificatesAsync");
            // The generator input is stored first, and generation runs only if that succeeded.
            // Both steps report the same code and message.
            var result = Check(await configuration.SetRemoteConnectorGeneratorConfiguration(remoteConnectorGeneratorInfo, progress, cancellationToken),
                ErrorCode.GenerateRemoteConnectorCertificatesFailed, "Generate remote connector certificates failed");
            if (result.IsFailed)
            {
                return result;
            }

            return Check(await configuration.GenerateRemoteConnectorCertificatesAsync(remoteConnectorGeneratorInfo, progress, cancellationToken),
                ErrorCode.GenerateRemoteConnectorCertificatesFailed, "Generate remote connector certificates failed");
        }

        public async Task<Result> GenerateCdsSelfSignedCertificatesAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("GenerateCdsSelfSignedCertificatesAsync");
            // Without a host name nothing is created. The host name is passed as both of the
            // generator's first two arguments.
            var hostnameResult = await DnsHelper.GetHostnameAsync(progress, cancellationToken);
            if (hostnameResult.IsFailed)
            {
                return Check(hostnameResult.ToResult(), ErrorCode.GenerateCdsSelfSignedCertificatesFailed, "Generate self-signed certificate failed");
            }

            // The own address may be null (see GetOwnIpAddressAsync); the certificate is still
            // generated from the host name.
            var certificateResult = windowsApi.GenerateSelfSignedCertificate(hostnameResult.Value, hostnameResult.Value,
                await GetOwnIpAddressAsync(progress, cancellationToken));
            // A generation failure skips the store. Either failure ends the method before any
            // service is provisioned.
            var result = certificateResult.IsSuccess ? MachineCertificateStore.Add(certificateResult.Value) : certificateResult.ToResult();
            if (result.IsFailed)
            {
                return Check(result, ErrorCode.GenerateCdsSelfSignedCertificatesFailed, "Generate self-signed certificate failed");
            }

            // Every service that runs here gets the certificate; the first failure is reported.
            foreach (var service in provisioningProvider.GetServices())
            {
                // A missing adapter counts as a failure here, and the loop stops there. Services
                // provisioned before it keep the certificate, and the certificate stays in the
                // machine store.
                var adapterResult = provisioningProvider.GetCertificateProvisioningAdapter(service);
                var provisionResult = adapterResult.IsSuccess
                    ? (await adapterResult.Value.ProvisionAsync(certificateResult.Value, progress, cancellationToken)).ToResult()
                    : adapterResult.ToResult();
                if (provisionResult.IsFailed)
                {
                    return Check(provisionResult, ErrorCode.GenerateCdsSelfSignedCertificatesFailed, "Generate self-signed certificate failed");
                }
            }

            eventLogger.Information("Self-signed certificate {thumbprint} for {hostname} installed", certificateResult.Value.Thumbprint, hostnameResult.Value);
            return Result.Ok();
        }

        public async Task<Result> SetRemoteConnectorAutoClientCertsAsync(bool autoGenerateClientCertificates, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            logger.Verbose("SetRemoteConnectorAutoClientCertsAsync {auto}", autoGenerateClientCertificates);
            // Failures are reported under GenerateRemoteConnectorCertificatesFailed, the same code
            // as certificate generation, with their own message.
            return Check(await configuration.SetRemoteConnectorAutoClientCertsAsync(autoGenerateClientCertificates, progress, cancellationToken),
                ErrorCode.GenerateRemoteConnectorCertificatesFailed, "Set automatic client certificates failed");
        }

        /// <summary>
        /// Turns both ways of not getting an address into null: a failed result and a
        /// SocketException. Other exceptions pass to the caller.
        /// </summary>
        private async Task<IPAddress> GetOwnIpAddressAsync(IProgress<int> progress, CancellationToken cancellationToken)
        {
            // The address is only an extra name of the certificate: without one the host name does.
            try
            {
                var ipAddressResult = await DnsHelper.GetOwnIpAddressAsync(progress, cancellationToken);
                return ipAddressResult.IsSuccess ? ipAddressResult.Value : null;
            }
            catch (SocketException ex)
            {
                logger.Warning("Could not get own IP address: {errorMessage}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Successes pass through unchanged. On failure, the first underlying message goes to the
        /// event log and the coded error is appended after the existing ones.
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
