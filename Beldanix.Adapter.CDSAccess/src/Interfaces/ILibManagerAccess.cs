using System;
using System.Threading.Tasks;
using FluentResults;
using SWConfigDataClientLib;

namespace Beldanix.Adapter.CDSAccess.Interfaces
{
    /// <summary>
    /// Access to the configuration data store through the client library: runs an action with a
    /// connected LibManager and turns connection errors into failed results.
    /// </summary>
    public interface ILibManagerAccess
    {
        Task<Result> PrepareTrustedAsync();

        Result DoWithLibManager(Func<LibManager, Result> action);

        Result<T> DoWithLibManager<T>(Func<LibManager, Result<T>> action);
    }
}
