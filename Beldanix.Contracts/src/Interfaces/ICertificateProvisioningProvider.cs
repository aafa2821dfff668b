/*
 * Lists the services that have provisioning adapters and returns the adapter for one service,
 * wrapped in a Result that can fail.
 */
namespace Beldanix.Contracts.Interfaces
{
using System.Collections.Generic;

using FluentResults;

using Beldanix.Contracts.Models;

public interface ICertificateProvisioningProvider
{
    #region Public Methods and Operators

    Result<ICertificateProvisioning> GetCertificateProvisioningAdapter(IpPbxServices service);

    ICollection<IpPbxServices> GetServices();

    #endregion
}
}
