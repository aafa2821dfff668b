/*
 * Declares one asynchronous notification carrying the chosen provisioning protocol and a map of
 * per-key installation states, shaped like CertificateInfo.InstallationStates.
 */
namespace Beldanix.Contracts.Interfaces
{
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using FluentResults;

using Beldanix.Contracts.Models;

public interface ICdsNotification
{
    #region Public Methods and Operators

    Task<Result> NotifyChangesAsync(
        LorveniaProvisioningProtocol provisioningProtocol,
        IDictionary<string, InstallationState> installationStates,
        IProgress<int> progress = null,
        CancellationToken cancellationToken = default);

    #endregion
}
}
