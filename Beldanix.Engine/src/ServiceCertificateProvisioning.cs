/*
 * Hands one certificate to one Windows service and takes it away again, skipping every step when
 * the service is not installed. ProvisionAsync puts the certificate into the service's store,
 * grants the service account access to the private key and, for a positive port, updates the
 * HTTP.sys binding, stopping at the first failed step. DeprovisionAsync deletes the binding only
 * when it still carries the given thumbprint, and RemoveCertificateFromStore deletes matching
 * certificates from the service's store. All system work goes through IWindowsApi, which hands out
 * a new service store for each call that is disposed after use.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// Hands the certificate to one Windows service of this machine: its certificate store, read
    /// access to the private key for its account and, where it listens on HTTPS, the HTTP.sys
    /// binding of its port.
    /// </summary>
    public class ServiceCertificateProvisioning : ICertificateProvisioning
    {
        private readonly NetshBindingAccount bindingAccount;
        /// <summary>
        /// Zero or below means the service has no HTTPS port, so binding, unbinding and the
        /// thumbprint lookup are skipped.
        /// </summary>
        private readonly int httpsPort;
        private readonly ILogger logger;
        /// <summary>
        /// Only returned by GetService and named in the failure log. serviceName is what identifies
        /// the service to IWindowsApi.
        /// </summary>
        private readonly IpPbxServices service;
        private readonly string serviceName;
        private readonly IWindowsApi windowsApi;

        public ServiceCertificateProvisioning(ILogger logger, IWindowsApi windowsApi, IpPbxServices service, string serviceName, int httpsPort,
            NetshBindingAccount bindingAccount)
        {
            this.logger = logger;
            this.windowsApi = windowsApi;
            this.service = service;
            this.serviceName = serviceName;
            this.httpsPort = httpsPort;
            this.bindingAccount = bindingAccount;
        }

        public Task<Result<InstallationState>> ProvisionAsync(X509Certificate2 certificate, IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Every outcome handled here is returned as Ok. A failed step shows as
            // InstallationState.InstallationFailed, so callers must read the state, not IsSuccess.
            return Task.Run(() =>
            {
                if (!IsInstalled())
                {
                    logger.Information("Service {serviceName} is not installed -> certificate not provisioned", serviceName);
                    return Result.Ok(InstallationState.NotInstalled);
                }

                // Each later step runs only if the one before succeeded, so result ends up holding
                // the first error.
                var result = DoWithServiceStore(store => store.Add(certificate));
                if (result.IsSuccess)
                {
                    result = windowsApi.AllowServiceAccountToAccessPrivateKey(certificate, serviceName);
                }

                if (result.IsSuccess && httpsPort > 0)
                {
                    result = windowsApi.UpdateCertificate(certificate, string.Empty, httpsPort, bindingAccount);
                }

                if (result.IsFailed)
                {
                    // Only the first error's message is logged.
                    logger.Error("Provisioning certificate for {service} failed with: {errorMessage}", service, result.Errors[0].Message);
                    return Result.Ok(InstallationState.InstallationFailed);
                }

                return Result.Ok(InstallationState.Installed);
            }, cancellationToken);
        }

        public async Task<Result> DeprovisionAsync(string certificateThumbprint, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // With no HTTPS port or no installed service there is no binding to delete, and that
            // counts as success.
            if (httpsPort <= 0 || !IsInstalled())
            {
                return Result.Ok();
            }

            // Only a binding that still holds this certificate is removed.
            var boundThumbprint = await GetProvisionedCertificateThumbprintAsync(progress, cancellationToken);
            // Thumbprints are hex strings that may differ in case, hence the case-insensitive
            // compare. A failed lookup is treated as nothing to remove, not as an error.
            if (boundThumbprint.IsFailed || !string.Equals(boundThumbprint.Value, certificateThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Ok();
            }

            // Deleting the binding is the only failure this method passes on to the caller.
            return windowsApi.DeleteSslCertificateBinding(httpsPort);
        }

        public IpPbxServices GetService()
        {
            return service;
        }

        public Task<Result> RemoveCertificateFromStore(string thumbprint, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // An uninstalled service counts as success. A thumbprint with no match removes nothing
            // and also succeeds.
            return Task.Run(() => IsInstalled()
                ? DoWithServiceStore(store =>
                {
                    foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
                    {
                        store.Remove(certificate);
                    }
                })
                : Result.Ok(), cancellationToken);
        }

        public Task<Result<string>> GetProvisionedCertificateThumbprintAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // Without an HTTPS port the answer is Ok with an empty string, not a failure.
            return Task.Run(() => httpsPort > 0 ? windowsApi.GetCertificateThumbprint(httpsPort) : Result.Ok(string.Empty), cancellationToken);
        }

        private bool IsInstalled()
        {
            var installed = windowsApi.IsServiceInstalled(serviceName);
            // A failed query counts as not installed, so callers skip the service rather than
            // fail.
            return installed.IsSuccess && installed.Value;
        }

        private Result DoWithServiceStore(Action<X509Store> action)
        {
            var storeResult = windowsApi.GetServiceStore(serviceName);
            if (storeResult.IsFailed)
            {
                // A failure to get the store is returned without its value, and the action is not
                // run.
                return storeResult.ToResult();
            }

            try
            {
                // The using block disposes the store even when the action throws. The exception
                // then becomes a failed Result naming the service.
                using (var store = storeResult.Value)
                {
                    store.Open(OpenFlags.ReadWrite);
                    action(store);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("Certificate store of service " + serviceName + " failed with: " + ex.Message);
            }
        }
    }
}
