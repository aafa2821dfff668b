using System;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using FluentResults;
using Beldanix.Adapter.CDSAccess.Interfaces;
using Serilog;
using SWConfigDataClientLib;

namespace Beldanix.Adapter.CDSAccess
{
    /// <summary>
    /// Opens the configuration data store with the Windows identity of the process (trusted
    /// login) for each action.
    /// </summary>
    public class LibManagerAccess : ILibManagerAccess
    {
        private readonly ILogger logger;

        public LibManagerAccess(ILogger logger)
        {
            this.logger = logger;
        }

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
            return DoWithLibManager<bool>(libManager => action(libManager).ToResult(true)).ToResult();
        }

        public Result<T> DoWithLibManager<T>(Func<LibManager, Result<T>> action)
        {
            try
            {
                using (var libManager = new LibManager { AuthenticationMode = SProxyObject.AuthenticationMode.WindowsTrusted })
                {
                    return action(libManager);
                }
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is SocketException)
            {
                logger.Error("Could not connect to CDS: {errorMessage:l}", ex.Message);
                return Result.Fail<T>("Could not connect to CDS: " + ex.Message);
            }
        }
    }
}
