using System.Collections.Generic;
using System.Linq;
using FluentResults;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Engine
{
    /// <summary>
    /// The services of this machine that use the BELDANIX certificate, each with the Windows
    /// service that runs it and the HTTPS port it listens on (0: certificate store only).
    /// </summary>
    public class CertificateProvisioningProvider : ICertificateProvisioningProvider
    {
        private readonly Dictionary<IpPbxServices, ICertificateProvisioning> adapters;

        public CertificateProvisioningProvider(ILogger logger, IWindowsApi windowsApi)
        {
            ICertificateProvisioning Create(IpPbxServices service, string serviceName, int httpsPort) =>
                new ServiceCertificateProvisioning(logger, windowsApi, service, serviceName, httpsPort, NetshBindingAccount.NetworkService);

            adapters = new[]
            {
                // Secure phone provisioning of the configuration store (port 9100).
                Create(IpPbxServices.ConfigDataStore, "IpPbxCDS", 9100),
                // The LDAP phonebook runs inside the configuration store service.
                Create(IpPbxServices.GlobalPhonebook, "IpPbxCDS", 0),
                Create(IpPbxServices.ManagementApi, "IpPbxMgmtApi", 9201),
                Create(IpPbxServices.VelvodexControlCenter, "IpPbxSCC", 9443),
                Create(IpPbxServices.EmailService, "IpPbxEmailService", 0)
            }.ToDictionary(adapter => adapter.GetService());
        }

        public Result<ICertificateProvisioning> GetCertificateProvisioningAdapter(IpPbxServices service)
        {
            return adapters.TryGetValue(service, out var adapter)
                ? Result.Ok(adapter)
                : Result.Fail<ICertificateProvisioning>("No certificate provisioning for service " + service);
        }

        public ICollection<IpPbxServices> GetServices()
        {
            return adapters.Keys;
        }
    }
}
