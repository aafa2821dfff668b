/*
 * Gives each action a fresh LibManager connection to the configuration data store, runs the action
 * on it and disposes it afterwards, so no connection outlives one action. A refusal by the store
 * and network failures are logged and turned into failed results, while any other exception passes
 * through to the caller.
 */
using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Serilog;
using SWConfigDataClientLib;
using SWConfigDataSharedLib.Exceptions;

namespace Beldanix.Adapter.CDSAccess
{
    /// <summary>
    /// Opens the configuration data store for each action, with the Windows identity of the
    /// process (trusted login) or the store account of the program's settings (the client
    /// library's choice).
    /// </summary>
    public class LibManagerAccess : ILibManagerAccess
    {
        private readonly ILogger logger;

        public LibManagerAccess(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Checks that the store can be reached and accepts this process's login by pinging the
        /// admin facade. A refusal or a connection error comes back as a failed result.
        /// </summary>
        public Task<Result> PrepareTrustedAsync()
        {
            logger.Verbose("PrepareTrustedAsync");
            return Task.Run(() => DoWithLibManager(libManager =>
            {
                libManager.GetAdminFacade().Ping();
                return Result.Ok();
            }));
        }

        public Result DoWithLibManager(Func<LibManager, Result> action)
        {
            // Reuses the generic overload by carrying a dummy true value and dropping it again, so
            // both overloads share one set of catch rules.
            return DoWithLibManager<bool>(libManager => action(libManager).ToResult(true)).ToResult();
        }

        public Result<T> DoWithLibManager<T>(Func<LibManager, Result<T>> action)
        {
            try
            {
                using (var libManager = new LibManager())
                {
                    // The action must finish all its work with the manager here, because the
                    // manager is disposed as soon as the action returns.
                    return action(libManager);
                }
            }
            catch (FaultException<TException> ex)
            {
                logger.Error("CDS refused the request: {errorMessage:l}", ex.Detail.Message);
                return Result.Fail<T>("CDS refused the request: " + ex.Detail.Message);
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is SocketException)
            {
                logger.Error("Could not connect to CDS: {errorMessage:l}", ex.Message);
                return Result.Fail<T>("Could not connect to CDS: " + ex.Message);
            }
        }
    }
}
