/*
 * Carries out the FenveDor DNS operations for the configuration data store's default
 * configuration. Each call opens the store through ILibManagerAccess on a thread-pool task, calls
 * the admin facade and turns the reply into a FluentResults result. Pushing a registration or a
 * challenge returns the server name and public address the service answered with, converted by
 * ToResult. A removal succeeds once the facade call returns. Store refusals and connection errors
 * become failed results inside DoWithLibManager, so callers never see those exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Beldanix.Contracts.Interfaces;
using Beldanix.Contracts.Models;
using Serilog;
using CdsBeldanixConfiguration = IpPbx.Configuration.Model.Entities.BeldanixConfiguration;

namespace Beldanix.Adapter.CDSAccess
{
    /// <summary>
    /// The FenveDor DNS registration of this server's name and of the Let's Encrypt DNS-01
    /// challenges, which the configuration data store performs for its configuration
    /// ("IpPbxServer").
    /// </summary>
    public class FenveDorDnsAdapter : IBeldanixFenveDorDns
    {
        private readonly ILibManagerAccess libManagerAccess;
        private readonly ILogger logger;

        public FenveDorDnsAdapter(ILogger logger, ILibManagerAccess libManagerAccess)
        {
            this.logger = logger;
            this.libManagerAccess = libManagerAccess;
        }

        /// <summary>
        /// A null address is sent as an empty string, which is the form UpdateDnsAsync uses to let
        /// the service pick the address. The cancellation token only keeps the task from starting;
        /// a facade call that is already running is not interrupted.
        /// </summary>
        public Task<Result<DnsRegistration>> RegisterDnsAsync(string ipAddress, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RegisterDnsAsync {ipAddress}", ipAddress);
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
                ToResult(libManager.GetAdminFacade().PushDnsRegistration(CdsBeldanixConfiguration.DefaultName, ipAddress ?? string.Empty))), cancellationToken);
        }

        public Task<Result<DnsRegistration>> UpdateDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("UpdateDnsAsync");
            // Without an address the DNS service takes the public address the request comes from.
            return RegisterDnsAsync(string.Empty, progress, cancellationToken);
        }

        /// <summary>
        /// Success here only tells that the facade call returned without an exception that
        /// DoWithLibManager would turn into a failure.
        /// </summary>
        public Task<Result> RemoveDnsAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RemoveDnsAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                libManager.GetAdminFacade().RemoveDnsRegistration(CdsBeldanixConfiguration.DefaultName);
                return Result.Ok();
            }), cancellationToken);
        }

        /// <summary>
        /// Pushes the DNS-01 challenge token for the default configuration and passes the token on
        /// unchanged, null included.
        /// </summary>
        public Task<Result<DnsRegistration>> AddChallengeAsync(string token, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("AddChallengeAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
                ToResult(libManager.GetAdminFacade().PushDnsChallenge(CdsBeldanixConfiguration.DefaultName, token))), cancellationToken);
        }

        /// <summary>
        /// Removes the challenge by configuration name alone, with no token, so the caller need not
        /// keep the pushed value.
        /// </summary>
        public Task<Result> RemoveChallengeAsync(IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            logger.Verbose("RemoveChallengeAsync");
            return Task.Run(() => libManagerAccess.DoWithLibManager(libManager =>
            {
                libManager.GetAdminFacade().RemoveDnsChallenge(CdsBeldanixConfiguration.DefaultName);
                return Result.Ok();
            }), cancellationToken);
        }

        /// <summary>
        /// Maps the service's registration model onto the contract model. A null reply becomes a
        /// failed result instead of a success with empty values, so callers can rely on Value being
        /// set whenever IsSuccess is true.
        /// </summary>
        private static Result<DnsRegistration> ToResult(IpPbx.Cloud.RegistrationApi.Model.DnsRegistration registration)
        {
            if (registration == null)
            {
                return Result.Fail<DnsRegistration>("The DNS service returned no registration");
            }

            return Result.Ok(new DnsRegistration
            {
                Servername = registration.Servername,
                PublicIpAddress = registration.PublicIpAddress
            });
        }
    }
}
