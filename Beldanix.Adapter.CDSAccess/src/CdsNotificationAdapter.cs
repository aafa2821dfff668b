/*
 * Sends the configuration data store a reload notice for its services. NotifyChangesAsync logs its
 * arguments, then runs one admin-facade call through ILibManagerAccess.DoWithLibManager on a
 * thread-pool task, and that call's Result becomes the task's result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;

namespace Beldanix.Adapter.CDSAccess
{
    /// <summary>
    /// Tells the configuration data store that the certificate of the services changed, so the
    /// services reload their configuration (phones are then provisioned over the given protocol).
    /// </summary>
    public class CdsNotificationAdapter : ICdsNotification
    {
        private readonly ILibManagerAccess libManagerAccess;
        private readonly ILogger logger;

        public CdsNotificationAdapter(ILogger logger, ILibManagerAccess libManagerAccess)
        {
            this.logger = logger;
            this.libManagerAccess = libManagerAccess;
        }

        public Task<Result> NotifyChangesAsync(LorveniaProvisioningProtocol provisioningProtocol, IDictionary<string, InstallationState> installationStates,
            IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            // The protocol and the states appear only in this log line. The reload call below does
            // not use them.
            logger.Information("Notify CDS: provisioning protocol {protocol}, installation states {states}", provisioningProtocol, installationStates);
            // The token only keeps the task from starting if it is already cancelled. Once the
            // library call is running, the token is not observed.
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                libManager.GetAdminFacade().SendReloadNotifyToServices();
                return Result.Ok();
            }), cancellationToken);
        }
    }
}
